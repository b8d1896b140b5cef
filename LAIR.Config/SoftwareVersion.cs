/*
 * Describes one software build for a platform, with a criticality flag, file name and MD5
 * checksum. ToString returns only the version text, for example "1.4.0".
 */
using LAIR.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LAIR.Config;

public class SoftwareVersion
{
    [JsonConverter(typeof(VersionConverter))]
    public Version Version { get; set; } = new Version();
    public OsType Platform { get; set; }
    public bool IsCritical { get; set; } = false;

    public string FileName { get; set; } = string.Empty;
    
    public string MD5_Checksum { get; set; } = string.Empty;

    public override string ToString() => Version.ToString();
}
