/*
 * Validates an untrusted JSON document that declares downstream result operations (read,
 * reference, pin, revoke) and returns either a read-only intent or a capped list of error
 * diagnostics. Parse first re-serializes the whole element compactly into a size-bounded stream,
 * so oversize, over-deep or unwritable input is rejected before any schema work. It then checks
 * the root keys, contract and version, parses each array entry through ParseEntry with the shared
 * helpers, and finally runs ValidateRelationships across the entries that survived. Every helper
 * appends to one diagnostics list whose first 64 entries are kept, and any entry makes the result
 * invalid.
 */
using System.Text;
using System.Collections.ObjectModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Fail-closed parser for `dramenex.workflow.native-execution.result-operation-intent@1`.
/// </summary>
public static class WorkflowNativeExecutionResultOperationIntentParser
{
    /// <summary>Canonical contract identifier serialized in requests and diagnostics.</summary>
    public const string Contract = "dramenex.workflow.native-execution.result-operation-intent";
    /// <summary>Accepted operation-intent document revision.</summary>
    public const int ContractVersion = 1;
    /// <summary>Maximum compact UTF-8 JSON byte length accepted for durable intent round-trip.</summary>
    public const int MaximumIntentBytes = 32 * 1024;
    /// <summary>Maximum exact operation rows accepted for one future invocation.</summary>
    public const int MaximumOperations = 128;
    /// <summary>Maximum UTF-8 byte length for stable intent and scope identifiers.</summary>
    public const int MaximumIdentifierBytes = 128;
    /// <summary>Read operation against a producer intent.</summary>
    public const string Read = "result.read";
    /// <summary>Dependency reference operation against a producer intent.</summary>
    public const string Reference = "result.reference";
    /// <summary>Pin operation against a producer intent.</summary>
    public const string Pin = "result.pin";
    /// <summary>Revocation of a declared reference or pin operation.</summary>
    public const string Revoke = "result.revoke";
    /// <summary>Reference kind required by the reference operation.</summary>
    public const string DependencyReferenceKind = "dependency";
    /// <summary>Reference kind required by the pin operation.</summary>
    public const string PinReferenceKind = "pin";

    /// <summary>
    /// Cap on stored diagnostics; Add drops anything past it and the entry loop in Parse stops once
    /// it is reached.
    /// </summary>
    private const int MaximumDiagnostics = 64;
    /// <summary>
    /// Nesting bound shared by the writer options and the recursive depth checks in
    /// WriteCompactIntentJson.
    /// </summary>
    private const int MaximumJsonDepth = 64;
    /// <summary>
    /// One ASCII letter followed by up to 127 letters, digits, dots, underscores or hyphens, so 1
    /// to 128 ASCII characters; \A and \z anchor the whole string, so a trailing newline does not
    /// match. For example "node-1" matches and "1node" does not.
    /// </summary>
    private static readonly Regex Identifier = new(
        @"\A[A-Za-z][A-Za-z0-9._-]{0,127}\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Allowed keys per object shape, compared ordinally so "Contract" is not accepted for
    /// "contract".
    /// </summary>
    private static readonly HashSet<string> RootKeys = Set("contract", "contractVersion", "operations");
    /// <summary>
    /// Used when operation is missing or unknown, so any operation-specific key on such an entry is
    /// also reported as unknown.
    /// </summary>
    private static readonly HashSet<string> EntryBaseKeys = Set("intentId", "operation", "consumerNodeId");
    private static readonly HashSet<string> ReadKeys = Set("intentId", "operation", "consumerNodeId", "producerIntentId");
    /// <summary>
    /// Shared by reference and pin entries; the expected referenceKind value is checked separately
    /// in ParseEntry.
    /// </summary>
    private static readonly HashSet<string> ReferenceKeys = Set(
        "intentId", "operation", "consumerNodeId", "producerIntentId", "referenceKind");
    private static readonly HashSet<string> RevokeKeys = Set("intentId", "operation", "consumerNodeId", "referenceIntentId");

    /// <summary>Parses a strict compact result-operation document.</summary>
    /// <param name="value">Untrusted JSON document element.</param>
    /// <returns>A readonly, schema-valid intent or structured diagnostics.</returns>
    public static WorkflowNativeExecutionResultOperationIntentParseResult Parse(JsonElement value)
    {
        // Collects every problem found instead of stopping at the first, up to the cap.
        var diagnostics = new List<WorkflowDiagnostic>();
        // A non-object root such as an array or null is rejected before size measurement.
        if (value.ValueKind != JsonValueKind.Object)
        {
            Add(diagnostics, "result_intent_shape", "Result operation intent must be an explicit object.", "");
            return Result(false, null, diagnostics);
        }
        try
        {
            // The compact bytes are written only to measure size; the stream throws once the total
            // would pass 32 KiB, and the content is then discarded.
            using var compactJson = new BoundedIntentMemoryStream(MaximumIntentBytes);
            using var compactWriter = new Utf8JsonWriter(
                compactJson,
                new JsonWriterOptions
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    Indented = false,
                    MaxDepth = MaximumJsonDepth
                });
            // Starts at depth 0 so that the root object is the level where contractVersion is
            // normalized.
            WriteCompactIntentJson(value, compactWriter, depth: 0);
            // Utf8JsonWriter buffers its output, so the size limit may only be hit here when the
            // buffer reaches the stream.
            compactWriter.Flush();
        }
        catch (IntentSizeLimitException)
        {
            // Size is measured on the compact form, so whitespace in the incoming text does not
            // count toward the limit.
            Add(diagnostics, "result_intent_size", $"Compact result operation intent exceeds {MaximumIntentBytes} UTF-8 bytes.", "");
            return Result(false, null, diagnostics);
        }
        catch (JsonException)
        {
            Add(diagnostics, "result_intent_depth", "Result operation intent exceeds the supported JSON depth.", "");
            return Result(false, null, diagnostics);
        }
        catch (InvalidOperationException)
        {
            // A string value or property name that cannot be read as valid UTF-16 text.
            Add(diagnostics, "result_intent_string", "Result operation intent strings must be valid UTF-16 text.", "");
            return Result(false, null, diagnostics);
        }

        // The root is already known to be an object, so a null here only comes from
        // ReadProperties, which returns null solely for non-objects.
        var root = ReadProperties(value, "", diagnostics);
        if (root is null)
        {
            return Result(false, null, diagnostics);
        }
        // Unknown root keys are reported but parsing continues so later checks can add their own
        // diagnostics.
        CheckKeys(root, RootKeys, "", diagnostics);
        var contract = RequiredString(root, "contract", "/contract", diagnostics);
        if (contract is not null && contract != Contract)
        {
            Add(diagnostics, "result_intent_contract", $"contract must be {Contract}.", "/contract");
        }
        // The version is compared as a double, so 1 and 1.0 are both accepted while the string "1"
        // or the value 2 is rejected.
        if (!root.TryGetValue("contractVersion", out var version) ||
            version.ValueKind != JsonValueKind.Number ||
            !version.TryGetDouble(out var versionNumber) ||
            !double.IsFinite(versionNumber) ||
            versionNumber != ContractVersion)
        {
            Add(diagnostics, "result_intent_contract_version", $"contractVersion must be {ContractVersion}.", "/contractVersion");
        }

        // Unlike the contract checks, problems with operations end parsing, because no entries can
        // be read without a valid array.
        if (!root.TryGetValue("operations", out var operationsValue))
        {
            Add(diagnostics, "result_intent_operations_required", "operations is required.", "/operations");
            return Result(false, null, diagnostics);
        }
        if (operationsValue.ValueKind != JsonValueKind.Array)
        {
            Add(diagnostics, "result_intent_operations_shape", "operations must be an array.", "/operations");
            return Result(false, null, diagnostics);
        }
        // The count is checked before any entry is parsed, so an array of 129 items is rejected
        // without per-entry diagnostics.
        if (operationsValue.GetArrayLength() > MaximumOperations)
        {
            Add(diagnostics, "result_intent_operations_limit", $"operations cannot exceed {MaximumOperations} entries.", "/operations");
            return Result(false, null, diagnostics);
        }

        var operations = new List<WorkflowNativeExecutionResultOperationIntentEntry>();
        var index = 0;
        // index tracks the array position for the JSON-pointer-style paths in entry diagnostics.
        foreach (var entryValue in operationsValue.EnumerateArray())
        {
            ParseEntry(entryValue, index, operations, diagnostics);
            // Stops early once the diagnostic cap is reached, since further entries could add
            // nothing to the list.
            if (diagnostics.Count >= MaximumDiagnostics)
            {
                break;
            }

            index++;
        }

        // Runs on the entries that parsed cleanly, which may be fewer than the array holds; a
        // revoke whose target entry was dropped is then also reported here.
        ValidateRelationships(operations, diagnostics);
        // Add always records severity "error", so any diagnostic at all makes the parse invalid
        // and a valid result carries an empty list.
        if (HasErrors(diagnostics))
        {
            return Result(false, null, diagnostics);
        }
        // The entries are copied into an array before wrapping, so later changes to the working
        // list cannot reach the returned intent.
        var immutableOperations = new ReadOnlyCollection<WorkflowNativeExecutionResultOperationIntentEntry>(operations.ToArray());
        return Result(true, new WorkflowNativeExecutionResultOperationIntent(immutableOperations), diagnostics);
    }

    private static void ParseEntry(
        JsonElement value,
        int index,
        List<WorkflowNativeExecutionResultOperationIntentEntry> result,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Entry paths look like /operations/3, with the field name appended for field-level
        // diagnostics.
        var path = $"/operations/{index}";
        var properties = ReadProperties(value, path, diagnostics);
        if (properties is null)
        {
            return;
        }
        var operation = RequiredString(properties, "operation", path + "/operation", diagnostics);
        // The operation is read before key checking so the allowed-key set matches that
        // operation's shape.
        var keys = operation switch
        {
            Read => ReadKeys,
            Reference or Pin => ReferenceKeys,
            Revoke => RevokeKeys,
            _ => EntryBaseKeys
        };
        CheckKeys(properties, keys, path, diagnostics);
        // An unknown operation string is reported here; a missing or non-string one was already
        // reported by RequiredString.
        if (operation is not null && operation is not (Read or Reference or Pin or Revoke))
        {
            Add(diagnostics, "result_intent_operation", $"operation must be one of {Read}, {Reference}, {Pin}, or {Revoke}.", path + "/operation");
        }
        // intentId and consumerNodeId are read even when the operation is bad so that all of their
        // errors are reported in one pass.
        var intentId = RequiredIdentifier(properties, "intentId", path + "/intentId", diagnostics);
        var consumerNodeId = RequiredIdentifier(properties, "consumerNodeId", path + "/consumerNodeId", diagnostics);
        // Without both base identifiers and a known operation the operation-specific fields are
        // not examined, so their absence is not reported for such entries.
        if (intentId is null || consumerNodeId is null || operation is not (Read or Reference or Pin or Revoke))
        {
            return;
        }

        string? producerIntentId = null;
        string? referenceKind = null;
        string? referenceIntentId = null;
        if (operation is Read or Reference or Pin)
        {
            producerIntentId = RequiredIdentifier(
                properties,
                "producerIntentId",
                path + "/producerIntentId",
                diagnostics);
        }
        if (operation is Reference or Pin)
        {
            referenceKind = RequiredString(
                properties,
                "referenceKind",
                path + "/referenceKind",
                diagnostics);
            // Reference requires "dependency" and pin requires "pin"; a mismatch is reported but
            // the entry is still built, and that diagnostic alone fails the parse.
            var expectedKind = operation == Reference ? DependencyReferenceKind : PinReferenceKind;
            if (referenceKind is not null && referenceKind != expectedKind)
            {
                Add(diagnostics, "result_intent_reference_kind", operation + " requires referenceKind " + expectedKind + ".", path + "/referenceKind");
            }
        }
        if (operation == Revoke)
        {
            referenceIntentId = RequiredIdentifier(
                properties,
                "referenceIntentId",
                path + "/referenceIntentId",
                diagnostics);
        }
        // Each early return drops an entry whose required operation field failed; its diagnostic
        // was already added by RequiredIdentifier or RequiredString.
        if ((operation is Read or Reference or Pin) && producerIntentId is null)
        {
            return;
        }
        if ((operation is Reference or Pin) && referenceKind is null)
        {
            return;
        }
        if (operation == Revoke && referenceIntentId is null)
        {
            return;
        }
        // Only fields relevant to the operation are set; the others stay null, for example a read
        // entry has null ReferenceKind and ReferenceIntentId.
        result.Add(new WorkflowNativeExecutionResultOperationIntentEntry(
            IntentId: intentId,
            Operation: operation,
            ConsumerNodeId: consumerNodeId,
            ProducerIntentId: producerIntentId,
            ReferenceKind: referenceKind,
            ReferenceIntentId: referenceIntentId));
    }

    private static void ValidateRelationships(
        IReadOnlyList<WorkflowNativeExecutionResultOperationIntentEntry> operations,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Maps each intentId to its first declared entry; revoke targets are looked up here in the
        // second pass.
        var seen = new Dictionary<string, WorkflowNativeExecutionResultOperationIntentEntry>(StringComparer.Ordinal);
        // Scope strings identify operations that would be equivalent even under different
        // intentIds.
        var scopes = new HashSet<string>(StringComparer.Ordinal);
        // Revoke targets keyed by id alone, across all consumers.
        var revokedTargets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var operation in operations)
        {
            // Each later repeat of an intentId is reported once, while the first entry stays the
            // one used for target lookups.
            if (!seen.TryAdd(operation.IntentId, operation))
            {
                Add(diagnostics, "result_intent_duplicate_id", "intentId values must be unique.", "/operations");
            }
            // Fields are joined with a NUL separator, which the identifier pattern never allows,
            // so distinct field values cannot merge into the same key. The operation name is part
            // of reference and pin scopes, so a reference and a pin for the same consumer and
            // producer are distinct, while two reads of one producer by one consumer collide.
            var scope = operation.Operation switch
            {
                Read => $"{Read}\0{operation.ConsumerNodeId}\0{operation.ProducerIntentId}",
                Reference or Pin => $"{operation.Operation}\0{operation.ConsumerNodeId}\0{operation.ProducerIntentId}\0{operation.ReferenceKind}",
                Revoke => $"{Revoke}\0{operation.ConsumerNodeId}\0{operation.ReferenceIntentId}",
                _ => operation.Operation
            };
            if (!scopes.Add(scope))
            {
                Add(diagnostics, "result_intent_duplicate_scope", "Equivalent operation scopes must be declared only once.", "/operations");
            }
            // A second revoke of the same target is reported here even when it comes from a
            // different consumer; from the same consumer it also triggers the scope diagnostic
            // above.
            if (operation.Operation == Revoke &&
                operation.ReferenceIntentId is { } targetId &&
                !revokedTargets.Add(targetId))
            {
                Add(diagnostics, "result_intent_duplicate_revoke", "A reference intent can be targeted by at most one revoke operation.", "/operations");
            }
        }
        // Runs after the first loop has filled seen, so a revoke may appear before its target in
        // the array.
        foreach (var revoke in operations.Where(item => item.Operation == Revoke))
        {
            // The target must exist, be a reference or pin, and belong to the same consumer node;
            // revoking a read or another consumer's pin fails.
            if (revoke.ReferenceIntentId is not { } targetId ||
                !seen.TryGetValue(targetId, out var target) ||
                target.Operation is not (Reference or Pin) ||
                target.ConsumerNodeId != revoke.ConsumerNodeId)
            {
                Add(diagnostics, "result_intent_revoke_target", $"{Revoke} must target the intentId of a declared {Reference} or {Pin} operation.", "/operations");
            }
        }
    }

    /// <summary>
    /// Returns null only for non-objects; for objects it returns a map even when duplicate keys
    /// were reported.
    /// </summary>
    private static Dictionary<string, JsonElement>? ReadProperties(
        JsonElement value,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            Add(diagnostics, "result_intent_object", "Intent entries must be objects.", path);
            return null;
        }
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // The first occurrence of a repeated property is kept and every later one is reported
            // under that property's path.
            if (!result.TryAdd(property.Name, property.Value))
            {
                Add(diagnostics, "result_intent_duplicate_property", "Duplicate JSON properties are not allowed.", path + "/" + property.Name);
            }
        }
        return result;
    }

    private static void CheckKeys(
        IReadOnlyDictionary<string, JsonElement> properties,
        IReadOnlySet<string> allowed,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Every key absent from the allowed set gets its own diagnostic.
        foreach (var key in properties.Keys)
        {
            if (!allowed.Contains(key))
            {
                Add(diagnostics, "result_intent_unknown_property", $"Property {key} is not allowed.", path + "/" + key);
            }
        }
    }

    private static string? RequiredString(
        IReadOnlyDictionary<string, JsonElement> properties,
        string key,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (!properties.TryGetValue(key, out var value))
        {
            Add(diagnostics, "result_intent_required", $"{key} is required.", path);
            return null;
        }
        // Numbers, booleans, null, arrays and objects are all rejected here rather than converted
        // to text.
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text)
        {
            Add(diagnostics, "result_intent_string", $"{key} must be a string.", path);
            return null;
        }
        // Length is counted in UTF-8 bytes, not characters, so "é" counts as 2 of the 128 allowed
        // bytes.
        var utf8Length = Encoding.UTF8.GetByteCount(text);
        // Rejects the empty string as well as overlong values.
        if (utf8Length is 0 or > MaximumIdentifierBytes)
        {
            Add(diagnostics, "result_intent_string_length", $"{key} must contain 1 to {MaximumIdentifierBytes} UTF-8 bytes.", path);
            return null;
        }
        return text;
    }

    private static string? RequiredIdentifier(
        IReadOnlyDictionary<string, JsonElement> properties,
        string key,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Reuses the string checks first, so a value that fails them gets only that diagnostic and
        // never the identifier one.
        var text = RequiredString(properties, key, path, diagnostics);
        if (text is not null && !Identifier.IsMatch(text))
        {
            Add(diagnostics, "result_intent_identifier", $"{key} must be a stable ASCII identifier.", path);
            return null;
        }
        return text;
    }

    /// <summary>
    /// Severity is matched ordinally against the exact text "error".
    /// </summary>
    private static bool HasErrors(IEnumerable<WorkflowDiagnostic> diagnostics) =>
        diagnostics.Any(item => string.Equals(item.Severity, "error", StringComparison.Ordinal));

    /// <summary>
    /// The diagnostics are copied and wrapped read-only, so the returned result does not share the
    /// caller-facing list with the parser.
    /// </summary>
    private static WorkflowNativeExecutionResultOperationIntentParseResult Result(
        bool valid,
        WorkflowNativeExecutionResultOperationIntent? intent,
        List<WorkflowDiagnostic> diagnostics) =>
        new(valid, intent, Array.AsReadOnly(diagnostics.ToArray()));

    /// <summary>
    /// All diagnostics produced by this parser go through here with severity "error".
    /// </summary>
    private static void Add(List<WorkflowDiagnostic> diagnostics, string code, string message, string path)
    {
        // Diagnostics past the 64th are dropped silently, so a result never holds more than 64.
        if (diagnostics.Count < MaximumDiagnostics)
        {
            diagnostics.Add(new WorkflowDiagnostic(code, message, "error", path));
        }
    }

    private static HashSet<string> Set(params string[] values) =>
        new(values, StringComparer.Ordinal);

    /// <summary>
    /// Rewrites a JsonElement tree as compact JSON, failing with JsonException on excessive depth
    /// or an unsupported token.
    /// </summary>
    private static void WriteCompactIntentJson(
        JsonElement value,
        Utf8JsonWriter writer,
        int depth)
    {
        // Catches a scalar nested below the deepest allowed container.
        if (depth > MaximumJsonDepth)
        {
            throw new JsonException("Maximum JSON depth exceeded.");
        }
        // Containers may start at depth 63 at most, so a root object plus 63 nested levels is the
        // deepest accepted shape.
        if (value.ValueKind is
            JsonValueKind.Array or JsonValueKind.Object &&
            depth >= MaximumJsonDepth)
        {
            throw new JsonException("Maximum JSON container depth exceeded.");
        }

        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    // A root-level contractVersion equal to 1 is always written as the bare number
                    // 1, so spellings such as 1.0 or 1e0 count the same toward the size limit.
                    if (depth == 0 &&
                        property.NameEquals("contractVersion") &&
                        IsSemanticContractVersion(property.Value))
                    {
                        writer.WriteNumberValue(ContractVersion);
                    }
                    else
                    {
                        WriteCompactIntentJson(
                            property.Value,
                            writer,
                            depth + 1);
                    }
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    WriteCompactIntentJson(item, writer, depth + 1);
                }
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(value.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are copied as their original text, so their spelling counts toward the
                // size limit unchanged.
                writer.WriteRawValue(value.GetRawText());
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                throw new JsonException("Unsupported JSON token.");
        }
    }

    /// <summary>
    /// Same numeric test as the version check in Parse, used so normalization applies only to
    /// values that check would accept.
    /// </summary>
    private static bool IsSemanticContractVersion(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetDouble(out var number) &&
        double.IsFinite(number) &&
        number == ContractVersion;

    /// <summary>
    /// Deriving from IOException gives the size limit its own exception type, which Parse catches
    /// separately from the JsonException depth failures.
    /// </summary>
    private sealed class IntentSizeLimitException : IOException;

    /// <summary>
    /// Memory stream that refuses any write which would push its length past the given byte count.
    /// </summary>
    private sealed class BoundedIntentMemoryStream(int maximumBytes) : MemoryStream
    {
        private readonly int _maximumBytes = maximumBytes;

        public override void Write(byte[] buffer, int offset, int count)
        {
            EnsureWithinLimit(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            EnsureWithinLimit(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            EnsureWithinLimit(1);
            base.WriteByte(value);
        }

        private void EnsureWithinLimit(int count)
        {
            // The check runs before the base write, so nothing past the limit is ever stored; for
            // example, with 32,700 bytes held, writing 100 more throws because 32,800 exceeds
            // 32,768.
            if (Length + count > _maximumBytes)
            {
                throw new IntentSizeLimitException();
            }
        }
    }
}
