/*
 * Evaluates filter conditions against JSON payloads. EvaluateFilter reads op, field, nulls and
 * value from a filter object, picks the payload node to test and hands it to Evaluate. Evaluate
 * settles existence and null rules first, then dispatches on the operator name. The private
 * helpers supply the comparison rules: type-aware equality, array membership, substring tests, and
 * ordering across numbers, dates and strings.
 */
using System.Globalization;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowOperators
{
    /// <summary>
    /// Names the operators; Evaluate does not consult this set, and an unlisted name falls back to
    /// equality.
    /// </summary>
    public static readonly IReadOnlySet<string> FilterOps = new HashSet<string>(StringComparer.Ordinal)
    {
        "eq", "neq", "contains", "not_contains", "starts_with", "ends_with",
        "lt", "lte", "gt", "gte", "in", "not_in", "exists", "not_exists", "custom"
    };

    public static bool Evaluate(string op, JsonElement? actual, JsonElement? expected, string nulls = "reject")
    {
        // True when no value was found: either null or a default element whose kind is Undefined.
        var missing = actual is not { ValueKind: not JsonValueKind.Undefined };
        if (string.Equals(op, "exists", StringComparison.Ordinal)) return !missing && actual!.Value.ValueKind != JsonValueKind.Null;
        if (string.Equals(op, "not_exists", StringComparison.Ordinal)) return missing || actual!.Value.ValueKind == JsonValueKind.Null;
        // Every other operator on a missing or JSON null value yields true only when nulls is
        // exactly "match", so with the default "reject" each comparison fails.
        if (missing || actual!.Value.ValueKind == JsonValueKind.Null) return string.Equals(nulls, "match", StringComparison.Ordinal);

        var left = actual!.Value;
        // An absent expected value becomes a default element of kind Undefined; Equal then returns
        // false, while the text operators read it as an empty string, so starts_with with no value
        // is true for any string.
        var right = expected ?? default;
        return op switch
        {
            "eq" => Equal(left, right),
            "neq" => !Equal(left, right),
            "contains" => Contains(left, right),
            "not_contains" => !Contains(left, right),
            "starts_with" => Text(left)?.StartsWith(Text(right) ?? "", StringComparison.Ordinal) ?? false,
            "ends_with" => Text(left)?.EndsWith(Text(right) ?? "", StringComparison.Ordinal) ?? false,
            "lt" => TryCompare(left, right, out var lt) && lt < 0,
            "lte" => TryCompare(left, right, out var lte) && lte <= 0,
            "gt" => TryCompare(left, right, out var gt) && gt > 0,
            "gte" => TryCompare(left, right, out var gte) && gte >= 0,
            "in" => In(left, right),
            "not_in" => !In(left, right),
            "custom" => false,
            _ => Equal(left, right),
        };
    }

    public static bool EvaluateFilter(JsonElement filter, JsonElement payload)
    {
        // A missing op falls back to "eq" and a missing nulls to "reject"; GetString throws if op,
        // field or nulls holds a non-string, non-null value.
        var op = filter.TryGetProperty("op", out var value) ? value.GetString() ?? "eq" : "eq";
        var field = filter.TryGetProperty("field", out var fieldValue) ? fieldValue.GetString() : null;
        var nulls = filter.TryGetProperty("nulls", out var nullsValue) ? nullsValue.GetString() ?? "reject" : "reject";
        JsonElement? expected = filter.TryGetProperty("value", out var expectedValue) ? expectedValue : null;
        // A blank or whitespace field tests the whole payload.
        JsonElement? actual = string.IsNullOrWhiteSpace(field) ? payload : WorkflowValues.ReadPath(payload, field);
        return Evaluate(op, actual, expected, nulls);
    }

    private static bool Equal(JsonElement left, JsonElement right)
    {
        // Checks run in order: strings ordinally, then numbers, booleans and nulls, and finally
        // raw JSON text, so objects or arrays match only when written identically, including
        // whitespace and key order.
        if (left.ValueKind == JsonValueKind.String && right.ValueKind == JsonValueKind.String) return string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal);
        if (WorkflowValues.TryGetNumber(left, out var leftNumber) && WorkflowValues.TryGetNumber(right, out var rightNumber)) return leftNumber.Equals(rightNumber);
        if (IsBoolean(left) && IsBoolean(right)) return left.GetBoolean() == right.GetBoolean();
        if (left.ValueKind == JsonValueKind.Null && right.ValueKind == JsonValueKind.Null) return true;
        if (left.ValueKind == JsonValueKind.Undefined || right.ValueKind == JsonValueKind.Undefined) return left.ValueKind == right.ValueKind;
        return string.Equals(left.GetRawText(), right.GetRawText(), StringComparison.Ordinal);
    }

    private static bool Contains(JsonElement left, JsonElement right)
    {
        // For an array, true when any element equals right via Equal; otherwise an ordinal
        // substring test on the text form, so the number 12345 contains "23".
        if (left.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in left.EnumerateArray())
            {
                if (Equal(element, right)) return true;
            }
            return false;
        }
        var text = Text(left);
        return text is not null && text.Contains(Text(right) ?? "", StringComparison.Ordinal);
    }

    private static bool In(JsonElement left, JsonElement right)
    {
        // A non-array right side turns in into plain equality.
        if (right.ValueKind != JsonValueKind.Array) return Equal(left, right);
        foreach (var element in right.EnumerateArray())
        {
            if (Equal(left, element)) return true;
        }
        return false;
    }

    private static bool TryCompare(JsonElement left, JsonElement right, out int comparison)
    {
        // Ordering tries numbers first, then date-times parsed from the text forms with the
        // invariant culture, then ordinal strings; objects, arrays and other mismatches return
        // false, which makes lt, lte, gt and gte all false.
        if (left.ValueKind is JsonValueKind.Object or JsonValueKind.Array || right.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            comparison = 0;
            return false;
        }
        if (WorkflowValues.TryGetNumber(left, out var leftNumber) && WorkflowValues.TryGetNumber(right, out var rightNumber))
        {
            comparison = leftNumber.CompareTo(rightNumber);
            return true;
        }
        if (DateTimeOffset.TryParse(Text(left), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var leftTime)
            && DateTimeOffset.TryParse(Text(right), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var rightTime))
        {
            comparison = leftTime.CompareTo(rightTime);
            return true;
        }
        if (left.ValueKind == JsonValueKind.String && right.ValueKind == JsonValueKind.String)
        {
            comparison = string.Compare(left.GetString(), right.GetString(), StringComparison.Ordinal);
            return true;
        }
        comparison = 0;
        return false;
    }

    private static bool IsBoolean(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// Strings come back unquoted, null and Undefined as null, and other kinds through ToString.
    /// </summary>
    private static string? Text(JsonElement value) => value.ValueKind == JsonValueKind.String
        ? value.GetString()
        : value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : value.ToString();
}
