/*
 * Defines the accepted inputs of the four result operations, both as JSON Schemas built once in a
 * static table and as a hand-written parser that enforces the same shape. TryParse accepts an
 * object only if it is within the byte limit and holds exactly the two properties its operation
 * allows, each once. Each of those properties must be a string of 1 to 200 Unicode scalars with no
 * control or whitespace character.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Shared, closed result SDK input schemas and validation.
/// </summary>
public static class WorkflowVNextResultSdkInputs
{
    public const int MaximumScalarLength = 200;
    public const int MaximumInputBytes = 16 * 1024;
    private const string SafeScalarPattern = "^[^\\s\\u0000-\\u001F\\u007F-\\u009F]+$";

    private static readonly IReadOnlyDictionary<string, JsonElement> Schemas =
        new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["result.read"] = CreateSchema("resultOperationIntentId", "producerAttemptId"),
            ["result.reference"] = CreateSchema("resultOperationIntentId", "producerAttemptId"),
            ["result.pin"] = CreateSchema("resultOperationIntentId", "producerAttemptId"),
            ["result.revoke"] = CreateSchema("resultOperationIntentId", "referenceId")
        };

    /// <summary>
    /// Unknown operation names throw rather than return null; the cached schema is cloned for the
    /// caller.
    /// </summary>
    public static JsonElement SchemaFor(string operation) =>
        (operation ?? throw new ArgumentNullException(nameof(operation))) is var name
            && Schemas.TryGetValue(name, out var schema)
                ? schema.Clone()
                : throw new ArgumentException("Unsupported workflow result SDK operation.", nameof(operation));

    public static bool TryParse(
        string operation,
        JsonElement input,
        out string? resultOperationIntentId,
        out string? producerAttemptId,
        out string? referenceId)
    {
        resultOperationIntentId = null;
        producerAttemptId = null;
        referenceId = null;
        if (operation is null || !Schemas.ContainsKey(operation)
            || input.ValueKind != JsonValueKind.Object)
            return false;
        // The limit applies to the raw JSON text, so escapes and whitespace count toward the 16384
        // bytes.
        if (Encoding.UTF8.GetByteCount(input.GetRawText()) > MaximumInputBytes)
            return false;
        // result.revoke takes referenceId in place of producerAttemptId, mirroring the Schemas
        // table.
        var allowed = operation == "result.revoke"
            ? new[] { "resultOperationIntentId", "referenceId" }
            : new[] { "resultOperationIntentId", "producerAttemptId" };
        string? operationIntentId = null;
        string? producer = null;
        string? reference = null;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in input.EnumerateObject())
        {
            // names.Add rejects a repeated property, which JsonElement enumeration would otherwise
            // pass through.
            if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !names.Add(property.Name))
                return false;
            if (property.Value.ValueKind != JsonValueKind.String)
                return false;
            var value = property.Value.GetString();
            if (!IsSafeScalar(value))
                return false;
            switch (property.Name)
            {
                case "resultOperationIntentId": operationIntentId = value; break;
                case "producerAttemptId": producer = value; break;
                case "referenceId": reference = value; break;
            }
        }
        // Both allowed names must appear: revoke with only resultOperationIntentId gives Count 1
        // and fails, while a full revoke input returns true with producerAttemptId null.
        if (names.Count != allowed.Length || operationIntentId is null)
            return false;
        resultOperationIntentId = operationIntentId;
        producerAttemptId = producer;
        referenceId = reference;
        return true;
    }

    private static bool IsSafeScalar(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        var rest = value.AsSpan();
        var scalars = 0;
        while (!rest.IsEmpty)
        {
            // Unpaired surrogates fail decoding and reject the value. The limit counts scalars, so
            // 200 emoji (400 UTF-16 chars) still pass.
            if (Rune.DecodeFromUtf16(rest, out var rune, out var consumed) != OperationStatus.Done)
                return false;
            if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune))
                return false;
            if (++scalars > MaximumScalarLength) return false;
            rest = rest[consumed..];
        }
        return scalars > 0;
    }

    /// <summary>
    /// Every named property becomes required, and additionalProperties false closes the object to
    /// any other name.
    /// </summary>
    private static JsonElement CreateSchema(params string[] required)
    {
        var properties = required.ToDictionary(
            name => name,
            _ => (object)new { type = "string", minLength = 1, maxLength = MaximumScalarLength, pattern = SafeScalarPattern },
            StringComparer.Ordinal);
        return JsonSerializer.SerializeToElement(new
        {
            type = "object",
            properties,
            required,
            additionalProperties = false
        });
    }
}
