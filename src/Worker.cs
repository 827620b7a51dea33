using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PowerGenerator
{
	/// <summary>Performs the generation of files</summary>
	public static class Worker
	{
		/// <summary>Name of the sheet that contains the default plant stats</summary>
		private const string DefaultSheetName = "DEFAULTS";

		/// <summary>Multiplier for construction cost of dam when dam is based on hydro plant</summary>
		private const double DamConstructionCostMultiplier = 100;

		/// <summary>Multiplier for converting maintenance cost</summary>
		public const double MaintenanceCostMultiplier = 6.25;

		/// <summary>Multiplier for converting electricity production</summary>
		public const double ElectricityProductionMultiplier = 62.5;

		/// <summary>Building name for hydro plant</summary>
		private const string BuildingNameHydro = "Hydro Power Plant";

		/// <summary>Name for dam</summary>
		private const string NetNameDam = "Dam";

		/// <summary>"name" column name in the excel spreadsheet</summary>
		private const string ColumnName = "name";

		/// <summary>"$/cell" column name in the spreadsheet</summary>
		private const string ColumnCostPerCell = "$/cell";

		/// <summary>"uneducatedWorkers" column name in the spreadsheet</summary>
		private const string ColumnUneducatedWorkers = "uneducatedWorkers";

		/// <summary>"educatedWorkers" column name in the spreadsheet</summary>
		private const string ColumnEducatedWorkers = "educatedWorkers";

		/// <summary>"wellEducatedWorkers" column name in the spreadsheet</summary>
		private const string ColumnWellEducatedWorkers = "wellEducatedWorkers";

		/// <summary>"highlyEducatedWorkers" column name in the spreadsheet</summary>
		private const string ColumnHighlyEducatedWorkers = "highlyEducatedWorkers";

		/// <summary>"resourceCapacity (weeks)" column name in the spreadsheet</summary>
		private const string ColumnResourceCapacityInWeeks = "resourceCapacity (weeks)";
		private const string ColumnConstructionCost = "constructionCost";
		private const string ColumnElectricityConsumption = "electricityConsumption";
		private const string ColumnElectricityProduction = "electricityProduction";
		private const string ColumnFireHazard = "fireHazard";
		private const string ColumnFireTolerance = "fireTolerance";
		private const string ColumnGarbageAccumulation = "garbageAccumulation";
		private const string ColumnMaintenanceCost = "maintenanceCost";
		private const string ColumnNoiseAccumulation = "noiseAccumulation";
		private const string ColumnNoiseRadius = "noiseRadius";
		private const string ColumnPollutionAccumulation = "pollutionAccumulation";
		private const string ColumnPollutionRadius = "pollutionRadius";
		private const string ColumnResourceCapacity = "resourceCapacity";
		private const string ColumnResourceConsumption = "resourceConsumption";
		private const string ColumnResourceType = "resourceType";
		private const string ColumnSewageAccumulation = "sewageAccumulation";
		private const string ColumnWaterConsumption = "waterConsumption";
		private const string ColumnWorkPlaceCount0 = "workPlaceCount0";
		private const string ColumnWorkPlaceCount1 = "workPlaceCount1";
		private const string ColumnWorkPlaceCount2 = "workPlaceCount2";
		private const string ColumnWorkPlaceCount3 = "workPlaceCount3";

		/// <summary>List of known stat names, excluding the name</summary>
		private static readonly string[] PlantStatNames = new[]
		{
			ColumnConstructionCost,
			ColumnMaintenanceCost,
			ColumnElectricityConsumption,
			ColumnElectricityProduction,
			ColumnPollutionAccumulation,
			ColumnPollutionRadius,
			ColumnNoiseAccumulation,
			ColumnNoiseRadius,
			ColumnWaterConsumption,
			ColumnSewageAccumulation,
			ColumnGarbageAccumulation,
			ColumnResourceType,
			ColumnResourceConsumption,
			ColumnResourceCapacity,
			ColumnFireHazard,
			ColumnFireTolerance,
			ColumnWorkPlaceCount0,
			ColumnWorkPlaceCount1,
			ColumnWorkPlaceCount2,
			ColumnWorkPlaceCount3
		};

		private const string TemplateAddonNamespace = "namespace";
		private const string TemplateAddonName = "addonName";
		private const string TemplateDescription = "description";
		private const string TemplateSetStats = "setStats";
		private const string TemplateModifyPowerPlants = "modifyPowerPlants";
		private const string TemplateModifyDam = "modifyDam";

		/// <summary>
		/// The generated block matches the plant by internal or localized name, case-insensitively,
		/// and returns after the first matching block.
		/// </summary>
		private const string PlantFormatString = "\r\n\t\t\t#region ${name}\r\n\t\t\tif (string.Equals(name, \"${name}\", StringComparison.InvariantCultureIgnoreCase) ||\r\n\t\t\t\tstring.Equals(localizedName, \"${name}\", StringComparison.InvariantCultureIgnoreCase))\r\n\t\t\t{\r\n\t\t\t\t${setStats}\r\n\t\t\t\treturn;\r\n\t\t\t}\r\n\t\t\t#endregion ${name}\r\n";
		private const string DamFormatString = "\r\n\t\t\t#region ${name}\r\n\t\t\tdam.m_constructionCost = ${constructionCost};\r\n\t\t\t#endregion ${name}\r\n";

		/// <summary>Generates the rebuilder addon source code</summary>
		/// <param name="excelFilePath">Source excel file path</param>
		/// <param name="excelSheetName">Sheet to read plants from</param>
		/// <param name="includeDifferencesOnly">Include only items that differ from defaults in the excel document</param>
		/// <param name="outputPath">Output files directory path</param>
		/// <param name="addonName">Name of the addon</param>
		/// <param name="description">Description of the addon</param>
		/// <param name="addonNamespace">Namespace of the addon</param>
		public static void Generate(
			string excelFilePath,
			string excelSheetName,
			bool includeDifferencesOnly,
			string outputPath,
			string addonName,
			string description,
			string addonNamespace)
		{
			if (string.IsNullOrWhiteSpace(excelFilePath)) 
				throw new ArgumentNullException("excelFilePath", "The Excel file is required");

			if (string.IsNullOrWhiteSpace(excelSheetName)) 
				throw new ArgumentNullException("excelSheetName", "The Excel sheet name is required");

			if (string.IsNullOrWhiteSpace(outputPath)) 
				throw new ArgumentNullException("outputPath", "The output path is required");

			if (string.IsNullOrWhiteSpace(addonName)) 
				throw new ArgumentNullException(TemplateAddonName, "The addon name is required");

			if (string.IsNullOrWhiteSpace(description)) 
				throw new ArgumentNullException(TemplateDescription, "The addon description is required");

			if (string.IsNullOrWhiteSpace(addonNamespace)) 
				throw new ArgumentNullException("addonNamespace", "The addon namespace is required");

			// The pattern accepts word characters, which includes digits and underscores, and \Z
			// also tolerates one trailing newline.
			if (!Regex.IsMatch(addonNamespace, @"\A\w+\Z"))
				throw new ArgumentException("Namespace must be letters only", "addonNamespace");

			DirectoryInfo outputDirectory;
			try
			{
				outputDirectory = Directory.CreateDirectory(outputPath);
			}
			catch (Exception ex)
			{
				throw new Exception("Unable to create the output directory " + outputPath, ex);
			}

			// build the parameters dictionary

			var parameters = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
			{
				{ TemplateAddonNamespace, addonNamespace },
				{ TemplateAddonName, EscapeVerbatimString(addonName) },
				{ TemplateDescription, EscapeVerbatimString(description) }
			};

			var trimmedTranslatedStats = GetTrimmedTranslatedStats(excelFilePath, excelSheetName, includeDifferencesOnly, DefaultSheetName);
			var rebuilderCodeParameters = GenerateRebuilderCode(trimmedTranslatedStats);

			// Add throws if a generated key collides with one of the base template keys.
			foreach (var kvp in rebuilderCodeParameters)
				parameters.Add(kvp.Key, kvp.Value);

			var asm = Assembly.GetExecutingAssembly();
			var resourceNames = asm.GetManifestResourceNames();

			// A resource named Some.Ns.Templates.File.cs is written as File.cs. Two resources
			// whose remaining names differ only in case make ToDictionary throw.
			var namePattern = new Regex(@"\A(\w+\.)+Templates\.", RegexOptions.IgnoreCase);
			var templateFiles = resourceNames
				.Where(s => namePattern.IsMatch(s))
				.ToDictionary(s => namePattern.Replace(s, ""), StringComparer.InvariantCultureIgnoreCase);

			// format each file

			var newLineNormalizer = new Regex(@"(\n\r?|\r\n?)", RegexOptions.CultureInvariant);
			// Templates and inserted code mix \n and \r\n, so line endings are normalized after
			// the placeholders are replaced.
			foreach (var template in templateFiles)
			{
				// load the template

				string fileSource;
				using (var templateStream = asm.GetManifestResourceStream(template.Value))
				{
					if (templateStream == null)
						throw new Exception("Unable to open the template stream for " + template.Key);

					using (var streamReader = new StreamReader(templateStream))
						fileSource = streamReader.ReadToEnd();
				}

				// replace all parameters

				fileSource = FormatString(fileSource, parameters);

				// normalize new line endings

				fileSource = newLineNormalizer.Replace(fileSource, Environment.NewLine);

				// write the file
				var outputFilePath = new FileInfo(Path.Combine(outputDirectory.FullName, template.Key));
				// FileMode.Create overwrites any existing file of the same name in the output
				// directory.
				using (var fileStream = outputFilePath.Open(FileMode.Create, FileAccess.Write, FileShare.None))
				using (var writer = new StreamWriter(fileStream))
					writer.Write(fileSource);
			}
		}

		private static Dictionary<string, Dictionary<string, string>> GetTrimmedTranslatedStats(
			string excelFilePath,
			string statsSheetName,
			bool includeDifferencesOnly,
			string defaultsSheetName)
		{
			FileInfo tmpFile = null;
			try
			{

				//Copy the input to a temporary file and read the document from there.
				var excelFileInfo = new FileInfo(excelFilePath);
				if (!excelFileInfo.Exists) throw new FileNotFoundException(string.Format("Input file \"{0}\" not found!", excelFilePath), excelFilePath);
				// The document is read from a temporary copy rather than from the input path. The
				// finally block deletes that copy even when reading or comparing throws.
				tmpFile = excelFileInfo.CopyTo(Path.GetTempFileName(), true);

				using (var doc = SpreadsheetDocument.Open(tmpFile.FullName, false))
				{
					var translatedStats = GetTranslatedStats(GetSheet(doc, statsSheetName));

					//Now, if we're only interested in deviations from the default stats, we need to include the defaults sheet as well
					// and remove common entries off of every translated stats record:

					if (includeDifferencesOnly &&
						!string.IsNullOrWhiteSpace(defaultsSheetName) &&
						!StringEquals(defaultsSheetName, statsSheetName))
					{
						// The defaults sheet goes through the same translation, so the comparison
						// below is between values already in game units.
						var restrictedStats = GetTranslatedStats(GetSheet(doc, defaultsSheetName));

						//Compare each translated stats record to its counterpart from the "restrictedStats" dictionary and remove common entries off of it.
						var keysArray = translatedStats.Keys.ToArray();
						foreach (var entryKey in keysArray)
						{
							var entryStats = translatedStats[entryKey];
							Dictionary<string, string> restrictionStats;
							if (restrictedStats.TryGetValue(entryKey, out restrictionStats))
							{
								//Remove common pairs and append the entry's name column, since key/value pairs are the ones that we'll want to process:
								entryStats = entryStats.Except(restrictionStats).ToDictionary(x => x.Key, x => x.Value, StringComparer.InvariantCultureIgnoreCase);

								//Write the new result back to the original dictionary, leaving out a record equal to its defaults:
								if (entryStats.Count == 0) translatedStats.Remove(entryKey);
								else translatedStats[entryKey] = entryStats;

								// Except drops pairs equal in both records, and the name is always
								// equal, so it has to be put back for the generated code.
								entryStats[ColumnName] = entryKey;
							}
						}
					}

					return translatedStats;
				}
			}
			finally
			{
				if (tmpFile != null) tmpFile.Delete();
			}
		}

		/// <summary>Gets all rows of a sheet from the Excel document</summary>
		/// <param name="document">Document reference</param>
		/// <param name="statsSheetName">Name of the stats sheet</param>
		/// <returns>Collection of dictionaries each with column name -> row data</returns>
		private static Dictionary<string, Dictionary<string, string>> GetSheet(
			SpreadsheetDocument document,
			string statsSheetName)
		{
			var rows = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

			// Retrieve a reference to the workbook part
			var wbPart = document.WorkbookPart;

			// find the given sheet
			var sheet = wbPart.Workbook.Descendants<Sheet>()
				.FirstOrDefault(s => StringEquals(s.Name, statsSheetName));

			if (sheet == null)
				throw new NullReferenceException("Excel document does not contain a sheet named " + statsSheetName);

			// extract all rows as column-to-cell dictionaries
			var wsPart = (WorksheetPart)wbPart.GetPartById(sheet.Id);
			var rowsArray = wsPart.Worksheet.Descendants<Row>()
				.OrderBy(r => r.RowIndex.Value)
				.ToArray();

			// Cells are keyed by column letters only, so the header and the data rows line up by
			// column rather than by position within the row.
			var rowDictionaries = rowsArray.Select(row => new
			{
				RowIndex = row.RowIndex.Value,
				Columns = row.Elements<Cell>()
					.Select(cell => new { Cell = cell, Column = ExtractColumnIndex(cell.CellReference) })
					.ToDictionary(x => x.Column, x => x.Cell, StringComparer.InvariantCultureIgnoreCase)
			}).OrderBy(x => x.RowIndex).ToArray();

			if (!rowDictionaries.Any())
				throw new Exception("Excel document contains no rows!");

			//Read the column names translation dictionary from the document:

			var columnNameTranslationDictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
			// The lowest-indexed row is the header. Each header text maps to its column letters,
			// and empty header cells are ignored.
			foreach (var kvp in rowDictionaries.First().Columns)
			{
				// get the value

				var value = GetValue(wbPart, kvp.Value);

				// skip, if empty

				if (string.IsNullOrWhiteSpace(value))
					continue;

				try
				{
					// Header names are compared case-insensitively, so "Name" and "name" count as
					// duplicates and are rejected.
					columnNameTranslationDictionary.Add(value, kvp.Key);
				}
				catch (ArgumentException ex)
				{
					throw new Exception(string.Format("Header column {0} has non-unique name: {1}", kvp.Key, value), ex);
				}
			}

			//Cache a function that uses column indices to read off dictionaries, to make it shorter to access them in a LINQ query:

			Func<Dictionary<string, Cell>, string, string> GetValueWithRowAndColumnIndex = (r, ci) =>
			{
				Cell cell;
				if (!r.TryGetValue(ci, out cell))
				{
					return null;
				}

				return GetValue(wbPart, cell);
			};

			//Skip the names row, process the following rows as sets of stats referring to each component:

			foreach (var r in rowDictionaries.Skip(1))
			{
				// Every record has one key per header name. A cell missing from the row gives a
				// null value rather than an absent key.
				var machineStatsRecord = columnNameTranslationDictionary
						.ToDictionary(hc => hc.Key, hc => GetValueWithRowAndColumnIndex(r.Columns, hc.Value), StringComparer.InvariantCultureIgnoreCase);

				// The indexer throws KeyNotFoundException when the sheet has no "name" header.
				// Rows with a blank name are skipped, and a repeated name makes Add throw.
				if (!string.IsNullOrWhiteSpace(machineStatsRecord[ColumnName])) rows.Add(machineStatsRecord[ColumnName], machineStatsRecord);
			}

			return rows;
		}

		private static Dictionary<string, Dictionary<string, string>> GetTranslatedStats(Dictionary<string, Dictionary<string, string>> allStats)
		{
			var plants = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

			foreach (var plant in allStats)
			{
				var translatedStats = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				// The hydro plant also produces a separate "Dam" entry, built from its $/cell
				// column. The indexer throws if that column is absent from the sheet.
				var isHydro = StringEquals(plant.Key, BuildingNameHydro);

				// hydro power plant needs to export dam stats
				if (isHydro)
				{
					int cost;
					if (!int.TryParse(plant.Value[ColumnCostPerCell], out cost))
					{
						throw new Exception(
							string.Format(
								"Couldn't parse {0} column (integer), needed for calculating cost of {1}.",
								ColumnCostPerCell,
								BuildingNameHydro));
					}

					// The dam cost is the hydro plant's $/cell value times 100, so 250 becomes
					// 25000. The cast truncates, but the multiplier is whole, so no fraction is
					// lost here.
					cost = (int)(cost * DamConstructionCostMultiplier);
					plants.Add(
						NetNameDam,
						new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
						{
							{ ColumnName, NetNameDam },
							{ ColumnConstructionCost, cost.ToString(CultureInfo.InvariantCulture) }
						});
				}

				// add all other stats that are relevant
				foreach (var statName in PlantStatNames)
				{
					var useInvariantParse = true;
					var isText = false;
					var multiplier = 1.0;
					var key = statName;
					string value = null;

					// The resource type is emitted as an enum member expression, not a number. A
					// missing or blank value becomes None.
					if (StringEquals(statName, ColumnResourceType))
					{
						// add transfer reason prefix
						isText = true;
						useInvariantParse = false;
						if (!plant.Value.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
							value = "None";

						value = string.Format("TransferManager.TransferReason.{0}", value);
					}
					else if (StringEquals(statName, ColumnElectricityProduction))
					{
						multiplier = ElectricityProductionMultiplier;
					}
					else if (StringEquals(statName, ColumnConstructionCost))
					{
						// hydro nullifies construction cost
						multiplier = isHydro ? 0 : 1;
					}
					else if (StringEquals(statName, ColumnMaintenanceCost))
					{
						multiplier = MaintenanceCostMultiplier;
					}
					else if (StringEquals(statName, ColumnWorkPlaceCount0))
					{
						key = ColumnUneducatedWorkers;
					}
					else if (StringEquals(statName, ColumnWorkPlaceCount1))
					{
						key = ColumnEducatedWorkers;
					}
					else if (StringEquals(statName, ColumnWorkPlaceCount2))
					{
						key = ColumnWellEducatedWorkers;
					}
					else if (StringEquals(statName, ColumnWorkPlaceCount3))
					{
						key = ColumnHighlyEducatedWorkers;
					}
					else if (StringEquals(statName, ColumnResourceCapacity))
					{
						// "resourceCapacity (full power in weeks)" is translated to actual "resourceCapacity"
						isText = true;

						// totalCapacity = (fullPowerInWeeks * 16 - 8) * resourceConsumption

						string resourceConsumptionValue;
						string resourceCapacityValue;
						int resourceConsumption;
						int fullPowerInWeeks;
						int resourceCapacity;

						if (plant.Value.TryGetValue(ColumnResourceConsumption, out resourceConsumptionValue) &&
							plant.Value.TryGetValue(ColumnResourceCapacityInWeeks, out resourceCapacityValue) &&
							TryParseInt(resourceConsumptionValue, out resourceConsumption) &&
							TryParseInt(resourceCapacityValue, out fullPowerInWeeks))
						{
							resourceCapacity = GetResourceTotalCapacity(fullPowerInWeeks, resourceConsumption);
						}
						else
						{
							// A missing or unparsable consumption or weeks value produces a
							// capacity of 0, not an error.
							resourceCapacity = 0;
						}

						value = resourceCapacity.ToString(CultureInfo.InvariantCulture);
					}

					if (!isText)
					{
						// A stat without a value in the sheet is left out, so the generated code
						// keeps the game's value for it.
						if (!plant.Value.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
							continue;

						if (useInvariantParse)
						{
							int intValue;
							if (!TryParseInt(value, out intValue))
							{
								throw new InvalidCastException(
									string.Format(
										"Column {0} could not be read as a number.",
										key));
							}

							// Multipliers are applied after the cell has already been rounded to
							// an int. Maintenance 40 becomes 40*6.25 = 250, and production 8
							// becomes 8*62.5 = 500. A multiplier of 0 turns the hydro construction
							// cost into 0.
							intValue = (int)Math.Round(multiplier * intValue);
							value = intValue.ToString(CultureInfo.InvariantCulture);
						}
					}

					// The result is stored under the stat name, not the source column. The
					// workplace counts are therefore read from the worker columns but emitted as
					// workPlaceCount0 to workPlaceCount3.
					translatedStats.Add(statName, value);
				}

				if (translatedStats.Count == 0) continue;
				plants.Add(plant.Key, translatedStats);
			}

			return plants;
		}

		/// <summary>Takes translation stats and prepares them for serialization by the code template</summary>
		/// <param name="translatedStats">Translated stats dictionary</param>
		/// <returns>Rebuilder code ready for template serialization</returns>
		private static Dictionary<string, string> GenerateRebuilderCode(Dictionary<string, Dictionary<string, string>> translatedStats)
		{
			var parameters = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			var powerPlants = new StringBuilder();

			// Without a Dam entry, that is, when no hydro plant row survived the filtering, the
			// dam method's body stays empty.
			parameters[TemplateModifyDam] = string.Empty;

			foreach (var kvp in translatedStats)
			{
				if (StringEquals(NetNameDam, kvp.Key))
				{
					// dam settings
					parameters[TemplateModifyDam] = FormatString(
						DamFormatString,
						kvp.Value).Trim();
				}
				else
				{
					// power plant settings
					var statsSetSource = new StringBuilder();
					// Iterating PlantStatNames instead of the record keeps a fixed assignment
					// order and emits only known fields with the m_ prefix.
					foreach (var statName in PlantStatNames)
					{
						string value;
						if (kvp.Value.TryGetValue(statName, out value))
						{
							statsSetSource.AppendFormat("\t\t\t\tplant.m_{0} = {1};\n", statName, value);
						}
					}

					var plantSource = FormatString(PlantFormatString, new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
					{
						{ ColumnName, kvp.Key },
						{ TemplateSetStats, statsSetSource.ToString().Trim() }
					});

					powerPlants.Append(plantSource);
				}
			}

			// The value is trimmed because the template supplies the indentation of the first line
			// itself.
			parameters[TemplateModifyPowerPlants] = powerPlants.ToString().Trim();
			return parameters;
		}

		/// <summary>Escapes the text to fit in a verbatim string without having to mess with newlines ("\n")</summary>
		/// <param name="text">Text to escape</param>
		/// <returns>Escaped text</returns>
		private static string EscapeVerbatimString(string text)
		{
			// Only quotes need doubling inside a verbatim string, so say "hi" becomes say ""hi"".
			// Newlines may stay as they are.
			return text.Replace("\"", "\"\"");
		}

		/// <summary>Formats a simple format string by replacing <![CDATA["${paramName}"]]> with <![CDATA["parameters["paramName"]"]]></summary>
		/// <param name="formatString">Format string</param>
		/// <param name="parameters">Parameters to replace</param>
		/// <returns>Formatted string</returns>
		private static string FormatString(string formatString, IDictionary<string, string> parameters)
		{
			// replace each "${paramName}" with parameters["paramName"]
			return Regex.Replace(
				formatString,
				@"\$\{(\w+)\}",
				m => parameters[m.Groups[1].Value]);
		}

		/// <summary>Extracts column index from a cell address</summary>
		/// <param name="address">Address of the cell</param>
		/// <returns>Column index</returns>
		private static string ExtractColumnIndex(string address)
		{
			var match = Regex.Match(address, "\\A([a-zA-Z]+)");
			if (!match.Success)
				return null;

			return match.Groups[1].Value;
		}

		/// <summary>Translates a column name into a column index, 0-based (e.g. A -> 0, B -> 1, Z -> 25, AA -> 26)</summary>
		/// <param name="columnIndex">Column name</param>
		/// <returns>Column index</returns>
		public static int ExcelColumnNameToNumber(string columnIndex)
		{
			if (string.IsNullOrEmpty(columnIndex))
				throw new ArgumentNullException("columnIndex");

			columnIndex = columnIndex.ToUpperInvariant();

			var sum = 0;
			for (var i = 0; i < columnIndex.Length; ++i)
			{
				// Base-26 with digits 1 to 26: "AB" gives 1*26+2 = 28, which becomes 27 after the
				// 0-based shift.
				sum *= 26;
				sum += (columnIndex[i] - 'A' + 1);
			}

			return sum - 1;
		}

		/// <summary>Trims the string. Returns an empty string if the string is wither null or whitespace.</summary>
		/// <param name="value">String value</param>
		/// <returns>Trimmed string</returns>
		private static string TrimString(string value)
		{
			if (!string.IsNullOrWhiteSpace(value))
				return value.Trim();

			return string.Empty;
		}

		/// <summary>Determines if two strings are equal in a culture-invariant case-insensitive manner</summary>
		/// <param name="s1">First string</param>
		/// <param name="s2">Second string</param>
		/// <returns>Equality flag</returns>
		private static bool StringEquals(string s1, string s2)
		{
			return string.Equals(s1, s2, StringComparison.InvariantCultureIgnoreCase);
		}
		
		/// <summary>Tries to parse the text as an integer number, translating it to integer by Math.Round</summary>
		/// <param name="text">Text value</param>
		/// <param name="value">Output value</param>
		/// <returns>Parsing result</returns>
		private static bool TryParseInt(string text, out int value)
		{
			double doubleValue;
			if (double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out doubleValue))
			{
				// Math.Round uses round-half-to-even here, so "2.5" gives 2 and "3.5" gives 4.
				// NumberStyles.Number accepts a decimal point and thousands separators in
				// invariant culture, but not exponents.
				value = (int)Math.Round(doubleValue);
				return true;
			}

			value = 0;
			return false;
		}

		private static int GetResourceTotalCapacity(int capacityInWeeks, int consumption)
		{
			// Converts weeks of full-power running into a total resource amount. For example, 4
			// weeks at a consumption of 10 gives (4*16-8)*10 = 560. With 0 weeks the raw result is
			// -8*consumption, which is clamped to 0.
			return Math.Max((capacityInWeeks * 16 - 8) * consumption, 0);
		}

		/// <summary>Gets the cell value</summary>
		/// <param name="workbookPart">Reference to the workbook part of the document</param>
		/// <param name="cell">Cell reference</param>
		/// <returns>Value of the cell</returns>
		public static string GetValue(WorkbookPart workbookPart, Cell cell)
		{
			// Cells without a data type, usually plain numbers, return their raw text trimmed.
			if (cell.DataType == null || cell.DataType.HasValue == false)
			{
				return TrimString(cell.InnerText);
			}

			switch (cell.DataType.Value)
			{
				case CellValues.Boolean:
					// Any stored text other than "0" is reported as True.
					return (cell.InnerText != "0").ToString(CultureInfo.InvariantCulture);

				case CellValues.SharedString:
					var stringTablePart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
					if (stringTablePart != null)
					{
						// For shared strings the cell value is an index into the shared string
						// table, not the text itself.
						return
							TrimString(
								stringTablePart.SharedStringTable
									.ElementAt(int.Parse(cell.CellValue.Text))
									.InnerText);
					}

					return null;

				case CellValues.InlineString:
					// An inline string keeps its text in the cell's <is> element, not in a value.
					return TrimString(cell.InnerText);

				default:
					return TrimString(cell.CellValue.Text);
			}
		}
	}
}
