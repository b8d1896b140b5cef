using LAIR.Core.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LAIR.Config;

/// <summary>
/// Configuration File Object that stores configuration data.
/// The configuration is loaded into this file on startup of LAIR.
/// Edits to this file, directly changes the configuration of the application, 
/// so please do not edit unless you know what you're doing.
/// </summary>
public class ConfigFile
{
    /// <summary>
    /// Updates this Configuration File to be saved to JSON representation / object.
    /// </summary>
    /// <returns>Returns a valid JSON representation of this configuration file.</returns>
    public string ToJson()
    {
        return JsonConvert.SerializeObject(this, Formatting.Indented);
    }

    /// <summary>
    /// Version of this configuration file, used to determine if the configuration file is up-to-date.
    /// </summary>
    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; } = ConfigVersionHistory.V0_1_0.Version;
    
    /// <summary>
    /// The language that LAIR is currently in, set to the default language on first run.
    /// </summary>
    public string Language { get; set; } = "";
    
    /// <summary>
    /// The version of the Software running on an IronHeart Foundry device.
    /// </summary>
    [JsonConverter(typeof(VersionConverter))]
    public Version IrVersion { get; set; } = new Version();
    
    /// <summary>
    /// The Minimum Firmware Version that an IronHeart Foundry should be running to support this Updater.
    /// </summary>
    [JsonConverter(typeof(VersionConverter))]
    public Version IrMinFwVersion { get; set; } = new Version();
    
    /// <summary>
    /// List of Firmware Versions for All Lair Devices.
    /// </summary>
    public List<FirmwareVersion> FirmwareVersions { get; set; } = new List<FirmwareVersion>();
    
    /// <summary>
    /// List of IR Versions for All Lair Devices.
    /// </summary>
    public List<IRVersion> IrVersions { get; set; } = new List<IRVersion>();

    /// <summary>
    /// Device IDs
    /// </summary>
    public List<int> DeviceIDs { get; set; } = new List<int>();
}
