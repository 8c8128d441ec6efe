/*
 * Derives an output JSON Schema for value-selection map nodes and checks a node's declared output
 * against it. TryMap accepts only an object with kind "map" whose nested "map" object carries a
 * value-selection kind. For anything else, OutputSchema returns null and ValidateDeclaration
 * returns no diagnostics. Count and sum get fixed integer and number schemas, and literal maps get
 * a schema inferred from their value. First gets none, since its type depends on the input.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextValueSelectionShapes
{
    /// <summary>
    /// Returns null for non-value-selection nodes, for first maps, and for literal maps that lack
    /// "value".
    /// </summary>
    public static JsonElement? OutputSchema(JsonElement node)
    {
        if (!TryMap(node, out var map, out var kind))
        {
            return null;
        }

        JsonObject? schema = kind switch
        {
            WorkflowVNextValueSelection.KindCount => new JsonObject { ["type"] = "integer" },
            WorkflowVNextValueSelection.KindSum => new JsonObject { ["type"] = "number" },
            WorkflowVNextValueSelection.KindLiteral when map.TryGetProperty("value", out var value) => Infer(value),
            _ => null,
        };
        return schema is null ? null : JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// The expected type comes from OutputSchema, so it is null for first maps and only the
    /// cardinality and null checks apply to them. Cardinality is "optional" for first, "many" for
    /// literal arrays such as [1, 2], and "one" otherwise, e.g. count.
    /// </summary>
    public static IReadOnlyList<WorkflowDiagnostic> ValidateDeclaration(
        JsonElement node,
        string path)
    {
        List<WorkflowDiagnostic> diagnostics = [];
        if (!TryMap(node, out _, out var kind))
        {
            return diagnostics;
        }

        var schema = OutputSchema(node);
        var expectedType = schema is { } value && value.TryGetProperty("type", out var type) && type.ValueKind is JsonValueKind.String
            ? type.GetString()
            : null;
        var expectedCardinality = kind == WorkflowVNextValueSelection.KindFirst
            ? "optional"
            : expectedType is "array" ? "many" : "one";

        // Each declared field is compared only when it is present as a string; absent or
        // non-string fields raise nothing.
        if (node.TryGetProperty("output", out var output) && output.ValueKind is JsonValueKind.Object)
        {
            if (output.TryGetProperty("cardinality", out var cardinality) &&
                cardinality.ValueKind is JsonValueKind.String &&
                cardinality.GetString() != expectedCardinality)
            {
                diagnostics.Add(Error("map_output_cardinality_mismatch",
                    "Declared cardinality must match the selected result operator.",
                    path + "/output/cardinality"));
            }
            if (output.TryGetProperty("valueType", out var valueType) &&
                valueType.ValueKind is JsonValueKind.String &&
                expectedType is not null &&
                !Fits(expectedType, valueType.GetString()))
            {
                diagnostics.Add(Error("map_output_type_mismatch",
                    "Declared output type must match the selected result operator.",
                    path + "/output/valueType"));
            }
        }

        if (node.TryGetProperty("outputSchema", out var declared) &&
            declared.ValueKind is JsonValueKind.Object &&
            declared.TryGetProperty("type", out var declaredType))
        {
            // A declared type may be a single string or an array of strings. Non-string entries
            // are dropped, and if nothing remains, no type check runs.
            string[] values = declaredType.ValueKind is JsonValueKind.Array
                ? declaredType.EnumerateArray().Where(t => t.ValueKind is JsonValueKind.String).Select(t => t.GetString()!).ToArray()
                : declaredType.ValueKind is JsonValueKind.String ? [declaredType.GetString()!] : [];
            if (expectedType is not null && values.Length > 0 && !values.Any(t => Fits(expectedType, t)))
            {
                diagnostics.Add(Error("map_output_type_mismatch",
                    "Output schema must accept the result operator's actual type.",
                    path + "/outputSchema/type"));
            }
            // "null" must appear literally, so a declared "any" alone still fails this check for
            // first maps.
            if (kind == WorkflowVNextValueSelection.KindFirst && values.Length > 0 && !values.Contains("null"))
            {
                diagnostics.Add(Error("map_output_type_mismatch",
                    "First item may return null for an empty list; its output schema must allow null.",
                    path + "/outputSchema/type"));
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// The declared types any, json and schema accept every actual type. Integer fits a declared
    /// number, but not the reverse: Fits("integer", "number") is true, while Fits("number",
    /// "integer") is false.
    /// </summary>
    private static bool Fits(string actual, string? declared) =>
        declared is "any" or "json" or "schema" ||
        actual == declared ||
        actual == "integer" && declared == "number";

    /// <summary>
    /// On failure, map is default and kind may still hold an unsupported string. The method returns
    /// true only for the four value-selection kinds.
    /// </summary>
    private static bool TryMap(JsonElement node, out JsonElement map, out string? kind)
    {
        map = default;
        kind = null;
        if (node.ValueKind is not JsonValueKind.Object ||
            !node.TryGetProperty("kind", out var nodeKind) ||
            nodeKind.ValueKind is not JsonValueKind.String ||
            nodeKind.GetString() != "map" ||
            !node.TryGetProperty("map", out map) ||
            map.ValueKind is not JsonValueKind.Object ||
            !map.TryGetProperty("kind", out var mapKind) ||
            mapKind.ValueKind is not JsonValueKind.String)
        {
            return false;
        }
        kind = mapKind.GetString();
        return WorkflowVNextValueSelection.IsValueSelectionKind(kind);
    }

    /// <summary>
    /// Works recursively. Numbers that fit in an Int64 are integers, so 3 gives integer while 3.5
    /// or 1e30 give number. Every object property is listed as required.
    /// </summary>
    private static JsonObject Infer(JsonElement value)
    {
        var type = value.ValueKind switch
        {
            JsonValueKind.Null => "null",
            JsonValueKind.String => "string",
            JsonValueKind.True or JsonValueKind.False => "boolean",
            JsonValueKind.Number => value.TryGetInt64(out _) ? "integer" : "number",
            JsonValueKind.Array => "array",
            _ => "object",
        };
        var schema = new JsonObject { ["type"] = type };
        if (value.ValueKind is JsonValueKind.Object)
        {
            var properties = new JsonObject();
            var required = new JsonArray();
            foreach (var property in value.EnumerateObject())
            {
                properties[property.Name] = Infer(property.Value);
                required.Add(property.Name);
            }
            schema["properties"] = properties;
            schema["required"] = required;
        }
        if (value.ValueKind is JsonValueKind.Array)
        {
            // Items keep only the distinct, sorted top-level types of the elements. For example,
            // [1, "a", 2] gives items type ["integer", "string"], and [] gives an empty items
            // schema.
            var types = value.EnumerateArray().Select(item => Infer(item)["type"]!.GetValue<string>()).Distinct().Order().ToArray();
            schema["items"] = types.Length switch
            {
                0 => new JsonObject(),
                1 => new JsonObject { ["type"] = types[0] },
                _ => new JsonObject { ["type"] = new JsonArray(types.Select(t => (JsonNode)t).ToArray()) },
            };
        }
        return schema;
    }

    private static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);
}
