/*
 * Trims surrounding whitespace from each JSON string read through it, so " a " becomes "a". Null
 * stays null, and writing emits the string unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalrimex.Core.Converters;

public class TrimStringConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.GetString()?.Trim();
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
