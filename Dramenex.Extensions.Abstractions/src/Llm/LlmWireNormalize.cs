using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// Transcodes extension-authored JS-style JSON (camelCase property names, bare-string enum
/// variants) into the kebab-case wire form <c>LlmEventCodec.Read</c> expects.
/// </summary>
/// <remarks>
/// A bare-string or known-lowercase-flag finish payload is rewritten to its kebab-case name.
/// Two shapes are deliberately left alone because rewriting them would destroy data:
///   - finish: { "unknown": { ...payload } } — that object is the typed variant itself.
///   - finish: { "someNewFlag": true } — an unknown flag is passed through as-is.
/// Anything else that does not match the known flag shape passes through untouched.
/// </remarks>
public static class LlmWireNormalize
{
    /// <summary>The per-item UTF-8 byte cap.</summary>
    public const int MaxItemUtf8Bytes = 256 * 1024;

    // Unprefixed lowercase finish flags accepted from guests.
    private static readonly HashSet<string> GuestFinishFlags = new(StringComparer.Ordinal)
    {
        "stop", "length", "tool", "cancelled", "content-filter", "contentFilter", "error"
    };

    /// <summary>
    /// Blank input yields "{}". Invalid JSON throws from JsonDocument.Parse.
    /// </summary>
    public static string ToKebabJson(string json)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        return Rewrite(document.RootElement)!.ToJsonString();
    }

    private static JsonNode? Rewrite(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            {
                JsonObject node = new();
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // If two names map to the same key (e.g. "fooBar" and "foo-bar"), the later
                    // one overwrites the earlier. A "finish" key at any depth gets finish
                    // handling.
                    var key = ToKebab(property.Name);
                    node[key] = key == "finish" ? RewriteFinish(property.Value) : Rewrite(property.Value);
                }
                return node;
            }
            case JsonValueKind.Array:
                return new JsonArray(element.EnumerateArray().Select(Rewrite).ToArray());
            case JsonValueKind.String:
                return JsonValue.Create(element.GetString());
            case JsonValueKind.Number:
                // Reparsing the raw text keeps the number exactly as written, e.g. 1.10 is not
                // shortened to 1.1.
                return JsonNode.Parse(element.GetRawText())!;
            case JsonValueKind.True or JsonValueKind.False:
                return JsonValue.Create(element.GetBoolean());
            default:
                // JSON null stays null, so the property or array slot is kept with a null value.
                return null;
        }
    }

    private static JsonNode? RewriteFinish(JsonElement element)
    {
        // "contentFilter" becomes "content-filter". A null string becomes "unknown".
        if (element.ValueKind == JsonValueKind.String)
            return JsonValue.Create(ToKebab(element.GetString() ?? "unknown"));
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty("unknown", out _))
                return Rewrite(element);
            // The first known flag whose value is a bool, object or null collapses the whole
            // object to that bare name, e.g. { "contentFilter": true } becomes "content-filter".
            foreach (JsonProperty property in element.EnumerateObject())
            {
                // Only a known-but-unprefixed flag is rewritten; anything stranger
                // (e.g. { "someNewFlag": true }) is left for LlmEventCodec to read as-is.
                if (GuestFinishFlags.Contains(property.Name) &&
                    property.Value.ValueKind is JsonValueKind.True
                        or JsonValueKind.False or JsonValueKind.Object or JsonValueKind.Null)
                {
                    return JsonValue.Create(ToKebab(property.Name));
                }
            }
        }

        // Other objects take the generic path, which still kebab-cases their keys: {
        // "someNewFlag": true } becomes { "some-new-flag": true }.
        return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : Rewrite(element);
    }

    /// <summary>
    /// Names containing a hyphen come back unchanged. Otherwise each uppercase letter after the
    /// first gets a hyphen, e.g. "toolCallId" becomes "tool-call-id", "URL" becomes "u-r-l", and
    /// "Stop" becomes "stop".
    /// </summary>
    public static string ToKebab(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('-', StringComparison.Ordinal))
            return name;
        StringBuilder builder = new(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                if (i > 0)
                    builder.Append('-');
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }
}
