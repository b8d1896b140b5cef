/*
 * Loads the JSON configuration at startup, brings older versions up to date, and applies the
 * configured language. LoadConfigFromFile returns null for a missing, empty, unversioned or
 * unreadable file, and Initialise then creates and saves a default ConfigFile in its place. When
 * the stored Version text differs from 0.1.0, MigrateConfig builds a new ConfigFile from the old
 * JSON and writes it to the same path, and the loader rereads that file before deserialising.
 * SaveAndOverwriteConfig writes the current config and raises ConfigChanged.
 */
using LAIR.Helpers;
using LAIR.Localisation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Serilog;

namespace LAIR.Config;


public static class ConfigManager
{
    private static ConfigFile? _currentConfig = null;
    /// <summary>
    /// If this is read before Initialise, a default ConfigFile is created here but is not written
    /// to disk until SaveAndOverwriteConfig runs.
    /// </summary>
    public static ConfigFile CurrentConfig => _currentConfig ?? (_currentConfig = new ConfigFile());
    /// <summary>
    /// Raised after each save that reaches the file write, passing the config that was saved.
    /// </summary>
    public static event Action<ConfigFile>? ConfigChanged;
    
    public static void Initialise()
    {
        _currentConfig = LoadConfigFromFile();
        if (_currentConfig == null)
        {
            // Set up default config if no config file exists and Save locally immediately.
            _currentConfig = new ConfigFile();
            SaveAndOverwriteConfig();
        }
        // A newly created ConfigFile has an empty Language, so on a first run the file is written
        // twice: once with defaults and again with the default language.
        if (string.IsNullOrEmpty(CurrentConfig.Language))
        {
            // Set to default language on first time run, if Empty.
            CurrentConfig.Language = Localiser.Instance.DEFAULT_LANG;
            SaveAndOverwriteConfig();
        }
        // This applies the language even when neither branch above saved.
        Localiser.Instance.ChangeLanguage(CurrentConfig.Language);
    }
    
    /// <summary>
    /// Only IOException and JsonException are caught. Invalid JSON makes JObject.Parse throw a
    /// JsonException, which is logged and returned as null. Any other exception propagates to
    /// Initialise.
    /// </summary>
    private static ConfigFile? LoadConfigFromFile()
    {
        try
        {
            if (!File.Exists(Constants.FILE_LOCATION_CONFIG))
            {
                // No configuration file found, return null
                return null;
            }
            string configData = FileManager.LoadStringFile(Constants.FILE_LOCATION_CONFIG);
            if (string.IsNullOrEmpty(configData))
            {
                // Configuration file is empty, return null
                return null;
            }
            JObject json = JObject.Parse(configData);
            if (json == null)
            {
                // Configuration file is not in a valid JSON format, return null
                return null;
            }
            if (!json.ContainsKey("Version"))
            {
                // Configuration file does not contain a version property
                Log.Warning("[CM] Configuration file is missing 'Version' property. Creating new config.");
                return null;
            }
            // The check compares version text exactly, so any value other than "0.1.0" is
            // migrated. For example, "0.0.3" is migrated, and so is a higher version.
            if (!json["Version"]!.ToString().Equals(ConfigVersionHistory.V0_1_0.Version.ToString()))
            {
                // Current Config File is out of date and needs to be migrated
                Log.Warning("[CM] Configuration file version mismatch. Expected: {Expected}, Found: {Found}", ConfigVersionHistory.V0_1_0.Version, json["Version"]!.ToString());
                ConfigVersionHistory.MigrateConfig(json);
                // MigrateConfig saves its result to the config path, so the file is read again
                // here; deserialising the earlier configData would load the unmigrated values.
                configData = FileManager.LoadStringFile(Constants.FILE_LOCATION_CONFIG);
            }

            // It is up-to-date, and can be loaded as normal
            ConfigFile? configFile = JsonConvert.DeserializeObject<ConfigFile>(configData);
            return configFile;
        } catch (IOException e)
        {
            Log.Warning(e.Message);
        } catch (JsonException e)
        {
            Log.Warning(e.Message);
        }
        return null;
    }
    
    /// <summary>
    /// Does nothing until a config exists. The language is applied before writing so that the
    /// running language matches what is saved.
    /// </summary>
    public static void SaveAndOverwriteConfig()
    {
        if (_currentConfig == null)
        {
            return;
        }
        Localiser.Instance.ChangeLanguage(CurrentConfig.Language); // Set the language to the current config language
        string? json = _currentConfig.ToJson();
        if (string.IsNullOrEmpty(json))
        {
            // If the JSON is invalid, return cancelling operation
            return;
        }
        FileManager.SaveStringFile(json, Constants.FILE_LOCATION_CONFIG);
        ConfigChanged?.Invoke(CurrentConfig); // Notify that the config has changed, and will need to be reloaded.
    }
}

public static class ConfigVersionHistory
{
    /// <summary>
    /// The stored Version text must parse as a System.Version; otherwise the constructor throws,
    /// and that exception is not one of those the loader catches.
    /// </summary>
    public static void MigrateConfig(JObject config)
    {
        Version? originalVersion =  new Version(config["Version"]!.ToString());
        ConfigFile newConfig = new ConfigFile();
        
        // Steps run in order on the same newConfig. For example, 0.0.2 runs V0_0_3 and then
        // V0_1_0, while 0.0.3 runs only V0_1_0. Each step copies from the same original JSON, so a
        // later step overwrites values set by an earlier one.
        if (originalVersion < V0_0_3.Version) V0_0_3.Migrate(newConfig, config);
        if (originalVersion != V0_1_0.Version) V0_1_0.Migrate(newConfig, config); // This is the latest stable config
        
        string? json = newConfig.ToJson();
        if (json != null) FileManager.SaveStringFile(json, Constants.FILE_LOCATION_CONFIG);
        
        Log.Information("[CM] Configuration migrated from {OriginalVersion} to {NewVersion}", originalVersion, newConfig.Version);
    }
    
    public static class V0_0_3
    {
        public static readonly Version Version = new Version("0.0.3");
        
        public static readonly string[] AddProperties = new string[] { "DeviceVersions" };
        public static readonly string[] RemovedProperties = new string[] { "LocalFirmwareLTQVersion", "LocalFirmwareIMMVersion", "LocalFirmwareLFRVersion", "LocalFirmwareLTQFilename", "LocalFirmwareIMMFilename", "LocalFirmwareLFRFilename" };
        
        /// <summary>
        /// Each top-level JSON key that matches a ConfigFile property name is converted to that
        /// property's type and assigned. Keys with no matching property are dropped.
        /// </summary>
        public static void Migrate(ConfigFile config, JObject original)
        {
            Log.Debug("[CM] Migrating config from {OriginalVersion} to {NewVersion}", config.Version, Version);
            foreach (var property in original)
            {
                if (config.GetType().GetProperty(property.Key) != null && property.Value != null)
                {
                    config.GetType().GetProperty(property.Key)?
                        .SetValue(config, property.Value.ToObject(config.GetType().GetProperty(property.Key)!.PropertyType));
                }
            }
            // The copy loop also assigns Version from the old JSON's "Version" key, so it is
            // stamped afterwards.
            config.Version = Version;
        }
    }
    
    public static class V0_1_0
    {
        public static readonly Version Version = new Version("0.1.0");
        
        public static readonly string[] AddProperties = new string[] { "FirmwareVersions" };
        public static readonly string[] RemovedProperties = new string[] { "DeviceVersions" };
        
        /// <summary>
        /// Performs the same copy as V0_0_3.Migrate but stamps 0.1.0, which is the version the
        /// loader accepts without migrating.
        /// </summary>
        public static void Migrate(ConfigFile config, JObject original)
        {
            Log.Debug("[CM] Migrating config from {OriginalVersion} to {NewVersion}", config.Version, Version);
            foreach (var property in original)
            {
                if (config.GetType().GetProperty(property.Key) != null && property.Value != null)
                {
                    config.GetType().GetProperty(property.Key)?
                        .SetValue(config, property.Value.ToObject(config.GetType().GetProperty(property.Key)!.PropertyType));
                }
            }
            config.Version = Version;
        }
    }
    
}
