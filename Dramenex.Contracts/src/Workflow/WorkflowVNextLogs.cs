/*
 * Defines the allowed vocabularies and size limits for workflow execution logs. It provides three
 * groups of operations over them: validating persisted log records into a diagnostics list,
 * redacting messages, field objects and free-form JSON, and helpers for paging cursors, page
 * limits and retention. Validation only reports problems. ValidateRecord appends
 * WorkflowDiagnostic errors and leaves the record unchanged. Redaction rebuilds JSON with
 * Utf8JsonWriter through RedactFields, WriteObject and WriteUsage, which share the ref flags
 * stripped and withheld plus a running property count, so a budget spent in one nested object
 * limits what its siblings and parent can still write. ContainsSecret is the common secret test
 * for both paths.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>Execution-history run/node logs, redaction, and query validation.</summary>
public static class WorkflowVNextLogs
{
    /// <summary>
    /// Membership checks are ordinal and case-sensitive, so "Error" or "Info" is reported by
    /// ValidateRecord as an unknown level.
    /// </summary>
    public static readonly IReadOnlySet<string> Levels = new HashSet<string>(StringComparer.Ordinal) {
        "trace", "debug", "information", "warning", "error" };

    /// <summary>
    /// Allowed values of a record's "source" string; ValidateRecord reports anything else as
    /// unknown_log_source.
    /// </summary>
    public static readonly IReadOnlySet<string> Sources = new HashSet<string>(StringComparer.Ordinal) {
        "lifecycle", "log-node" };

    /// <summary>
    /// Every kind returned by EventKindForAttemptState is in this set, so mapped node events pass
    /// the eventKind check in ValidateRecord.
    /// </summary>
    public static readonly IReadOnlySet<string> EventKinds = new HashSet<string>(StringComparer.Ordinal) {
        "run-queued", "run-started", "run-completed", "run-cancelled",
        "node-queued", "node-started", "node-progress", "node-completed", "node-failed", "node-cancelled",
        "retry-scheduled", "wait-scheduled", "wait-due", "human-pending", "human-resolved",
        "trigger-received", "service-health", "log-node" };

    /// <summary>
    /// These five states are a subset of those EventKindForAttemptState maps, and each maps to its
    /// own event kind.
    /// </summary>
    public static readonly IReadOnlySet<string> ActiveAttemptStates = new HashSet<string>(StringComparer.Ordinal) {
        "queued", "running", "waiting", "retry-scheduled", "awaiting-human-input" };

    /// <summary>
    /// Length in chars for the trimmed message in RedactMessage; longer messages are cut, not
    /// rejected.
    /// </summary>
    public const int MaxMessageLength = 2000;
    /// <summary>
    /// Applies to the serialized UTF-8 size of each object that RedactFields or WriteObject builds;
    /// an oversized object is dropped whole and marked withheld.
    /// </summary>
    public const int MaxFieldsBytes = 4000;
    /// <summary>
    /// Budget of written properties shared across all nesting levels of one redaction through the
    /// ref count, so nested input, output and usage entries use it up too.
    /// </summary>
    public const int MaxFieldsCount = 32;
    /// <summary>
    /// Length in chars at which string values kept by redaction are cut.
    /// </summary>
    public const int MaxFieldValueLength = 500;
    public const int PageDefaultLimit = 50;
    public const int PageMaxLimit = 200;
    public const int RateLimitPerRun = 200;
    public const int RateWindowMs = 60_000;
    /// <summary>
    /// RetentionExpiresAt converts this day count to milliseconds and adds it.
    /// </summary>
    public const int RetentionDays = 14;
    public const string DefaultApplicationId = "app.dramenex-workflow-designer";
    /// <summary>
    /// ContainsSecret tests for this exact value with an ordinal match before any other check.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2018canaryNEVER";
    public const string CursorPrefix = "wlogcur_";

    /// <summary>Map a node attempt state transition to an execution-history event kind.</summary>
    public static string EventKindForAttemptState(string state) => state switch {
        "queued" => "node-queued",
        "running" => "node-started",
        "waiting" => "wait-scheduled",
        "retry-scheduled" => "retry-scheduled",
        "awaiting-human-input" => "human-pending",
        "succeeded" => "node-completed",
        "failed" => "node-failed",
        "cancelled" => "node-cancelled",
        "timed-out" => "node-failed",
        "denied" => "node-failed",
        "skipped" => "node-completed",
        "outcome-unknown" => "node-failed",
        _ => "node-progress",
    };

    /// <summary>Encode a stable cursor from createdAt + id.</summary>
    public static string EncodeCursor(long createdAt, string id) =>
        $"{CursorPrefix}{createdAt}:{id}";

    /// <summary>Decode a cursor; returns false on DoS-shaped input.</summary>
    public static bool TryDecodeCursor(string? cursor, out long createdAt, out string id)
    {
        // The outs are reset first, so every false return leaves createdAt 0 and id empty.
        createdAt = 0; id = "";
        // Only cursors that start with the prefix, compared ordinally, are considered;
        // EncodeCursor(1700, "run1") gives "wlogcur_1700:run1".
        if (string.IsNullOrWhiteSpace(cursor) || !cursor.StartsWith(CursorPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        var rest = cursor[CursorPrefix.Length..];
        // The first colon splits the two parts, so ids that contain colons survive:
        // "wlogcur_5:a:b" decodes to 5 and "a:b".
        var idx = rest.IndexOf(':');
        // An idx of 0 means an empty timestamp and -1 means no separator; both are rejected.
        if (idx <= 0) return false;
        // Anything long.TryParse refuses, including out-of-range values, fails the whole cursor.
        if (!long.TryParse(rest[..idx], out createdAt)) return false;
        id = rest[(idx + 1)..];
        // A cursor that ends right after the colon has an empty id and is rejected.
        return id.Length > 0;
    }

    /// <summary>Validate a persisted log record (shape, level, source, redaction).</summary>
    public static void ValidateRecord(
        JsonElement document,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Presence alone triggers the source check, so even an executionSourceKind of null or a
        // number is reported by ValidateExecutionSource as unsupported.
        if (document.TryGetProperty("executionSourceKind", out _))
        {
            ValidateExecutionSource(document, path, diagnostics);
        }

        // StringProp yields null for missing or non-string values, so the level, source and
        // eventKind checks below judge only string values and skip the rest silently.
        var level = StringProp(document, "level");
        if (level is not null && !Levels.Contains(level))
        {
            diagnostics.Add(Error("unknown_log_level", $"Unknown log level '{level}'.", path + "/level"));
        }

        var source = StringProp(document, "source");
        if (source is not null && !Sources.Contains(source))
        {
            diagnostics.Add(Error("unknown_log_source", $"Unknown log source '{source}'.", path + "/source"));
        }

        var eventKind = StringProp(document, "eventKind");
        if (eventKind is not null && !EventKinds.Contains(eventKind))
        {
            diagnostics.Add(Error("unknown_log_event_kind", $"Unknown log eventKind '{eventKind}'.", path + "/eventKind"));
        }

        // The message is scanned whole by ContainsSecret, and markers match as substrings, so a
        // message that merely says "tokens" is reported too.
        var message = StringProp(document, "message");
        if (message is not null && ContainsSecret(message))
        {
            diagnostics.Add(Error("secret_in_log", "Log messages cannot contain secrets or protected material.", path + "/message"));
        }

        // Only string field values are scanned; numbers, arrays and nested objects under fields
        // pass without a check here.
        if (document.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in fields.EnumerateObject())
            {
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || ContainsSecret(property.Name))
                {
                    diagnostics.Add(Error("secret_in_log", $"'{property.Name}' cannot appear on a log record.", path + "/fields/" + property.Name));
                    // A forbidden name already yields a diagnostic, so its value is not inspected,
                    // giving one error per field.
                    continue;
                }
                if (property.Value.ValueKind == JsonValueKind.String && ContainsSecret(property.Value.GetString()))
                {
                    diagnostics.Add(Error("secret_in_log", "Log fields cannot contain secrets or protected material.", path + "/fields/" + property.Name));
                }
            }
        }
    }

    /// <summary>Redact a message + fields before persistence or wire serialization.</summary>
    public static WorkflowVNextLogRedaction Redact(string? message, JsonElement? fields)
    {
        var stripped = false;
        var withheld = false;
        // The message is handled first, then the fields, and both write into the same two flags.
        var cleanMessage = RedactMessage(message, ref stripped, ref withheld);
        var cleanFields = RedactFields(fields, ref stripped, ref withheld);

        // withheld outranks stripped: a secret in the message sets both and yields "withheld",
        // while only dropping a field gives "redacted".
        var state = withheld ? "withheld" : stripped ? "redacted" : "none-required";
        return new WorkflowVNextLogRedaction(cleanMessage, cleanFields, state);
    }

    /// <summary>Redact a free-form JSON value before persistence or trace/evidence export.</summary>
    public static JsonElement? RedactJson(JsonElement? value)
    {
        // A missing value gives null; a present non-object value also ends as null through
        // RedactSnapshot.
        if (!value.HasValue)
        {
            return null;
        }
        return RedactSnapshot(value);
    }

    /// <summary>Remove sensitive keys and secret-shaped values from store-owned JSON snapshots.</summary>
    public static JsonElement? RedactSnapshot(JsonElement? value)
    {
        // Only objects are kept; a top-level array, string or number gives null.
        if (value is not { ValueKind: JsonValueKind.Object } obj)
        {
            return null;
        }
        var stripped = false;
        var withheld = false;
        var count = 0;
        // Starts at depth 0, so nested objects are kept two levels down and deeper objects are
        // dropped; the flags are local and discarded, so callers see only the cleaned element.
        return WriteObject(obj, 0, ref stripped, ref withheld, ref count);
    }

    public static bool ContainsSecret(string? value)
    {
        // Null, empty and whitespace-only strings are never treated as secrets.
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        // The markers are lowercase, so lowercasing the input makes the substring test
        // case-insensitive: "X-Authorization" and "PASSWORD" both match.
        var lower = value.ToLowerInvariant();
        foreach (var marker in ForbiddenSubstrings)
        {
            if (lower.Contains(marker, StringComparison.Ordinal)) return true;
        }
        // The regex runs on the original value and ignores case itself.
        return SecretShape.IsMatch(value);
    }

    public static int ClampLimit(int? limit)
    {
        // Null, zero and negative limits fall back to 50; 500 becomes 200, and 120 is kept.
        if (limit is null or <= 0) return PageDefaultLimit;
        return Math.Min(limit.Value, PageMaxLimit);
    }

    /// <summary>
    /// Adds 14 × 86,400,000 = 1,209,600,000 ms, so createdAt is taken in milliseconds; the 24L
    /// literal makes the product a long.
    /// </summary>
    public static long RetentionExpiresAt(long createdAt) => createdAt + RetentionDays * 24L * 60 * 60 * 1000;

    private static string? RedactMessage(string? message, ref bool stripped, ref bool withheld)
    {
        // A null or blank message is replaced and sets only withheld, so Redact reports "withheld"
        // although nothing was stripped.
        if (string.IsNullOrWhiteSpace(message))
        {
            withheld = true;
            return "[redacted]";
        }
        // Trimming happens before the scan and the cut, so MaxMessageLength applies to the trimmed
        // text.
        var clean = message.Trim();
        if (ContainsSecret(clean))
        {
            // A secret anywhere replaces the whole message rather than masking only the matched
            // part.
            stripped = withheld = true;
            return "[redacted]";
        }
        return Truncate(clean, MaxMessageLength);
    }

    private static JsonElement? RedactFields(JsonElement? fields, ref bool stripped, ref bool withheld)
    {
        // Non-object fields, including arrays and absent values, give null without setting any
        // flag.
        if (fields is not { ValueKind: JsonValueKind.Object } obj)
        {
            return null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            var count = 0;
            foreach (var property in obj.EnumerateObject())
            {
                // Once count reaches MaxFieldsCount, this and all remaining properties are dropped
                // and the result is flagged stripped.
                if (count >= MaxFieldsCount)
                {
                    stripped = true;
                    break;
                }
                // Names are screened before values, so a property named "apiKey" is dropped
                // whatever it holds.
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || ContainsSecret(property.Name))
                {
                    stripped = true;
                    continue;
                }
                // Only "input" and "output" objects may keep nested structure. They start at depth
                // 1, so one more object level inside them survives, and their inner properties
                // count against the shared budget, plus one for the wrapper key.
                if (property.Name is "input" or "output" && property.Value.ValueKind == JsonValueKind.Object)
                {
                    var nested = WriteObject(property.Value, 1, ref stripped, ref withheld, ref count);
                    // A null result means the object was empty after redaction or over the byte
                    // budget; either way the key is left out.
                    if (nested is null)
                    {
                        stripped = true;
                        continue;
                    }
                    writer.WritePropertyName(property.Name);
                    nested.Value.WriteTo(writer);
                    count += 1;
                    continue;
                }
                // usage is validated by WriteUsage instead of string scanning; ContainsSecret
                // would flag a "unit" value of "tokens" because it contains the marker "token".
                if (property.Name == "usage" && property.Value.ValueKind == JsonValueKind.Object)
                {
                    var usage = WriteUsage(property.Value, ref stripped, ref withheld, ref count);
                    if (usage is null)
                    {
                        stripped = true;
                        continue;
                    }
                    writer.WritePropertyName("usage");
                    usage.Value.WriteTo(writer);
                    count += 1;
                    continue;
                }
                switch (property.Value.ValueKind)
                {
                    // Any other array or object is dropped whole, not redacted piecewise.
                    case JsonValueKind.Array or JsonValueKind.Object:
                        stripped = true;
                        break;
                    case JsonValueKind.String:
                        var text = property.Value.GetString();
                        // A string with a secret loses its whole property; the key is not kept
                        // with a masked value.
                        if (ContainsSecret(text))
                        {
                            stripped = true;
                        }
                        else
                        {
                            writer.WriteString(property.Name, Truncate(text ?? "", MaxFieldValueLength));
                            count += 1;
                        }
                        break;
                    // Scalars carry no text to scan, so they are copied unchanged.
                    case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null:
                        writer.WritePropertyName(property.Name);
                        property.Value.WriteTo(writer);
                        count += 1;
                        break;
                    default:
                        stripped = true;
                        break;
                }
            }
            writer.WriteEndObject();
        }

        var bytes = stream.ToArray();
        // The byte limit is checked after the whole object is built, so one oversized value costs
        // every field and marks the result withheld.
        if (bytes.Length > MaxFieldsBytes)
        {
            stripped = true;
            withheld = true;
            return null;
        }

        using var doc = JsonDocument.Parse(bytes);
        // An object left with no properties becomes null. Clone is needed because the returned
        // element must outlive the disposed JsonDocument.
        return doc.RootElement.EnumerateObject().Any() ? doc.RootElement.Clone() : null;
    }

    private static JsonElement? WriteUsage(JsonElement usage, ref bool stripped, ref bool withheld, ref int count)
    {
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in usage.EnumerateObject())
        {
            // JSON may repeat a key and EnumerateObject yields each copy, so any repeat rejects
            // the whole usage object.
            if (!properties.TryAdd(property.Name, property.Value))
            {
                stripped = true;
                return null;
            }
        }
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "prompt", "completion", "total", "unit", "estimated", "costUsd",
        };
        // This recursive scan serves only reporting: it decides whether a rejected usage object
        // also counts as withheld.
        static bool ContainsSecretValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => ContainsSecret(value.GetString()),
            JsonValueKind.Object => value.EnumerateObject().Any(property => ContainsSecret(property.Name) || ContainsSecretValue(property.Value)),
            JsonValueKind.Array => value.EnumerateArray().Any(ContainsSecretValue),
            _ => false,
        };
        // Any key outside the allow-list rejects the whole object. withheld is added only when
        // some key or value looks secret, e.g. {"prompt":1,"note":"bearer abc"}.
        if (properties.Keys.Any(name => !allowed.Contains(name)))
        {
            stripped = true;
            withheld |= properties.Any(pair => ContainsSecret(pair.Key) || ContainsSecretValue(pair.Value));
            return null;
        }
        // TryGetDouble plus IsFinite rejects numbers that do not fit a finite double, and
        // negatives are rejected too.
        static bool IsFiniteNonnegativeNumber(JsonElement value) =>
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetDouble(out var number) &&
            double.IsFinite(number) &&
            number >= 0;
        // All keys except costUsd are required; if any one is missing, usage is dropped.
        foreach (var required in new[] { "prompt", "completion", "total", "unit", "estimated" })
        {
            if (!properties.ContainsKey(required))
            {
                stripped = true;
                return null;
            }
        }
        // Passes: {"prompt":10,"completion":5,"total":15,"unit":"tokens","estimated":false}. A
        // total of -1, a unit of "chars" or an estimated of "no" fails.
        var valid =
            IsFiniteNonnegativeNumber(properties["prompt"]) &&
            IsFiniteNonnegativeNumber(properties["completion"]) &&
            IsFiniteNonnegativeNumber(properties["total"]) &&
            (!properties.TryGetValue("costUsd", out var cost) || IsFiniteNonnegativeNumber(cost)) &&
            properties["unit"].ValueKind == JsonValueKind.String &&
            properties["unit"].GetString() == "tokens" &&
            properties["estimated"].ValueKind is JsonValueKind.True or JsonValueKind.False;
        if (!valid)
        {
            stripped = true;
            return null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // Output uses this fixed order whatever the input order, and costUsd is written only
            // when present.
            foreach (var name in new[] { "prompt", "completion", "total", "unit", "estimated", "costUsd" })
            {
                if (properties.TryGetValue(name, out var value))
                {
                    writer.WritePropertyName(name);
                    value.WriteTo(writer);
                    // Each written key adds to the shared count, so 5 or 6 are charged here.
                    count += 1;
                }
            }
            writer.WriteEndObject();
        }
        // Uses > rather than the >= pre-check in RedactFields: with 30 fields already written, a
        // five-key usage brings count to 35 and is dropped and withheld.
        if (count > MaxFieldsCount)
        {
            stripped = true;
            withheld = true;
            return null;
        }
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Redact store-owned JSON with an explicit byte and cardinality budget.
    /// </summary>
    private static JsonElement? WriteObject(
        JsonElement obj,
        int depth,
        ref bool stripped,
        ref bool withheld,
        ref int count)
    {
        // Bounds recursion depth. RedactSnapshot starts at 0 and RedactFields at 1.
        if (depth > 2)
        {
            stripped = true;
            return null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var property in obj.EnumerateObject())
            {
                // count is shared with the caller and sibling objects, so a full budget here also
                // stops the enclosing loops.
                if (count >= MaxFieldsCount)
                {
                    stripped = true;
                    break;
                }

                if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || ContainsSecret(property.Name))
                {
                    stripped = true;
                    continue;
                }

                // Strings are screened and cut to MaxFieldValueLength, the same way RedactFields
                // treats top-level string fields.
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    var text = property.Value.GetString();
                    if (ContainsSecret(text))
                    {
                        stripped = true;
                        continue;
                    }
                    writer.WriteString(property.Name, Truncate(text ?? "", MaxFieldValueLength));
                    count += 1;
                    continue;
                }

                switch (property.Value.ValueKind)
                {
                    case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null:
                        writer.WritePropertyName(property.Name);
                        property.Value.WriteTo(writer);
                        count += 1;
                        break;
                    // Nested objects are followed only below depth 2. At depth 2 they fall to
                    // default and are dropped, as are arrays at every depth.
                    case JsonValueKind.Object when depth < 2:
                        var nested = WriteObject(property.Value, depth + 1, ref stripped, ref withheld, ref count);
                        // Empty or oversized children are omitted from the parent.
                        if (nested is null)
                        {
                            stripped = true;
                            break;
                        }
                        writer.WritePropertyName(property.Name);
                        nested.Value.WriteTo(writer);
                        count += 1;
                        break;
                    default:
                        stripped = true;
                        break;
                }
            }
            writer.WriteEndObject();
        }

        var bytes = stream.ToArray();
        // Each level checks its own serialized size, so children that fit can still push their
        // parent past 4000 bytes, dropping the parent and everything in it.
        if (bytes.Length > MaxFieldsBytes)
        {
            stripped = true;
            withheld = true;
            return null;
        }

        using var doc = JsonDocument.Parse(bytes);
        // An emptied object returns null so that the caller omits its key.
        return doc.RootElement.EnumerateObject().Any() ? doc.RootElement.Clone() : null;
    }

    /// <summary>
    /// Cuts by UTF-16 char count, not by bytes.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Missing or non-string properties read as null.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) =>
        document.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static void ValidateExecutionSource(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Published ids may be up to 200 chars; draft snapshot ids are limited to 64 further down.
        const int MaximumSourceIdLength = 200;
        var sourceKind = StringProp(document, "executionSourceKind");
        var sourceId = StringProp(document, "executionSourceId");
        if (sourceKind == "published-version")
        {
            var versionId = StringProp(document, "versionId");
            var instanceId = StringProp(document, "instanceId");
            // Both conditions share one diagnostic: a malformed id and one that differs from
            // versionId, e.g. "wver_a1" vs "wver_b2", report the same error.
            if (!IsSourceId(sourceId, "wver_", MaximumSourceIdLength) || sourceId != versionId)
                diagnostics.Add(Error("invalid_log_execution_source", "Published log records must identify their published version.", path + "/executionSourceId"));
            if (!IsSourceId(versionId, "wver_", MaximumSourceIdLength))
                diagnostics.Add(Error("invalid_log_execution_source", "Published log records must include a published version ID.", path + "/versionId"));
            if (!IsSourceId(instanceId, "winst_", MaximumSourceIdLength))
                diagnostics.Add(Error("invalid_log_execution_source", "Published log records must include a configured instance ID.", path + "/instanceId"));
            // Returning here leaves the final unsupported-kind error for kinds other than the two
            // handled.
            return;
        }
        if (sourceKind == "draft-snapshot")
        {
            if (!IsSourceId(sourceId, "wdsnap_", 64))
                diagnostics.Add(Error("invalid_log_execution_source", "Draft log records must identify their immutable snapshot.", path + "/executionSourceId"));
            // An explicit JSON null counts the same as leaving the property out.
            if (!IsNullOrOmitted(document, "versionId"))
                diagnostics.Add(Error("invalid_log_execution_source", "Draft log records cannot carry a published version ID.", path + "/versionId"));
            if (!IsNullOrOmitted(document, "instanceId"))
                diagnostics.Add(Error("invalid_log_execution_source", "Draft log records cannot carry a published instance ID.", path + "/instanceId"));
            return;
        }
        // Reached for any other kind, including a non-string or null executionSourceKind.
        diagnostics.Add(Error("invalid_log_execution_source", "Log records require a supported execution source kind.", path + "/executionSourceKind"));
    }

    /// <summary>
    /// IsSourceId("wver_abc123", "wver_", 200) is true. "wver_" alone fails the length check, and
    /// "wver_ab-1" fails because only ASCII letters and digits may follow the prefix.
    /// </summary>
    private static bool IsSourceId(string? value, string prefix, int maxLength) =>
        value is not null &&
        value.Length > prefix.Length &&
        value.Length <= maxLength &&
        value.StartsWith(prefix, StringComparison.Ordinal) &&
        value[prefix.Length..].All(char.IsAsciiLetterOrDigit);

    private static bool IsNullOrOmitted(JsonElement document, string name) =>
        !document.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null;

    /// <summary>
    /// Every diagnostic from this class uses severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);

    /// <summary>Credential-shaped substrings that must never appear in a log record.</summary>
    private static readonly string[] ForbiddenSubstrings =
    {
        "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey"
    };

    /// <summary>Known credential shapes (Stripe, GitHub, Slack, PEM private keys, bearer tokens).</summary>
    private static readonly Regex SecretShape = new(
        @"sk_live_[A-Za-z0-9]+|ghp_[A-Za-z0-9]+|github_pat_[A-Za-z0-9_]+|gho_[A-Za-z0-9]+|xox[baprs]-|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\s+[A-Za-z0-9._\-]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

}
