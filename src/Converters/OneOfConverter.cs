/*
 * Lets one JSON field carry either a single string or a list of GUIDs. Read buffers the value as a
 * document so its kind can be checked: an array becomes the GUID list, JSON null becomes a null
 * string, and anything else becomes its text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OneOf;

namespace dalrimex.Core.Converters;

public class OneOfConverter : JsonConverter<OneOf<string, List<Guid>>>
{
    public override OneOf<string, List<Guid>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);

        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            return JsonSerializer.Deserialize<List<Guid>>(doc, options)!;
        }

        if (doc.RootElement.ValueKind == JsonValueKind.Null)
        {
            return (string)null!;
        }

        // Numbers and booleans also land here as raw text, so 42 reads as "42".
        return doc.RootElement.ToString();
    }

    public override void Write(Utf8JsonWriter writer, OneOf<string, List<Guid>> value, JsonSerializerOptions options)
    {
        if (value.IsT0)
        {
            writer.WriteStringValue(value.AsT0);
            return;
        }

        // The list is written through the list converter that the options supply.
        if (value.IsT1 && options.GetConverter(typeof(List<Guid>)) is JsonConverter<List<Guid>> converter)
        {
            converter.Write(writer, value.AsT1, options);
        }
    }
}
