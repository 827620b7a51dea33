/*
 * Runs Program.Main end to end against a sample workbook beside the test assembly, checking the
 * generated Rebuilder.cs text, the exit codes and the error messages written to standard error.
 */
using System;
using System.IO;
using System.Linq;
using PowerGenerator;
using Xunit;

namespace PowerGenerator.Tests
{
	public class GeneratorTests
	{
		private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "PowerPlants.xlsx");

		/// <summary>
		/// Redirects Console.Error so the message can be checked, and restores the previous writer
		/// in finally even when Main throws.
		/// </summary>
		private static int Run(out string error, params string[] args)
		{
			var writer = new StringWriter();
			var previous = Console.Error;
			Console.SetError(writer);
			try { return Program.Main(args); }
			finally { Console.SetError(previous); error = writer.ToString(); }
		}

		/// <summary>
		/// Writes into a fresh random temp directory, requires exit code 0, returns Rebuilder.cs
		/// and then deletes the whole directory.
		/// </summary>
		private static string Generate(params string[] options)
		{
			var output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			var args = new[] { Sample, "Custom", output, "Cheap \"Coal\"", "Cheaper plants", "CheapPower" }.Concat(options).ToArray();
			string error;
			Assert.Equal(0, Run(out error, args));
			try { return File.ReadAllText(Path.Combine(output, "Rebuilder.cs")); }
			finally { Directory.Delete(output, true); }
		}

		[Fact]
		public void WritesRebuilderWithConvertedStatsFromTheSample()
		{
			var source = Generate();

			Assert.Contains("namespace CheapPower", source);
			// The name Cheap "Coal" must come out with doubled quotes inside a verbatim string.
			Assert.Contains("@\"Cheap \"\"Coal\"\"\"", source);
			Assert.Contains("string.Equals(name, \"Coal Power Plant\"", source);
			Assert.Contains("plant.m_maintenanceCost = 200;", source);
			Assert.Contains("plant.m_electricityProduction = 625;", source);
			Assert.Contains("plant.m_workPlaceCount0 = 8;", source);
			Assert.Contains("plant.m_workPlaceCount3 = 10;", source);
			Assert.Contains("plant.m_resourceCapacity = 880;", source);
			Assert.Contains("plant.m_resourceType = TransferManager.TransferReason.Coal;", source);
			Assert.Contains("plant.m_resourceType = TransferManager.TransferReason.None;", source);
			Assert.Contains("plant.m_constructionCost = 0;", source);
			Assert.Contains("dam.m_constructionCost = 25000;", source);
		}

		[Fact]
		public void DifferencesOnlyWritesJustTheChangedStats()
		{
			// With the option, only changed stats appear: construction cost 1500 is written but
			// 19000 is not, and the hydro and solar plants, resource types and dam cost are left
			// out entirely.
			var source = Generate("--differences-only");

			Assert.Contains("plant.m_maintenanceCost = 200;", source);
			Assert.Contains("plant.m_constructionCost = 1500;", source);
			Assert.DoesNotContain("plant.m_constructionCost = 19000;", source);
			Assert.DoesNotContain("m_resourceType", source);
			Assert.DoesNotContain("Hydro Power Plant", source);
			Assert.DoesNotContain("Solar Power Plant", source);
			Assert.DoesNotContain("dam.m_constructionCost", source);
		}

		[Theory]
		[InlineData("The addon name is required", "Custom", "", "CheapPower")]
		[InlineData("Namespace must be letters only", "Custom", "Cheap", "Cheap.Power")]
		[InlineData("does not contain a sheet named Nope", "Nope", "Cheap", "CheapPower")]
		public void ReportsInvalidInputWithNonZeroExit(string message, string sheet, string addonName, string addonNamespace)
		{
			string error;
			// Each invalid input must give exit code 1 and the expected text on standard error.
			Assert.Equal(1, Run(out error, Sample, sheet, Path.GetTempPath(), addonName, "Cheaper plants", addonNamespace));
			Assert.Contains(message, error);
		}

		[Fact]
		public void ReportsMissingFileAndWrongArgumentCount()
		{
			string error;
			Assert.Equal(1, Run(out error, "missing.xlsx", "Custom", Path.GetTempPath(), "Cheap", "Cheaper plants", "CheapPower"));
			Assert.Contains("Input file \"missing.xlsx\" not found", error);

			// Three arguments fail the count check, giving exit code 2 and the usage line.
			Assert.Equal(2, Run(out error, Sample, "Custom", "out"));
			Assert.Contains("Usage: PowerGenerator", error);
		}

		[Fact]
		public void ConvertsExcelColumnNamesToZeroBasedNumbers()
		{
			// Column letters map to zero-based numbers: A is 0, Z is 25, AA is 26, lowercase ab is
			// 27, and an empty name throws ArgumentNullException.
			Assert.Equal(0, Worker.ExcelColumnNameToNumber("A"));
			Assert.Equal(25, Worker.ExcelColumnNameToNumber("Z"));
			Assert.Equal(26, Worker.ExcelColumnNameToNumber("AA"));
			Assert.Equal(27, Worker.ExcelColumnNameToNumber("ab"));
			Assert.Throws<ArgumentNullException>(() => Worker.ExcelColumnNameToNumber(""));
		}
	}
}
