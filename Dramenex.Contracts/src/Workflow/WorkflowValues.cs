/*
 * Static helpers that canonicalize workflow value metadata and read JSON payloads. Type and
 * cardinality strings are folded onto a smaller canonical set. Reference text such as
 * "$.nodes.a.out" is parsed into a root and a dotted path, which ReadPath then walks through
 * nested JSON objects. The class holds no mutable state; its compiled regexes and sets are created
 * once and shared.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowValues
{
    public static readonly IReadOnlySet<string> ValueTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "null", "boolean", "number", "string", "object", "array", "schema", "json"
    };

    public static readonly IReadOnlySet<string> Cardinalities = new HashSet<string>(StringComparer.Ordinal)
    {
        "one", "optional", "many", "item", "list"
    };

    public static readonly IReadOnlySet<string> CardinalityOperators = new HashSet<string>(StringComparer.Ordinal)
    {
        "first", "foreach", "collect", "aggregate"
    };

    public static readonly Regex VariableName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// The dot after "$" is optional, so "$vars.x" and "$.vars.x" both match. Path segments may
    /// contain hyphens after their first character.
    /// </summary>
    public static readonly Regex Reference = new("^\\$\\.?(?<root>trigger|vars|nodes|instance|input)(?:\\.(?<path>[A-Za-z_][A-Za-z0-9_-]*(?:\\.[A-Za-z_][A-Za-z0-9_-]*)*))?$", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// "json" becomes "object". Unrecognized non-null strings pass through unchanged, and null
    /// defaults to "object".
    /// </summary>
    public static string NormalizeValueType(string? valueType) => valueType switch
    {
        "json" => "object",
        "null" or "boolean" or "number" or "string" or "object" or "array" or "schema" => valueType,
        _ => valueType ?? "object"
    };

    /// <summary>
    /// "item" folds into "one" and "list" into "many". Null or any unrecognized text falls back to
    /// "one".
    /// </summary>
    public static string NormalizeCardinality(string? cardinality) => cardinality switch
    {
        "one" or "item" => "one",
        "optional" => "optional",
        "many" or "list" => "many",
        _ => "one"
    };

    public static bool IsList(string? cardinality) => NormalizeCardinality(cardinality) == "many";

    /// <summary>
    /// Any value kind not listed, i.e. a JSON object, maps to "object".
    /// </summary>
    public static string InferValueType(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => "null",
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Number => "number",
        JsonValueKind.String => "string",
        JsonValueKind.Array => "array",
        _ => "object"
    };

    public static JsonElement? ReadPath(JsonElement payload, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return payload;
        }

        var current = payload;
        // Empty segments are dropped, so "a..b" reads the same as "a.b".
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only objects are descended into. An array or scalar partway along, or a missing
            // property, yields null instead of throwing.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        return current;
    }

    public static bool TryParseReference(string text, out string root, out string? path)
    {
        // The trimmed text must match in full. For example, " $.nodes.a.out " gives root "nodes"
        // and path "a.out".
        var match = Reference.Match(text.Trim());
        if (!match.Success)
        {
            root = "";
            path = null;
            return false;
        }

        root = match.Groups["root"].Value;
        // A bare root such as "$vars" yields a null path, which ReadPath treats as the whole
        // payload.
        path = match.Groups["path"].Success ? match.Groups["path"].Value : null;
        return true;
    }

    public static bool LooksLikeLegacyTemplate(string text) =>
        text.Contains("{{", StringComparison.Ordinal) || text.Contains("${", StringComparison.Ordinal);

    public static bool TryGetNumber(JsonElement value, out double number)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number))
        {
            return true;
        }

        // Numeric strings are parsed with the invariant culture, so "1.5" parses on every machine.
        if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
        {
            return true;
        }

        number = 0;
        return false;
    }
}
