/*
 * Describes one firmware image listed in ConfigFile.FirmwareVersions: device type, version, file
 * name, MD5 checksum, foundry model and codec flag. Version is saved as text such as "1.2.0", and
 * IRF_Version as a label such as "60-112".
 */
using LAIR.Core.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LAIR.Config;

public class FirmwareVersion
{
    public LairDeviceType Type { get; set; }
    
    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; } = new Version();
    
    public string FileName { get; set; } = string.Empty;
    
    public string MD5_Checksum { get; set; } = string.Empty;
    
    [JsonConverter(typeof(IronHeartFoundryTypeJsonConvertor))]
    public IronHeartFoundryType IRF_Version { get; set; } = IronHeartFoundryType.UNKNOWN;
    public bool IsCodecAKM { get; set; }
}
