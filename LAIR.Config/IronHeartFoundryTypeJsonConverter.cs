/*
 * Converts IronHeartFoundryType values to and from text labels, so that
 * FirmwareVersion.IRF_Version appears in JSON as, for example, "60-112" rather than an enum
 * number.
 */
using LAIR.Core.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class IronHeartFoundryTypeJsonConvertor : JsonConverter
{
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Any token that is not a string, including a number or null, reads as UNKNOWN. Matching
        // ignores case, so "120h" gives IRF120H, and any other unmatched label gives UNKNOWN.
        if (reader.Value is not string foundryValue)
        {
            return IronHeartFoundryType.UNKNOWN;
        }

        return foundryValue.ToUpper() switch
        {
            "60-112" => IronHeartFoundryType.IRF60,
            "120-212" => IronHeartFoundryType.IRF120,
            "120H" => IronHeartFoundryType.IRF120H,
            _ => IronHeartFoundryType.UNKNOWN,
        };
    }

    /// <summary>
    /// A null value, a value of another type, or an enum member without a label is written as
    /// "UNKNOWN", which reads back as UNKNOWN.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteValue("UNKNOWN");
            return;
        }
        if (value is not IronHeartFoundryType foundryType)
        {
            writer.WriteValue("UNKNOWN");
            return;
        }
        string? jsonValue = foundryType switch
        {
            IronHeartFoundryType.IRF60 => "60-112",
            IronHeartFoundryType.IRF120 => "120-212",
            IronHeartFoundryType.IRF120H => "120H",
            _ => "UNKNOWN"
        };
        writer.WriteValue(jsonValue);
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(IronHeartFoundryType);
    }
}
