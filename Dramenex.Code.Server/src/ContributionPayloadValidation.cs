/*
 * Checks a JSON value against a small subset of JSON Schema and throws InvalidOperationException
 * at the first mismatch. Validate starts a recursive Visit over schema and value together. Visit
 * applies the keyword, type, const and enum checks, then rules for the value's kind, using Matches
 * for type names and Bounds for numeric limits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server;

internal static class ContributionPayloadValidation
{
    /// <summary>
    /// Any schema keyword outside this set makes Visit throw "contribution-schema-unsupported"
    /// instead of the payload error.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "$schema","$id","title","description","default","examples","type","properties","required","additionalProperties",
        "items","enum","const","minimum","maximum","minLength","maxLength","minItems","maxItems","pattern","x-secret","x-ui",
    };

    public static void Validate(JsonElement schema, JsonElement value) => Visit(schema, value, 0);

    private static void Visit(JsonElement schema, JsonElement value, int depth)
    {
        // Nesting deeper than 16 levels is rejected, whatever the schema allows.
        if (depth > 16) Fail();
        if (schema.ValueKind == JsonValueKind.True) return;
        // A schema of false, or of any kind other than true or an object, rejects every value.
        if (schema.ValueKind != JsonValueKind.Object) Fail();
        foreach (var p in schema.EnumerateObject()) if (!Keywords.Contains(p.Name)) throw new InvalidOperationException("contribution-schema-unsupported");
        if (schema.TryGetProperty("x-secret", out var secret))
        {
            // A secret field needs x-secret exactly true, a declared type of "string", and a
            // string value prefixed "secret-ref:".
            if (secret.ValueKind != JsonValueKind.True || !schema.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "string" || value.ValueKind != JsonValueKind.String || !value.GetString()!.StartsWith("secret-ref:", StringComparison.Ordinal)) Fail();
        }
        if (schema.TryGetProperty("type", out var declaredType))
        {
            // A type array passes when any listed name matches.
            bool ok = declaredType.ValueKind == JsonValueKind.String ? Matches(declaredType.GetString()!, value) : declaredType.ValueKind == JsonValueKind.Array && declaredType.EnumerateArray().Any(item => Matches(item.GetString()!, value));
            if (!ok) Fail();
        }
        if (schema.TryGetProperty("const", out var constant) && !JsonElement.DeepEquals(constant, value)) Fail();
        if (schema.TryGetProperty("enum", out var options) && !options.EnumerateArray().Any(item => JsonElement.DeepEquals(item, value))) Fail();
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Every name in required must be present on the object, even if its value is null.
                if (schema.TryGetProperty("required", out var required)) foreach (var name in required.EnumerateArray()) if (!value.TryGetProperty(name.GetString()!, out _)) Fail();
                schema.TryGetProperty("properties", out var properties); schema.TryGetProperty("additionalProperties", out var additional);
                foreach (var property in value.EnumerateObject())
                {
                    // A property without its own schema is checked against an object
                    // additionalProperties, rejected if that is false, and otherwise accepted
                    // unchecked.
                    if (properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(property.Name, out var child)) Visit(child, property.Value, depth + 1);
                    else if (additional.ValueKind == JsonValueKind.False) Fail();
                    else if (additional.ValueKind == JsonValueKind.Object) Visit(additional, property.Value, depth + 1);
                }
                break;
            case JsonValueKind.Array:
            {
                var length = value.GetArrayLength();
                Bounds(schema, "minItems", "maxItems", length);
                // minItems and maxItems are checked first, then the fixed cap of 1000 elements.
                if (length > 1000) Fail();
                if (schema.TryGetProperty("items", out var items)) foreach (var item in value.EnumerateArray()) Visit(items, item, depth + 1);
                break;
            }
            case JsonValueKind.String:
            {
                var text = value.GetString()!;
                // Length counts Unicode scalar values, so a single emoji stored as a surrogate
                // pair counts as 1, not 2.
                Bounds(schema, "minLength", "maxLength", text.EnumerateRunes().Count());
                // A match that runs past 25 ms raises RegexMatchTimeoutException rather than the
                // payload error.
                if (schema.TryGetProperty("pattern", out var pattern) && !Regex.IsMatch(text, pattern.GetString()!, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25))) Fail();
                break;
            }
            case JsonValueKind.Number:
                Bounds(schema, "minimum", "maximum", value.GetDouble());
                break;
        }
    }
    private static bool Matches(string type, JsonElement value) => type switch
    {
        "object" => value.ValueKind == JsonValueKind.Object,
        "array" => value.ValueKind == JsonValueKind.Array,
        "string" => value.ValueKind == JsonValueKind.String,
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "number" => value.ValueKind == JsonValueKind.Number,
        "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
        "null" => value.ValueKind == JsonValueKind.Null,
        _ => false,
    };
    private static void Bounds(JsonElement schema, string minimum, string maximum, double value)
    {
        // The && pairs bind before ||, so each bound is tested only when present; for example,
        // minLength 3 with text "ab" gives 2 < 3 and fails.
        if (schema.TryGetProperty(minimum, out var min) && value < min.GetDouble() || schema.TryGetProperty(maximum, out var max) && value > max.GetDouble()) Fail();
    }
    private static void Fail() => throw new InvalidOperationException("contribution-payload-invalid");
}
