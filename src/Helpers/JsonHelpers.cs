/*
 * Two JSON checks on strings. The first deserializes with System.Text.Json and reports success.
 * The second only checks that the text parses, allowing trailing commas and comments.
 */
using System.Text.Json;

namespace dalrimex.Core.Helpers;

public static class JsonHelpers
{
    public static bool TryParseJson<T>(this string json, out T? jObject)
    {
        try
        {
            jObject = JsonSerializer.Deserialize<T>(json);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentNullException or JsonException or NotSupportedException)
        {
            // Other exception types still propagate; the JSON literal null returns true with a
            // default result.
            jObject = default;
            return false;
        }
    }

    public static bool IsValidJsonString(this string jsonString)
    {
        try
        {
            JsonDocument.Parse(jsonString, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
