/*
 * Source template whose ${...} placeholders are substituted before it compiles; the filled result
 * is an add-on that, on level load, visits every loaded building and network prefab and sends
 * power plant and dam AIs to the generated modify methods.
 */
using System;
using ICities;

namespace ${namespace}
{
	public class Addon : IUserMod
	{
		public string Name
		{
			// A verbatim string, so any quote in the substituted name must be doubled.
			get { return @"${addonName}"; }
		}

		public string Description
		{
			get { return @"${description}"; }
		}
	}

	public class Rebuilder : LoadingExtensionBase
	{
		public override void OnLevelLoaded(LoadMode mode)
		{
			for (uint i = 0; i < PrefabCollection<BuildingInfo>.LoadedCount(); i++)
			{
				var info = PrefabCollection<BuildingInfo>.GetLoaded(i);
				// Null slots and other building AIs are skipped.
				if (info != null && info.m_buildingAI is PowerPlantAI)
					ModifyPowerPlant(info.name, info.GetLocalizedTitle(), (PowerPlantAI)info.m_buildingAI);
			}

			for (uint i = 0; i < PrefabCollection<NetInfo>.LoadedCount(); i++)
			{
				var info = PrefabCollection<NetInfo>.GetLoaded(i);
				if (info != null && info.m_netAI is DamAI)
					ModifyDam((DamAI)info.m_netAI);
			}
		}

		/// <summary>
		/// The generated body picks a plant by comparing its prefab name, as the tests expect.
		/// </summary>
		private static void ModifyPowerPlant(string name, string localizedName, PowerPlantAI plant)
		{
			${modifyPowerPlants}
		}

		private static void ModifyDam(DamAI dam)
		{
			${modifyDam}
		}
	}
}
