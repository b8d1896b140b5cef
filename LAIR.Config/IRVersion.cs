/*
 * Describes one IR package listed in ConfigFile.IrVersions: device type, version saved as text,
 * file name, MD5 checksum, and the IR names it contains.
 */
using LAIR.Core.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LAIR.Config;

public class IRVersion
{
    public LairDeviceType Type { get; set; }

    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; } = new Version();
    
    public string FileName { get; set; } = string.Empty;
    
    public string MD5_Checksum { get; set; } = string.Empty;
    
    public List<string> IRNames { get; set; } = new List<string>();
}
