using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server;

/// <summary>Field reads and formats shared by vNext node checks.</summary>
internal static partial class WorkflowVNextValidation
{
    /// <summary>1 to 128 letters, digits, dot, underscore, colon or dash.</summary>
    public static Regex IdempotencyKeyPattern => IdempotencyKeyRegex();

    /// <summary>The node's string field, or null when it is absent, not a string or blank.</summary>
    public static string? OptionalField(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object
        && node.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    [GeneratedRegex("^[A-Za-z0-9._:-]{1,128}$")]
    private static partial Regex IdempotencyKeyRegex();
}
