using LAIR.Core.Device;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class IronHeartFoundryTypeJsonConvertor : JsonConverter
{
    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.Value is not string foundryValue)
        {
            return IronHeartFoundryType.Unknown;
        }

        return foundryValue.ToUpper() switch
        {
            "60-112" => IronHeartFoundryType.V112,
            "120-212" => IronHeartFoundryType.V212,
            "120H" => IronHeartFoundryType.H210,
            _ => IronHeartFoundryType.Unknown,
        };
    }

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
            IronHeartFoundryType.V112 => "60-112",
            IronHeartFoundryType.V212 => "120-212",
            IronHeartFoundryType.H210 => "120H",
            _ => "UNKNOWN"
        };
        writer.WriteValue(jsonValue);
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(IronHeartFoundryType);
    }
}
