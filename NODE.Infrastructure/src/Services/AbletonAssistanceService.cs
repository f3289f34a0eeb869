/*
 * Locates an Ableton Live install, its user library and its local Live database, and builds and
 * reads the JSON plug-in configuration (.appc) files that place plug-in parameters on a grid. The
 * constructor detects the install once and, when Live is found, writes a default user library path
 * into the saved preferences. Preferences are reloaded from the settings service on every call, so
 * path lookups always see the latest saved value. A typical flow is GetAPPCFilePath to pick a
 * location, CreateAPPCFile to write it, and later the APPC readers together with CompareUniqueIds
 * to decide whether an existing file still matches the plug-in's current parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NODE.Core.Models;
using NODE.Core.Models.Ableton;
using NODE.Infrastructure.Helpers;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NODE.Core.Enums;

namespace NODE.Infrastructure.Services
{
	public class AbletonAssistanceService {
		private readonly ILoggerService _loggerService;
		private readonly ISettingsService _settingsService;

		/// <summary>
		/// Tag passed with every log message so this service's entries can be told apart.
		/// </summary>
		private readonly string _loggerPrefix = "ABLETON_INTEGRATION";
		/// <summary>
		/// Computed once in the constructor and never refreshed, so installing Live while the app
		/// runs is not noticed.
		/// </summary>
		private bool _abletonInstalled = false;

		public AbletonAssistanceService(ILoggerService loggerService, ISettingsService settingsService)
		{
			_loggerService = loggerService;
			_settingsService = settingsService;

			// The logger and settings fields must be assigned first, because the install check
			// logs and, on failure, reads the preferences.
			_abletonInstalled = CheckIsAbletonInstalled();
			if (_abletonInstalled) {
				SetDefaultAbletonUserLibraryPathIfEmpty();
			}
		}

		public bool IsAbletonInstalled()
		{
			return _abletonInstalled;
		}

		/// <summary>
		/// Returns true only when the path is non-empty, exists as a directory and contains a
		/// "Defaults" subfolder; a null or empty path returns false without touching the disk.
		/// </summary>
		public bool CheckAbletonUserLibraryExists(string path)
		{
			if (!string.IsNullOrEmpty(path))
			{
				if (Directory.Exists(path))
				{
					string defaultsPath = Path.Combine(path, "Defaults");
					if (Directory.Exists(defaultsPath))
					{
						// 'Defaults' folder exists in the user library folder which means at least 
						// Ableton has been run once and the user library folder is valid
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Trusts AppLocator when it answers; only when it throws does the result depend on whether
		/// the user library folder exists. If that lookup returns null, Directory.Exists(null) is
		/// false, so Live counts as not installed.
		/// </summary>
		private bool CheckIsAbletonInstalled()
		{
			try {
				AppInstallInfo appInstallInfo = AppLocator.CheckAbleton();
				if ((appInstallInfo != null) && (appInstallInfo.IsInstalled))
				{
					return true;
				}
				return false;

			}
			catch(Exception e) {
				_loggerService.LogError("Error checking if Ableton is installed: " + e.Message + " - looking at user library instead", _loggerPrefix);
				if (Directory.Exists(GetAbletonUserLibraryPathOrSetDefault()))
				{
					_loggerService.Log("Ableton user library exists, assuming Ableton is installed", _loggerPrefix);
					return true;
				}
				else
				{
					_loggerService.LogError("Ableton user library does not exist, Ableton is not installed", _loggerPrefix); 
					return false;
				}

			}

		}

		/// <summary>
		/// Builds "&lt;user library&gt;/Remote Scripts" without checking that the folder exists;
		/// callers get an empty string, not null, when no library path can be resolved.
		/// </summary>
		public string FindAbletonMidiRemoteScriptsFolder()
		{
			string abletonUserLibraryPath = GetAbletonUserLibraryPathOrSetDefault();

			if (abletonUserLibraryPath == null)
			{
				_loggerService.LogError("Ableton user library path is not set, cannot find MIDI Remote Scripts folder", _loggerPrefix);
				return string.Empty;
			}

			return Path.Combine(abletonUserLibraryPath, "Remote Scripts");
		}

		/// <summary>
		/// Reads only the first line of the bundled script and strips the "#version " marker, so a
		/// first line "#version abc" yields "abc". A missing file gives "unknown".
		/// </summary>
		public string GetMidiRemoteScriptSourceVersion()
		{
			string pythonScriptPath = Path.Join(AppDataHelper.GetProgramDirectory(), "Resources", "AbletonScripts", "__init__.py");
			if (File.Exists(pythonScriptPath))
			{
				string firstLine = File.ReadLines(pythonScriptPath).First();
				return firstLine.Replace("#version ", "").Trim();
			}

			return "unknown";
		}

		/// <summary>
		/// Works in two passes: first keep Live*.db files that have a "files" or "plugins" table,
		/// then keep only those whose device-id column can be read.
		/// </summary>
		public List<string> FindValidAbletonDatabases()
		{
			string appDataSearchPath;
            // Windows keeps the database under LocalApplicationData, other platforms under
            // ApplicationData.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                appDataSearchPath = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ableton", "Live Database");
            } else {
                appDataSearchPath = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ableton", "Live Database");
            }


			List<string> liveDatabases = new List<string>();
			// A missing Live Database folder (Live never run or installed elsewhere) holds no databases.
			if (!Directory.Exists(appDataSearchPath))
			{
				return liveDatabases;
			}
			// Only the top level of the folder is scanned; subfolders are not searched.
			foreach (string file in Directory.GetFiles(appDataSearchPath))
			{
				// matches patterns such as: 'Live-11.3.20.db'
				if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file), @"^Live.*\.db$"))
				{

					string connectionString = "Data Source=" + file + ";";
					// The OR means a database with either table produces at least one row, which
					// is all the check below needs.
					string sqlTableQuery = "SELECT name FROM sqlite_master WHERE type='table' AND (name='files' or name='plugins')";

					try
					{
						using (var connection = new SqliteConnection(connectionString))
						{
							connection.Open();

							using (var command = new SqliteCommand(sqlTableQuery, connection))
							{
								using (var reader = command.ExecuteReader())
								{
									// One row is enough to accept the file; the table names
									// themselves are not examined.
									if (reader.Read())
									{
										liveDatabases.Add(file);
									}
								}
							}
						}
					}
					catch
					{
						// do nothing
					}
				}
			}

			// A database whose "files" query runs but returns no rows (an empty table) is dropped
			// here without trying the "plugins" fallback, since only an exception leads to that
			// fallback.
			List<string> liveDatabasesWithDeviceIdColumn = new List<string>();
			foreach (string liveDatabase in liveDatabases)
			{
				string connectionString = "Data Source=" + liveDatabase + ";";
				string sqlTableQuery = "SELECT device_id FROM files LIMIT 1";

				try
				{
					using (var connection = new SqliteConnection(connectionString))
					{
						connection.Open();

						using (var command = new SqliteCommand(sqlTableQuery, connection))
						{
							using (var reader = command.ExecuteReader())
							{
								if (reader.Read())
								{
									liveDatabasesWithDeviceIdColumn.Add(liveDatabase);
								}
							}
						}
					}
				}
				catch {
                    // check if this is Ableton 12 database instead
                    sqlTableQuery = "SELECT dev_identifier FROM plugins LIMIT 1";
                    // Reached when the "files" table or its device_id column is missing, as in
                    // databases that keep identifiers in "plugins" instead.
                    try
                    {
                        using (var connection = new SqliteConnection(connectionString))
                        {
                            connection.Open();

                            using (var command = new SqliteCommand(sqlTableQuery, connection))
                            {
                                using (var reader = command.ExecuteReader())
                                {
                                    if (reader.Read())
                                    {
                                        liveDatabasesWithDeviceIdColumn.Add(liveDatabase);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // no valid database found
                    }
                }
			}

			return liveDatabasesWithDeviceIdColumn;
		}

		/// <summary>
		/// Returns the default location when preferences load and no location is stored, the stored
		/// location when that directory exists, and null otherwise. Despite the name it never saves
		/// the default; only SetDefaultAbletonUserLibraryPathIfEmpty persists it.
		/// </summary>
		public string GetAbletonUserLibraryPathOrSetDefault()
		{
			Settings settings = _settingsService.LoadPreferences();

			if (settings != null && string.IsNullOrEmpty(settings.AbletonUserFolderLocation))
			{
				return GetDefaultAbletonUserLibraryPath();
			}
			else
			{
				if (Directory.Exists(settings.AbletonUserFolderLocation))
				{
					return settings.AbletonUserFolderLocation;
				}
				else
				{
					_loggerService.LogWarning("Ableton user library path " + settings.AbletonUserFolderLocation + " does not exist, using default path", _loggerPrefix);
					return null;
				}
			}
		}

		/// <summary>
		/// Returns the raw stored value with no existence check, and null when preferences are
		/// missing or the value is empty.
		/// </summary>
		public string GetAbletonUserLibraryPath()
		{
			Settings settings = _settingsService.LoadPreferences();

			if (settings != null && !string.IsNullOrEmpty(settings.AbletonUserFolderLocation))
			{
				return settings.AbletonUserFolderLocation;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Windows places the library under Documents, other platforms under Music, in both cases
		/// as "Ableton/User Library".
		/// </summary>
		private string GetDefaultAbletonUserLibraryPath()
		{
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ableton", "User Library");
            } else {
                return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Ableton", "User Library");
            }
        }

		/// <summary>
		/// Persists the default only when no location is stored, so a path the user chose is never
		/// overwritten; the constructor calls this only when Live was detected.
		/// </summary>
		private void SetDefaultAbletonUserLibraryPathIfEmpty()
		{
			Settings settings = _settingsService.LoadPreferences();
			if (string.IsNullOrEmpty(settings.AbletonUserFolderLocation))
			{
				settings.AbletonUserFolderLocation = GetDefaultAbletonUserLibraryPath();
				_settingsService.SavePreferences(settings);

				_loggerService.Log("Set default Ableton user library path to " + settings.AbletonUserFolderLocation, _loggerPrefix);
			}
		}

		/// <summary>
		/// For VST3 it first asks the "plugins" table by name and vendor and falls back to the
		/// "files" table by name; AU uses only the "files" lookup. Any other format returns an
		/// empty string. Errors are rethrown as a plain Exception carrying only the caught
		/// exception's message.
		/// </summary>
		public string GetDeviceIdFromAbletonPluginDatabase(string name, string vendor, string databasePath, PluginFormat format)
		{
			string connectionString = "Data Source=" + databasePath + ";";

			try
			{
                if (format == NODE.Core.Enums.PluginFormat.VST3)
                {
					// new style database in Live 12
					string sqlQuery = "SELECT dev_identifier FROM plugins WHERE name = @name AND vendor = @vendor";
					using (var connection = new SqliteConnection(connectionString))
					{
						connection.Open();

						using (var command = new SqliteCommand(sqlQuery, connection))
						{
							// Null name or vendor is bound as an empty string, which matches only
							// rows whose value is literally empty.
							command.Parameters.AddWithValue("@name", name ?? string.Empty);
							command.Parameters.AddWithValue("@vendor", vendor ?? string.Empty);
							using (var reader = command.ExecuteReader())
							{
								// Only the first matching row is considered; further rows with the
								// same name and vendor are ignored.
								if (reader.Read())
								{
									// sometimes Ableton will cache plugins that do not exist anymore
									// in this case, the dev_identifier will be an empty string
									// we need to check for this and return an empty string if so
									string devIdentifier = reader.GetString(0);
									if (devIdentifier.Length > 0)
									{
										return devIdentifier;
									}
								}
							}
						}
						// Fallback: try to find the plugin by name only (for older indexed versions)
                        sqlQuery = "SELECT device_id FROM files WHERE name = @name";
                        using (var command2 = new SqliteCommand(sqlQuery, connection))
                        {
                            command2.Parameters.AddWithValue("@name", name ?? string.Empty);
                            using (var reader2 = command2.ExecuteReader())
                            {
                                List<string> deviceIds = new List<string>();
                                while (reader2.Read())
                                {
                                    deviceIds.Add(reader2.GetString(0));
                                }
                                // One match is returned as is even if it is not a VST3 entry; with
                                // several, the first containing "device:vst3" wins, and none
                                // matching gives "". Zero rows fall through to the final empty
                                // return.
                                if (deviceIds.Count == 1)
                                {
                                    return deviceIds[0];
                                }
                                else if (deviceIds.Count > 1)
                                {
                                    foreach (string deviceId in deviceIds)
                                    {
                                        if (deviceId.Contains("device:vst3"))
                                        {
                                            return deviceId;
                                        }
                                    }
                                    return "";
                                }
                            }
                        }
                    }
                }
				else if (format == NODE.Core.Enums.PluginFormat.AU)
               {
                    // the device_id is not the same as the 'unique_id'
                    // we need to find it first from ableton live database
                    string sqlQuery = "SELECT device_id FROM files WHERE name = @name";

                    using (var connection = new SqliteConnection(connectionString))
                    {
                        connection.Open();

                        using (var command = new SqliteCommand(sqlQuery, connection))
                        {
                            command.Parameters.AddWithValue("@name", name ?? string.Empty);
                            using (var reader = command.ExecuteReader())
                            {
                                // unfortunately the device_id is not unique enough, make sure there is at least
                                // one line with 'au' in the string
                                List<string> deviceIds = new List<string>();
                                while (reader.Read())
                                {
                                    deviceIds.Add(reader.GetString(0));
                                }
                                // Same selection rule as the VST3 fallback, but looking for
                                // "device:au"; zero rows fall through to the empty return at the
                                // end.
                                if (deviceIds.Count == 1)
                                {
                                    return deviceIds[0];
                                }
                                else if (deviceIds.Count > 1)
                                {
                                    foreach (string deviceId in deviceIds)
                                    {
                                        if (deviceId.Contains("device:au"))
                                        {
                                            return deviceId;
                                        }
                                    }
                                    // if no 'au' found, return empty string
                                    return "";
                                }
                            }
                        }
                    }
                }
			}
			catch (Exception e)
			{
				// handle exceptions
				throw new Exception("Error while trying to get device id from Ableton plugin database: " + e.Message);
			}

			return "";
		}

		/// <summary>
		/// With VST3, vendor "V" and name "N" this gives "&lt;user library&gt;/Defaults/Plug-In
		/// Configurations/VST3s/V/N/default.appc". It only builds the path and creates no folders;
		/// it throws when no library path resolves or the format is neither VST3 nor AU.
		/// </summary>
		public string GetAPPCFilePath(string name, string vendor, PluginFormat format)
		{
			string? userLibraryPath = GetAbletonUserLibraryPathOrSetDefault();
			if(userLibraryPath == null)
			{
				throw new Exception("Ableton user library path is not set, cannot create APPC file");
			}

            string defaultsFolder = Path.Join(userLibraryPath, "Defaults", "Plug-In Configurations");

            // check the formats - use different folders for AU/VST3
            // VST3 plugins should be in the 'VST3s' subfolder and AU plugins in 'Audio Units'
            string pluginTypeSubfolder = "";
            switch (format)
            {
                case NODE.Core.Enums.PluginFormat.VST3:
                    pluginTypeSubfolder = "VST3";
                    break;
                case NODE.Core.Enums.PluginFormat.AU:
                    pluginTypeSubfolder = "Audio Unit";
                    break;
                default:
                    throw new Exception("Invalid plugin format " + format.ToString() + " - cannot create APPC-file");
            }

			// Turns the singular folder names into "VST3s" and "Audio Units".
			pluginTypeSubfolder = pluginTypeSubfolder + "s";

            string appcFilePath = Path.Join(defaultsFolder, pluginTypeSubfolder, vendor, name);
            return Path.Join(appcFilePath, "default.appc");
		}

		/// <summary>
		/// Writes a single "Default" group and returns its JSON as well. The folder in appcFilePath
		/// must already exist, as File.WriteAllText does not create it, and an existing file is
		/// overwritten.
		/// </summary>
		public ConfigurationFileResult CreateAPPCFile(string name, string vendor, string version, PluginFormat format, PluginType type, List<Parameter> parameters, string identifier, string appVersion, string appcFilePath)
		{
			// Only used for log messages here; any format other than AU is labelled VST3.
			string pluginTypeSubfolder = format == PluginFormat.AU ? "Audio Unit" : "VST3";
			AbletonPluginConfiguration configFile = new AbletonPluginConfiguration()
			{
				DeviceId = GenerateDeviceId(format, type, identifier),
				MpeSettings = new AbletonPluginConfigurationMpeSettings(),
				Groups = new List<AbletonPluginConfigurationGroup>(),
				NodeVersion = appVersion,
				PluginVersion = version
			};
			configFile.Groups.Add(new AbletonPluginConfigurationGroup()
			{
				Name = "Default",
				Parameters = new List<AbletonPluginConfigurationParameter>()
			});

			int x = 0;
			int y = 0;
			int paramIndex = 0;

			// Ableton has a limit of 128 parameters per plugin
			if (parameters.Count > 128) {
				_loggerService.LogError($"Too many parameters ({parameters.Count}) for {pluginTypeSubfolder} {name} by {vendor}. Maximum is 128.", _loggerPrefix);
				parameters = parameters.Take(128).ToList();
			}

			// Slots fill five per column: y runs 0 to 4, then x advances. The first five
			// parameters land at (0,0) to (0,4), the sixth at (1,0) and the seventh at (1,1); a
			// skipped parameter takes no slot.
			foreach (Parameter param in parameters)
			{
				int id = 0;
				try
				{
					id = int.Parse(param.UniqueId);
				}
               catch (FormatException)
               {
                    _loggerService.LogError("Parameter " + param.Name + " has an invalid UniqueId: " + param.UniqueId, _loggerPrefix);
                    continue;
                }

                configFile.Groups[0].Parameters.Add(new AbletonPluginConfigurationParameter()
                {
                    Name = param.Name,
                    Id = id,
                    XSlot = x,
                    YSlot = y
                });
                y = y + 1;
                if (y > 4)
                {
                    y = 0;
                    x = x + 1;
                }
            }

			// Serialized with default JsonSerializer options, so the JSON property names follow
			// the model's property names and attributes.
			string jsonString = JsonSerializer.Serialize(configFile);

			File.WriteAllText(appcFilePath, jsonString);
			_loggerService.Log($"Ableton {pluginTypeSubfolder} device configuration file created for {name} by {vendor}", _loggerPrefix);

			// Success is always true when this point is reached; failures surface as exceptions
			// instead.
			return new ConfigurationFileResult()
			{
				Success = true,
				Version = appVersion,
				Content = jsonString
			};
		}

		private string GenerateDeviceId(PluginFormat format, PluginType type, string identifier)
		{
			// With AU, Effect and identifier "abc" this gives "device:au:audiofx:abc";
			// every non-Effect type becomes "instr".
			string deviceId = "device:";
			deviceId += (format == PluginFormat.AU) ? "au:" : "vst3:";
			deviceId += (type == PluginType.Effect) ? "audiofx:" : "instr:";
			deviceId += identifier;

			return deviceId;
		}

		/// <summary>
		/// Returns the ids of the first group in file order; other groups are ignored. Throws when
		/// the file is missing, deserializes to null or has no groups.
		/// </summary>
		public List<int> GetParameterUniqueIdsFromAPPCFile(string appcFilePath)
		{
			if (!File.Exists(appcFilePath))
			{
				throw new FileNotFoundException("APPC file not found at " + appcFilePath);
			}
			string fileContent = File.ReadAllText(appcFilePath);
			AbletonPluginConfiguration? configFile = JsonSerializer.Deserialize<AbletonPluginConfiguration>(fileContent);
			if (configFile == null || configFile.Groups.Count == 0)
			{
				throw new Exception("Invalid APPC file format");
			}

			List<int> uniqueIds = new List<int>();
			foreach (AbletonPluginConfigurationParameter param in configFile.Groups[0].Parameters)
			{
				uniqueIds.Add(param.Id);
			}

			return uniqueIds;
		}

		/// <summary>
		/// Maps each parameter id in the first group to its position in that group; if an id
		/// appears twice the later position wins.
		/// </summary>
		public (Dictionary<int,int>, bool) GetParameterUniqueIdAndIndexDictFromAPPCFile(string appcFilePath, string pluginVersion)
		{
			bool fileShouldBeUpdated = false;

			if (!File.Exists(appcFilePath))
			{
				throw new FileNotFoundException("APPC file not found at " + appcFilePath);
			}

			string fileContent = File.ReadAllText(appcFilePath);
			AbletonPluginConfiguration? configFile = JsonSerializer.Deserialize<AbletonPluginConfiguration>(fileContent);
			if (configFile == null || configFile.Groups.Count == 0)
			{
				throw new Exception("Invalid APPC file format");
			}

			// Any string difference sets the flag, not only a newer version: "1.0" against "1.0.0"
			// also counts as changed.
			if (configFile.PluginVersion != pluginVersion)
			{
				// checking if the plugin version is newer than the last time the file was saved - e.g. missing parameters
				fileShouldBeUpdated = true;
			}

			Dictionary<int, int> uniqueIdDictToIndex = new Dictionary<int, int>();
			for (int i = 0; i < configFile.Groups[0].Parameters.Count; i++)
			{
				AbletonPluginConfigurationParameter param = configFile.Groups[0].Parameters[i];
				uniqueIdDictToIndex[param.Id] = i;
			}

			return (uniqueIdDictToIndex, fileShouldBeUpdated);
		}

		/// <summary>
		/// True only when the counts match and every parameter's id appears in the list. Duplicates
		/// can hide differences: ids [1,2] against parameters with ids 1 and 1 still return true,
		/// while [1,1] against 1 and 2 returns false.
		/// </summary>
		public bool CompareUniqueIds(List<int> uniqueIds, List<Parameter> parameters)
		{
			try
			{
				if (uniqueIds.Count != parameters.Count)
				{
					_loggerService.Log($"Parameter count mismatch: {uniqueIds.Count} unique IDs but {parameters.Count} parameters provided - updating APPC file", _loggerPrefix);
					return false; // Return false if counts don't match
				}

				foreach (Parameter param in parameters)
				{
					// A non-numeric id throws FormatException, which stops the whole comparison
					// and returns false from the catch below.
					int uniqueId = int.Parse(param.UniqueId);
					if (!uniqueIds.Contains(uniqueId))
					{
						_loggerService.Log($"Parameter {param.Name} with UniqueId {param.UniqueId} not found in APPC file - updating file", _loggerPrefix);
						return false;
					}
				}
			}
			catch (FormatException)
			{
				_loggerService.LogError("One or more parameters have an invalid UniqueId", _loggerPrefix);
				return false; // Return false if any UniqueId is invalid
			}

			return true;
		}

	}
}
