/*
 * Scans outbound values for sensitive-data kinds and produces redacted copies of text or JSON.
 * FindKinds and FindExceptionKinds walk object graphs, JSON, strings and exception chains,
 * collecting kind labels from SensitiveValueDetector.Detect plus this class's own markers for an
 * exhausted budget, malformed binary envelopes and unserializable values. RedactTextOrJson parses
 * JSON-looking input and rebuilds it through WriteRedactedJson, which follows the same walk but
 * writes a copy with names and strings passed through SensitiveValueDetector.Redact. Each public
 * call creates one ScanBudget that caps depth, items and characters for the whole walk; inspection
 * records a marker and stops, while redaction throws InspectionBudgetException and returns a fixed
 * placeholder. Base64 payloads in image, audio and resource objects are validated, and textual
 * ones are decoded before they are inspected or redacted.
 */
using System.Buffers;
using System.Collections;
using System.Text;
using System.Text.Json;

namespace Dramenex.CodeAgent.Security;

/// <summary>
/// Inspects already-identified outbound values without deserializing to caller
/// domain types.
/// </summary>
public static class SensitiveEgressInspector
{
    /// <summary>
    /// Throwing on invalid bytes makes TryDecodeTextBlob reject payloads that are not valid UTF-8,
    /// instead of inspecting text that contains replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Parsing uses the same depth limit as the walk, so deeper input fails with JsonException;
    /// callers then use ExceedsStructuralDepth to tell a depth overrun apart from malformed JSON.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = MaxDepth };
    private const int MaxDepth = 48;
    /// <summary>
    /// Counts every ScanBudget.Enter call across the whole walk, not per level or per collection.
    /// </summary>
    private const int MaxItems = 100_000;
    /// <summary>
    /// Bounds both the raw input accepted by RedactTextOrJson and the total characters charged to
    /// one ScanBudget.
    /// </summary>
    private const int MaxInspectedCharacters = 8_000_000;
    /// <summary>
    /// Decoded size limit for textual blobs; the matching Base64 length is ((1,048,576 + 2) / 3) *
    /// 4 = 1,398,104 characters.
    /// </summary>
    private const int MaxTextBlobBytes = 1_048_576;
    /// <summary>
    /// Payloads longer than this exhaust the budget even when they are binary and would never be
    /// decoded.
    /// </summary>
    private const int MaxBinaryBase64Characters = 16_777_216;
    private const int MaxExceptions = 32;
    private const string BudgetKind = "inspection-budget-exceeded";
    private const string InvalidEnvelopeKind = "invalid-binary-envelope";
    private const string OpaqueKind = "uninspectable-structured-value";

    /// <summary>
    /// Returns an ordinal-sorted, de-duplicated list; a null value yields an empty list, because
    /// Inspect returns before charging the budget.
    /// </summary>
    public static IReadOnlyList<string> FindKinds(object value)
    {
        HashSet<string> kinds = new(StringComparer.Ordinal);
        Inspect(value, kinds, new ScanBudget(), depth: 0);
        return kinds.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Walks the exception graph depth-first with an explicit stack, sharing one budget across all
    /// exceptions. Reference equality in the visited set lets cycles end and makes each exception
    /// object count once toward MaxExceptions.
    /// </summary>
    public static IReadOnlyList<string> FindExceptionKinds(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        HashSet<string> kinds = new(StringComparer.Ordinal);
        ScanBudget budget = new();
        Stack<Exception> pending = new();
        HashSet<Exception> visited = new(ReferenceEqualityComparer.Instance);
        pending.Push(exception);
        while (pending.Count > 0)
        {
            // The cap is checked before popping, so the budget marker is added whenever 32
            // exceptions have been visited and anything is still pending, even if what remains are
            // repeats.
            if (visited.Count >= MaxExceptions)
            {
                kinds.Add(BudgetKind);
                break;
            }

            Exception current = pending.Pop();
            if (!visited.Add(current))
            {
                continue;
            }

            // Each exception starts again at depth 0, so a long chain does not run into MaxDepth;
            // only the item and character counters accumulate.
            InspectString(current.Message, kinds, budget, 0);
            InspectString(current.Source, kinds, budget, 0);
            InspectString(current.StackTrace, kinds, budget, 0);
            // Data is an IDictionary, so its keys and values go through the dictionary branch of
            // Inspect.
            Inspect(current.Data, kinds, budget, 0);
            if (current.InnerException is not null)
            {
                pending.Push(current.InnerException);
            }

            // An AggregateException's inner exceptions can include the exception already pushed as
            // InnerException; the visited set makes the repeat a no-op.
            if (current is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                    pending.Push(inner);
            }
        }

        return kinds.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Any label counts, including the budget, envelope and opaque markers, so an input that cannot
    /// be fully inspected also returns true.
    /// </summary>
    public static bool ContainsHighConfidenceSecret(object value) => FindKinds(value).Count > 0;

    public static string RedactTextOrJson(string value)
    {
        // A null input comes back as an empty string, and an empty input comes back unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        ReadOnlySpan<char> trimmed = value.AsSpan().TrimStart();
        // Oversized input is replaced without parsing, and the placeholder keeps the shape of the
        // leading character so JSON consumers still receive an array, an object or plain text.
        if (value.Length > MaxInspectedCharacters)
        {
            return trimmed.Length > 0 && trimmed[0] == '['
                ? "[\"[REDACTED:inspection-budget-exceeded]\"]"
                : trimmed.Length > 0 && trimmed[0] == '{'
                    ? "{\"error\":\"[REDACTED:inspection-budget-exceeded]\"}"
                    : "[REDACTED:inspection-budget-exceeded]";
        }

        // Only leading whitespace is skipped to detect JSON; anything else is redacted as plain
        // text.
        if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
        {
            return SensitiveValueDetector.Redact(value);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(value, DocumentOptions);
            // The result is rebuilt by Utf8JsonWriter, so the input's whitespace and escaping are
            // not preserved, even when nothing is redacted.
            ArrayBufferWriter<byte> output = new();
            using Utf8JsonWriter writer = new(output);
            WriteRedactedJson(document.RootElement, writer, new ScanBudget(), 0, false);
            writer.Flush();
            return Encoding.UTF8.GetString(output.WrittenSpan);
        }
        catch (InspectionBudgetException)
        {
            // Exhausting the budget in the middle of the rewrite discards the partial output
            // entirely.
            return trimmed[0] == '['
                ? "[\"[REDACTED:inspection-budget-exceeded]\"]"
                : "{\"error\":\"[REDACTED:inspection-budget-exceeded]\"}";
        }
        catch (JsonException)
        {
            // Input that failed to parse is treated as too deep only when the bracket scan exceeds
            // MaxDepth; otherwise it is redacted as plain text. For example, "{not json" goes to
            // SensitiveValueDetector.Redact.
            return ExceedsStructuralDepth(value, MaxDepth)
                    ? trimmed[0] == '[' ? "[\"[REDACTED:inspection-budget-exceeded]\"]" : "{\"error\":\"[REDACTED:inspection-budget-exceeded]\"}"
                    : SensitiveValueDetector.Redact(value);
        }
    }

    public static JsonElement RedactJson(JsonElement value)
    {
        using JsonDocument document = JsonDocument.Parse(RedactTextOrJson(value.GetRawText()), DocumentOptions);
        // The clone keeps the element usable after the document is disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The order of the cases matters: string is matched before IEnumerable, the generic key-value
    /// form before IDictionary, and byte[] is kept out of enumeration so it reaches serialization
    /// as a Base64 string.
    /// </summary>
    private static void Inspect(object? value, HashSet<string> kinds, ScanBudget budget, int depth)
    {
        // Every node is charged one item, including primitives that are then skipped.
        if (value is null || !budget.Enter(depth, kinds))
        {
            return;
        }

        switch (value)
        {
            case string text:
                InspectString(text, kinds, budget, depth + 1);
                return;
            case JsonElement element:
                InspectJson(element, kinds, budget, depth + 1, resourceContents: false);
                return;
            case JsonDocument document:
                InspectJson(document.RootElement, kinds, budget, depth + 1, resourceContents: false);
                return;
            // Matches Dictionary<string, object?>, but not Dictionary<string, string>, which falls
            // through to IDictionary. Each pair is charged an extra item before its key is
            // scanned, its value is checked as an assignment to that key, and the value is walked.
            case IEnumerable<KeyValuePair<string, object?>> bindings:
                foreach (KeyValuePair<string, object?> binding in bindings)
                {
                    if (!budget.Enter(depth + 1, kinds))
                    {
                        break;
                    }

                    InspectString(binding.Key, kinds, budget, depth + 1);
                    InspectAssignment(binding.Key, binding.Value, kinds, budget, depth + 1);
                    Inspect(binding.Value, kinds, budget, depth + 1);
                    if (budget.Exhausted)
                    {
                        break;
                    }
                }
                return;
            // Keys can be any object: each one is walked as a value, and its ToString result
            // serves as the assignment name.
            case IDictionary dictionary:
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (!budget.Enter(depth + 1, kinds))
                    {
                        break;
                    }

                    Inspect(entry.Key, kinds, budget, depth + 1);
                    InspectAssignment(entry.Key?.ToString(), entry.Value, kinds, budget, depth + 1);
                    Inspect(entry.Value, kinds, budget, depth + 1);
                    if (budget.Exhausted)
                    {
                        break;
                    }
                }
                return;
            // Items are charged by the recursive call's own Enter, and the Exhausted check stops
            // the enumeration early.
            case IEnumerable enumerable when value is not byte[]:
                foreach (object? item in enumerable)
                {
                    Inspect(item, kinds, budget, depth + 1);
                    if (budget.Exhausted)
                    {
                        break;
                    }
                }
                return;
            // These types hold no text to scan, so they are skipped rather than serialized.
            case char or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or DateTime or DateTimeOffset or Guid or Enum:
                return;
        }

        try
        {
            // Serialization uses the runtime type and the same depth limit, so cyclic graphs and
            // very deep graphs throw JsonException and are recorded as opaque.
            JsonElement serialized = JsonSerializer.SerializeToElement(value, value.GetType(), new JsonSerializerOptions { MaxDepth = MaxDepth });
            InspectJson(serialized, kinds, budget, depth + 1, resourceContents: false);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            // A domain object is not guaranteed to define a bounded structured
            // representation. Using an identity-level marker avoids copying
            // caller payloads and lets the caller fail closed.
            kinds.Add(OpaqueKind);
        }
    }

    /// <summary>
    /// resourceContents is true only for the object directly under "resource" in a type "resource"
    /// object; every child call resets it to false.
    /// </summary>
    private static void InspectJson(JsonElement element, HashSet<string> kinds, ScanBudget budget, int depth, bool resourceContents)
    {
        if (!budget.Enter(depth, kinds))
        {
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                InspectString(element.GetString(), kinds, budget, depth + 1);
                return;
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    InspectJson(item, kinds, budget, depth + 1, false);
                    if (budget.Exhausted)
                    {
                        return;
                    }
                }
                return;
            case JsonValueKind.Object:
                // The type is read once per object and decides both the resource special case and
                // the encoded-payload check.
                string? contentType = ReadStringProperty(element, "type");
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // Property names are scanned as text and charged to the character budget.
                    AddKinds(property.Name, kinds, budget);
                    // assigned-secret is added only when the value is not already a
                    // high-confidence secret; the value itself is still walked below, so its own
                    // match kinds come from there.
                    if (property.Value.ValueKind == JsonValueKind.String &&
                        SensitiveValueDetector.IsSensitiveAssignment(property.Name, property.Value.GetString()) &&
                        !SensitiveValueDetector.ContainsHighConfidenceSecret(property.Value.GetString()))
                    {
                        kinds.Add("assigned-secret");
                    }

                    // The nested resource object is walked with resourceContents set, so that its
                    // "blob" property is handled as an encoded payload.
                    if (string.Equals(contentType, "resource", StringComparison.OrdinalIgnoreCase) && property.NameEquals("resource") &&
                        property.Value.ValueKind == JsonValueKind.Object)
                    {
                        InspectJson(property.Value, kinds, budget, depth + 1, resourceContents: true);
                        continue;
                    }

                    if (!TryInspectEncodedPayload(element, property, contentType, resourceContents, kinds, budget, depth + 1))
                    {
                        InspectJson(property.Value, kinds, budget, depth + 1, resourceContents: false);
                    }

                    if (budget.Exhausted)
                    {
                        return;
                    }
                }
                return;
        }
    }

    /// <summary>
    /// Returns true when it has handled the property, even if it only added a marker, and false
    /// when the property is not an image, audio or resource payload slot. For example,
    /// {"type":"resource","resource":{"mimeType":"text/plain","blob":"aGVsbG8="}} decodes to
    /// "hello" and inspects that text.
    /// </summary>
    private static bool TryInspectEncodedPayload(
        JsonElement owner,
        JsonProperty property,
        string? contentType,
        bool resourceContents,
        HashSet<string> kinds,
        ScanBudget budget,
        int depth)
    {
        bool mediaData = property.NameEquals("data") &&
            (string.Equals(contentType, "image", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(contentType, "audio", StringComparison.OrdinalIgnoreCase));
        bool resourceBlob = resourceContents && property.NameEquals("blob");
        if (!mediaData && !resourceBlob)
        {
            return false;
        }

        string? mediaType = ReadStringProperty(owner, "mimeType");
        // A non-string value or a mismatched mime type adds the envelope marker, and the value is
        // then walked like any other value.
        if (property.Value.ValueKind != JsonValueKind.String ||
            !IsExpectedMediaType(contentType, mediaType, resourceBlob))
        {
            kinds.Add(InvalidEnvelopeKind);
            InspectJson(property.Value, kinds, budget, depth + 1, false);
            return true;
        }

        string encoded = property.Value.GetString() ?? string.Empty;
        if (encoded.Length > MaxBinaryBase64Characters)
        {
            budget.Exhaust(kinds);
            return true;
        }

        // Text that is not strict Base64 adds the marker and is scanned as ordinary text.
        if (!IsStrictBase64(encoded))
        {
            kinds.Add(InvalidEnvelopeKind);
            InspectString(encoded, kinds, budget, depth + 1);
            return true;
        }

        // Non-textual payloads pass as valid without being decoded or scanned.
        if (IsTextualMediaType(mediaType))
        {
            // A blob that is too large or not valid UTF-8 gets only the marker; its content is not
            // scanned.
            if (!TryDecodeTextBlob(encoded, out string decoded))
            {
                kinds.Add(InvalidEnvelopeKind);
                return true;
            }
            InspectString(decoded, kinds, budget, depth + 1);
        }

        return true;
    }

    /// <summary>
    /// The full length is charged before any parsing. JSON-looking text that parses is walked as
    /// JSON, and raw-text detection is skipped.
    /// </summary>
    private static void InspectString(string? text, HashSet<string> kinds, ScanBudget budget, int depth)
    {
        if (string.IsNullOrEmpty(text) || !budget.ConsumeCharacters(text.Length, kinds))
        {
            return;
        }

        ReadOnlySpan<char> trimmed = text.AsSpan().TrimStart();
        if (trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '['))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text, DocumentOptions);
                InspectJson(document.RootElement, kinds, budget, depth + 1, false);
                return;
            }
            catch (JsonException)
            {
                // Text that is too deep adds the budget marker without exhausting the budget, so
                // the rest of the walk continues.
                if (ExceedsStructuralDepth(text, MaxDepth))
                {
                    kinds.Add(BudgetKind);
                    return;
                }
            }
        }

        // Malformed JSON falls through to plain-text detection; the characters were already
        // charged above.
        AddKindsWithoutBudget(text, kinds);
    }

    /// <summary>
    /// Only string values and JSON string values are checked; any other value returns before the
    /// budget is charged.
    /// </summary>
    private static void InspectAssignment(string? name, object? value, HashSet<string> kinds, ScanBudget budget, int depth)
    {
        string? assignedValue = value switch
        {
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            _ => null
        };

        if (assignedValue is null || !budget.Enter(depth, kinds))
        {
            return;
        }

        if (SensitiveValueDetector.IsSensitiveAssignment(name, assignedValue) &&
            !SensitiveValueDetector.ContainsHighConfidenceSecret(assignedValue))
        {
            kinds.Add("assigned-secret");
        }
    }

    /// <summary>
    /// Redaction counterpart of InspectJson. It passes no kind set to the budget, so exhaustion
    /// surfaces only as InspectionBudgetException, which RedactTextOrJson catches.
    /// </summary>
    private static void WriteRedactedJson(
        JsonElement element,
        Utf8JsonWriter writer,
        ScanBudget budget,
        int depth,
        bool resourceContents)
    {
        if (!budget.Enter(depth, null))
        {
            throw new InspectionBudgetException();
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                string? contentType = ReadStringProperty(element, "type");
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    // Property names are redacted too, so a secret used as a key does not survive
                    // in the output.
                    writer.WritePropertyName(SensitiveValueDetector.Redact(property.Name));
                    // Unlike inspection, a sensitive assignment replaces the whole value, whether
                    // or not the value is also a high-confidence secret.
                    if (property.Value.ValueKind == JsonValueKind.String &&
                        SensitiveValueDetector.IsSensitiveAssignment(property.Name, property.Value.GetString()))
                    {
                        writer.WriteStringValue("[REDACTED:assigned-secret]");
                        continue;
                    }

                    if (string.Equals(contentType, "resource", StringComparison.OrdinalIgnoreCase) &&
                        property.NameEquals("resource") && property.Value.ValueKind == JsonValueKind.Object)
                    {
                        WriteRedactedJson(property.Value, writer, budget, depth + 1, true);
                        continue;
                    }

                    if (!TryWriteEncodedPayload(element, property, contentType, resourceContents, writer, budget, depth + 1))
                    {
                        WriteRedactedJson(property.Value, writer, budget, depth + 1, false);
                    }
                }
                writer.WriteEndObject();
                return;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                // No Exhausted check is needed here, because Enter throws as soon as the budget
                // runs out.
                foreach (JsonElement item in element.EnumerateArray())
                {
                    WriteRedactedJson(item, writer, budget, depth + 1, false);
                }
                writer.WriteEndArray();
                return;
            case JsonValueKind.String:
                string raw = element.GetString() ?? string.Empty;
                if (!budget.ConsumeCharacters(raw.Length, null))
                {
                    // The serialized JSON cannot grow beyond its original
                    // size. Once the copy allowance is exhausted, fail closed
                    // instead of materializing regex and Base64 expansions.
                    throw new InspectionBudgetException();
                }

                writer.WriteStringValue(SensitiveValueDetector.Redact(raw));
                return;
            // Numbers, true, false and null are copied verbatim.
            default:
                element.WriteTo(writer);
                return;
        }
    }

    /// <summary>
    /// Mirrors TryInspectEncodedPayload, with three differences: invalid envelopes become a
    /// placeholder, binary payloads are copied unchanged, and textual payloads are decoded,
    /// redacted and re-encoded.
    /// </summary>
    private static bool TryWriteEncodedPayload(
        JsonElement owner,
        JsonProperty property,
        string? contentType,
        bool resourceContents,
        Utf8JsonWriter writer,
        ScanBudget budget,
        int depth)
    {
        bool mediaData = property.NameEquals("data") &&
            (string.Equals(contentType, "image", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(contentType, "audio", StringComparison.OrdinalIgnoreCase));
        bool resourceBlob = resourceContents && property.NameEquals("blob");
        if (!mediaData && !resourceBlob)
        {
            return false;
        }

        string? mediaType = ReadStringProperty(owner, "mimeType");
        if (property.Value.ValueKind != JsonValueKind.String ||
            !IsExpectedMediaType(contentType, mediaType, resourceBlob))
        {
            // Do not copy arbitrary attacker-controlled content into the
            // redaction result just to discover whether it is secret-shaped.
            writer.WriteStringValue("[REDACTED:invalid-binary-envelope]");
            return true;
        }

        string encoded = property.Value.GetString() ?? string.Empty;
        // Throwing makes the outer RedactTextOrJson return its budget placeholder for the whole
        // document.
        if (encoded.Length > MaxBinaryBase64Characters)
        {
            throw new InspectionBudgetException();
        }

        if (!IsStrictBase64(encoded))
        {
            writer.WriteStringValue("[REDACTED:invalid-binary-envelope]");
            return true;
        }

        if (!IsTextualMediaType(mediaType))
        {
            property.Value.WriteTo(writer);
            return true;
        }

        if (!TryDecodeTextBlob(encoded, out string decoded))
        {
            writer.WriteStringValue("[REDACTED:invalid-binary-envelope]");
            return true;
        }

        // The decoded text is charged to the outer budget before the nested RedactTextOrJson call,
        // which creates its own fresh budget.
        if (!budget.ConsumeCharacters(decoded.Length, null))
        {
            throw new InspectionBudgetException();
        }

        string redacted = RedactTextOrJson(decoded);
        // Example: "aGVsbG8=" with text/plain decodes to "hello", is redacted, and the result is
        // written back as Base64.
        writer.WriteStringValue(Convert.ToBase64String(StrictUtf8.GetBytes(redacted)));
        return true;
    }

    /// <summary>
    /// Returns null when the element is not an object, when the property is missing or when it is
    /// not a string.
    /// </summary>
    private static string? ReadStringProperty(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(name, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    /// <summary>
    /// Parameters after ';' are dropped, so "image/png; q=1" compares as "image/png". Resource
    /// blobs only need a type containing '/', while image and audio payloads need a matching
    /// prefix; any other content type is rejected.
    /// </summary>
    private static bool IsExpectedMediaType(string? contentType, string? mediaType, bool resourceBlob)
    {
        if (string.IsNullOrWhiteSpace(mediaType)) return false;
        string declared = mediaType.Split(';', 2)[0].Trim();
        if (resourceBlob) return declared.Contains('/', StringComparison.Ordinal);
        if (string.Equals(contentType, "image", StringComparison.OrdinalIgnoreCase))
            return declared.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        return string.Equals(contentType, "audio", StringComparison.OrdinalIgnoreCase) &&
            declared.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides which payloads are decoded as UTF-8 text; suffix matches cover types such as
    /// "application/ld+json".
    /// </summary>
    private static bool IsTextualMediaType(string? mediaType)
    {
        if (string.IsNullOrWhiteSpace(mediaType)) return false;
        string type = mediaType.Split(';', 2)[0].Trim();
        return type.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("application/xml", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("application/javascript", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("application/x-javascript", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("application/yaml", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("application/x-yaml", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase) ||
            type.EndsWith("+json", StringComparison.OrdinalIgnoreCase) ||
            type.EndsWith("+xml", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryDecodeTextBlob(string encoded, out string decoded)
    {
        decoded = string.Empty;

        // Rejects long strings before allocating; 1,398,104 characters can still decode to
        // 1,048,578 bytes, which the byte check below rejects.
        int maxBase64Length = checked(((MaxTextBlobBytes + 2) / 3) * 4);
        if (encoded.Length > maxBase64Length)
        {
            return false;
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(encoded);
            if (bytes.Length > MaxTextBlobBytes)
            {
                return false;
            }
            // The strict encoding throws DecoderFallbackException on invalid UTF-8, and that
            // exception is turned into false.
            decoded = StrictUtf8.GetString(bytes);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only the standard alphabet, with no whitespace or URL-safe characters, a length that
    /// is a multiple of 4, and at most two '=' characters in the last two positions. "QQ==" passes,
    /// "Q=Q=" fails because '=' appears at index 1, and "QQ=A" fails on the 'A' after padding.
    /// </summary>
    private static bool IsStrictBase64(string value)
    {
        if (value.Length == 0 || value.Length % 4 != 0)
        {
            return false;
        }

        bool sawPadding = false;
        int padding = 0;
        for (int index = 0; index < value.Length; index++)
        {
            char current = value[index];
            if (current == '=')
            {
                sawPadding = true;
                padding++;
                if (padding > 2 || index < value.Length - 2)
                {
                    return false;
                }
                continue;
            }

            bool valid = sawPadding
                ? false
                : current is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/';
            if (!valid)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An approximate nesting scan that ignores brackets inside quoted strings and escaped
    /// characters; a stray closer never pushes the depth below zero. With a maximum of 48, the 49th
    /// unclosed '[' returns true.
    /// </summary>
    private static bool ExceedsStructuralDepth(string value, int maximum)
    {
        int depth = 0;
        bool quoted = false;
        bool escaped = false;
        foreach (char character in value)
        {
            if (quoted)
            {
                if (escaped) escaped = false;
                else if (character == '\\') escaped = true;
                else if (character == '"') quoted = false;
                continue;
            }

            if (character == '"') quoted = true;
            else if (character is '{' or '[') { if (++depth > maximum) return true; }
            else if (character is '}' or ']') depth = Math.Max(0, depth - 1);
        }

        return false;
    }

    /// <summary>
    /// Charged variant, used for property names that have not already been paid for.
    /// </summary>
    private static void AddKinds(string? text, HashSet<string> kinds, ScanBudget budget)
    {
        if (string.IsNullOrEmpty(text) || !budget.ConsumeCharacters(text.Length, kinds))
        {
            return;
        }

        AddKindsWithoutBudget(text, kinds);
    }

    /// <summary>
    /// The set removes duplicates, so repeated matches of one kind add a single label.
    /// </summary>
    private static void AddKindsWithoutBudget(string text, HashSet<string> kinds)
    {
        foreach (SensitiveValueDetector.Match match in SensitiveValueDetector.Detect(text))
        {
            kinds.Add(match.Kind);
        }
    }

    // The counters intentionally fail closed instead of scanning an unbounded
    // payload. Copies made by LINQ/String operations are charged against a
    // separate budget so small JSON with enormous decoded content cannot evade
    // the item counter through amplification.
    private sealed class ScanBudget
    {
        /// <summary>
        /// Number of Enter calls that passed the depth check.
        /// </summary>
        private int _items;
        private int _characters;

        /// <summary>
        /// Once set, this stays set, and every later Enter and ConsumeCharacters call returns
        /// false.
        /// </summary>
        public bool Exhausted { get; private set; }

        public bool Enter(int depth, HashSet<string>? kinds)
        {
            if (Exhausted)
            {
                return false;
            }

            // Short-circuiting means a depth overrun exhausts the budget without counting an item;
            // the 100,001st counted call exhausts it.
            if (depth > MaxDepth || ++_items > MaxItems)
            {
                Exhaust(kinds);
                return false;
            }
            return true;
        }

        public bool ConsumeCharacters(int count, HashSet<string>? kinds)
        {
            if (Exhausted)
            {
                return false;
            }

            // Comparing against MaxInspectedCharacters minus count avoids int overflow. With
            // 7,999,990 characters used, a count of 20 fails because 7,999,990 > 7,999,980. A
            // negative count also exhausts the budget.
            if (count < 0 || _characters > MaxInspectedCharacters - count)
            {
                Exhaust(kinds);
                return false;
            }

            _characters += count;
            return true;
        }

        public void Exhaust(HashSet<string>? kinds)
        {
            Exhausted = true;
            // kinds is null during redaction, where exhaustion is reported by exception instead.
            kinds?.Add(BudgetKind);
        }
    }

    /// <summary>
    /// Thrown only by the redaction walk and caught in RedactTextOrJson; a nested RedactTextOrJson
    /// call for a decoded blob catches its own.
    /// </summary>
    private sealed class InspectionBudgetException : Exception;
}
