/*
 * Checks ConfigManager against the config file on disk. ConfigManager's state is static, so each
 * test first writes or deletes that file and then calls Initialise. The cases are a first run, a
 * current file that loads and saves, and older versions that migrate to 0.1.0.
 */
using LAIR.Config;
using LAIR.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LAIR.Tests.Config;

public class ConfigTests
{
    private static JObject SavedConfig() => JObject.Parse(File.ReadAllText(Constants.FILE_LOCATION_CONFIG));

    [Fact]
    public void FirstRunWritesTheDefaultConfig()
    {
        File.Delete(Constants.FILE_LOCATION_CONFIG);

        ConfigManager.Initialise();

        // The defaults are written to disk at once, not only held in memory.
        Assert.Equal(("English", "0.1.0"), ((string)SavedConfig()["Language"]!, (string)SavedConfig()["Version"]!));
        Assert.Equal("English", ConfigManager.CurrentConfig.Language);
    }

    [Fact]
    public void ExistingConfigLoadsAndSaves()
    {
        File.WriteAllText(Constants.FILE_LOCATION_CONFIG, """{ "Version": "0.1.0", "Language": "German", "DeviceIDs": [20833] }""");
        ConfigFile? changed = null;
        // This handler stays attached to the static event after the test ends.
        ConfigManager.ConfigChanged += c => changed = c;

        ConfigManager.Initialise();
        Assert.Equal(("German", 20833), (ConfigManager.CurrentConfig.Language, ConfigManager.CurrentConfig.DeviceIDs.Single()));

        ConfigManager.CurrentConfig.DeviceIDs.Add(20840);
        ConfigManager.SaveAndOverwriteConfig();

        // Saving raises ConfigChanged with the very object held in CurrentConfig.
        Assert.Same(ConfigManager.CurrentConfig, changed);
        // Both the loaded ID and the one added afterwards reach the file, in order.
        Assert.Equal([20833, 20840], SavedConfig()["DeviceIDs"]!.Values<int>());
    }

    [Fact]
    public void OldConfigMigratesOnce()
    {
        File.WriteAllText(Constants.FILE_LOCATION_CONFIG, """
            { "Version": "0.0.2", "Language": "French", "DeviceIDs": [20832],
              "LocalFirmwareLTQVersion": "1.2", "LocalFirmwareLTQFilename": "LTQ-1.2.bin" }
            """);

        ConfigManager.Initialise();

        Assert.Equal((new Version(0, 1, 0), "French", 20832), (ConfigManager.CurrentConfig.Version, ConfigManager.CurrentConfig.Language, ConfigManager.CurrentConfig.DeviceIDs.Single()));
        // The file is read before any explicit save, so Initialise itself rewrote the migrated
        // file without the old firmware fields.
        Assert.False(SavedConfig().ContainsKey("LocalFirmwareLTQVersion"));
        ConfigManager.SaveAndOverwriteConfig();
        // A later save keeps the migrated version.
        Assert.Equal("0.1.0", (string)SavedConfig()["Version"]!);

        // A version between the steps keeps its settings too
        File.WriteAllText(Constants.FILE_LOCATION_CONFIG, """{ "Version": "0.0.5", "Language": "French", "DeviceIDs": [20834] }""");
        ConfigManager.Initialise();
        // Version 0.0.5 is also raised to 0.1.0, with its language and device IDs kept.
        Assert.Equal((new Version(0, 1, 0), "French", 20834), (ConfigManager.CurrentConfig.Version, ConfigManager.CurrentConfig.Language, ConfigManager.CurrentConfig.DeviceIDs.Single()));
    }
}
