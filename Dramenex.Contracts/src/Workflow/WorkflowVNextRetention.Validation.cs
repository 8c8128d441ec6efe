/*
 * Validates JSON retention documents and does the bound arithmetic for retention policies.
 * ValidateRetention works out from a document's shape whether it is a workflow graph, export, job,
 * legal hold, snapshot or policy. It then hands the document to one matching validator, which adds
 * error diagnostics to the caller's list rather than throwing. Policy bounds are parsed into
 * RetentionBound values per data class, which ReadBounds, LoosensBound and TightenBounds compare
 * and merge against a ceiling. Deny, Allow and TypedError build the decision and error payloads
 * returned to callers.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextRetention
{
    public const string PolicyKind = "retention-policy";
    public const string JobKind = "retention-job";
    public const string SnapshotKind = "retention-snapshot";
    public const string ExportKind = "retention-export";
    public const string LegalHoldKind = "legal-hold";
    public const string EventType = "dramenex.workflow.vnext.retention.updated";
    public const string SecretCanary = "sk_live_dramenex2516canaryNEVER";
    public const string JobPrefix = "wretjob_";
    public const string HoldPrefix = "whold_";
    /// <summary>
    /// Milliseconds in one day: 24 × 60 × 60 × 1000 = 86,400,000.
    /// </summary>
    public const long DayMs = 86_400_000L;
    /// <summary>
    /// Upper limit for retainDays, archiveAfterDays and compactAfterDays in TryParseBound, i.e.
    /// 3650 days.
    /// </summary>
    public const int MaxRetainDays = 3650;
    /// <summary>
    /// Upper limit for a bound's maxCount in TryParseBound.
    /// </summary>
    public const int MaxCount = 1_000_000;
    public const int DefaultJobLimit = 32;

    public static readonly IReadOnlyList<string> Scopes = ["account", "instance"];
    public static readonly IReadOnlyList<string> Sources = ["admin", "instance"];
    public static readonly IReadOnlyList<string> JobKinds = ["purge", "archive", "compact", "export", "reconcile"];
    public static readonly IReadOnlyList<string> JobStatuses = ["running", "completed", "failed", "crashed"];
    public static readonly IReadOnlyList<string> TargetKinds = ["record", "run", "instance", "definition", "account"];
    public static readonly IReadOnlyList<string> HoldReasons = ["audit", "legal", "investigation"];
    public static readonly IReadOnlyList<string> Classes = [
        "run-history", "attempts", "logs", "input-snapshots", "output-snapshots", "state", "waits",
        "receipts", "human-tasks",
    ];
    /// <summary>
    /// Ordinal set used for membership tests, while Classes keeps a fixed order for ReadBounds,
    /// TightenBounds and the missing-bound report.
    /// </summary>
    public static readonly IReadOnlySet<string> ClassSet = new HashSet<string>(Classes, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> ActiveRunStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "queued", "running", "waiting", "retry-scheduled", "awaiting-human-input",
    };
    public static readonly IReadOnlySet<string> ActiveWaitStatuses = new HashSet<string>(StringComparer.Ordinal) { "scheduled", "due" };
    public static readonly IReadOnlySet<string> ActiveHumanStatuses = new HashSet<string>(StringComparer.Ordinal) { "pending" };
    private static readonly string[] BoundFields = ["retainDays", "maxCount", "archiveAfterDays", "compactAfterDays"];
    private static readonly int WaitRetentionDays = 7;

    public static WorkflowVNextRetentionStore CreateStore() => new();

    public static bool IsKind(string kind) =>
        kind == PolicyKind || kind == JobKind || kind == SnapshotKind || kind == ExportKind || kind == LegalHoldKind;

    public static bool IsClass(string? value) => value is not null && ClassSet.Contains(value);

    /// <summary>
    /// Null, empty or whitespace input is never flagged. Otherwise the canary substring is checked
    /// with ordinal comparison before deferring to WorkflowVNextInputs.LooksLikePlaintextSecret.
    /// </summary>
    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        return WorkflowVNextInputs.LooksLikePlaintextSecret(value);
    }

    /// <summary>
    /// Builds a new dictionary on each call covering every entry in Classes. Each entry keeps
    /// archive and compact days at or below retainDays, so the defaults pass ValidatePolicy's
    /// ordering check.
    /// </summary>
    public static IReadOnlyDictionary<string, RetentionBound> DefaultBounds() => new Dictionary<string, RetentionBound>(StringComparer.Ordinal)
    {
        ["run-history"] = new(RetainDays: 90, MaxCount: 10_000, ArchiveAfterDays: 30, CompactAfterDays: 14),
        ["attempts"] = new(90, 100_000, 30, 14),
        ["logs"] = new(14, 100_000, 7, 3),
        ["input-snapshots"] = new(30, 10_000, 14, 7),
        ["output-snapshots"] = new(30, 10_000, 14, 7),
        ["state"] = new(30, 10_000, 14, 7),
        ["waits"] = new(WaitRetentionDays, 10_000, 3, 1),
        ["receipts"] = new(90, 100_000, 30, 14),
        ["human-tasks"] = new(90, 10_000, 30, 14),
    };

    /// <summary>
    /// The error object always reports retryable false and source runtime. path and targetKind are
    /// written only when non-blank, so a null or whitespace argument leaves the key out entirely.
    /// </summary>
    public static JsonElement TypedError(string code, string? path = null, string? targetKind = null)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", CategoryFor(code));
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", false);
            writer.WriteString("source", "runtime");
            writer.WriteString("redaction", "none-required");
            if (!string.IsNullOrWhiteSpace(path)) writer.WriteString("path", path);
            if (!string.IsNullOrWhiteSpace(targetKind)) writer.WriteString("targetKind", targetKind);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Maps error codes to a category. foreign_tenant is authorization, the listed protection and
    /// integrity codes are conflict, and any other code, including unknown ones, falls back to
    /// validation.
    /// </summary>
    private static string CategoryFor(string code) => code switch
    {
        "foreign_tenant" => "authorization",
        "active_work_stranded" or "legal_hold" or "definition_has_protected_instances" or "orphan_reference"
            or "audit_invariant" => "conflict",
        _ => "validation",
    };

    /// <summary>
    /// Checks run in a fixed order: graph, export, job, hold, snapshot, then policy. A document
    /// matching several shapes goes to the first match only; for example, one with both jobId and a
    /// records array plus a redaction string is validated as an export and never as a job.
    /// </summary>
    public static void ValidateRetention(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined || document.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_retention", "Retention document must be an object.", path));
            return;
        }

        // Any one graph marker routes to ValidateGraph: a nodes array, or an executionProfile or
        // trigger property of any JSON kind.
        if (document.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array
            || document.TryGetProperty("executionProfile", out _)
            || document.TryGetProperty("trigger", out _))
        {
            ValidateGraph(document, path, diagnostics);
            return;
        }

        var recordKind = StringProp(document, "recordKind");
        if (recordKind == ExportKind || document.TryGetProperty("records", out _) && document.TryGetProperty("artifact", out _)
            || recordKind == ExportKind)
        {
            // records together with artifact counts as an export only when records is an array;
            // otherwise the document falls through to the later checks.
            if (recordKind == ExportKind || HasRecordsArray(document))
            {
                ValidateExport(document, path, diagnostics);
                return;
            }
        }

        if (recordKind == ExportKind || (HasRecordsArray(document) && StringProp(document, "redaction") is not null))
        {
            ValidateExport(document, path, diagnostics);
            return;
        }

        // Counts as a job if it has a job recordKind or a string jobId. A document with a cursor
        // also counts when its kind is one of JobKinds.
        if (recordKind == JobKind || StringProp(document, "jobId") is not null
            || (document.TryGetProperty("cursor", out _) && JobKinds.Contains(StringProp(document, "kind") ?? "")))
        {
            ValidateJob(document, path, diagnostics);
            return;
        }

        // Without recordKind or holdId, a document counts as a hold only when reason is a known
        // hold reason and targetKind is a string.
        if (recordKind == LegalHoldKind || StringProp(document, "holdId") is not null
            || (HoldReasons.Contains(StringProp(document, "reason") ?? "") && StringProp(document, "targetKind") is not null))
        {
            ValidateHold(document, path, diagnostics);
            return;
        }

        if (recordKind == SnapshotKind)
        {
            // Snapshots get only a recursive secret scan; no other field is checked.
            if (ContainsSecretValue(document)) diagnostics.Add(Error("secret_in_snapshot", "Retention snapshots cannot contain plaintext secrets.", path));
            return;
        }

        var policy = document;
        var policyPath = path;
        // A policy nested under a retention object is validated in place, and its diagnostics get
        // paths under /retention.
        if (document.TryGetProperty("retention", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
        {
            policy = wrapped;
            policyPath = path + "/retention";
        }

        // Reads scope and source from the unwrapped policy, so a wrapper's own scope does not
        // force all classes.
        var requireAll = StringProp(policy, "scope") == "account" || StringProp(policy, "source") == "admin";
        ValidatePolicy(policy, policyPath, diagnostics, requireAll);
    }

    /// <summary>
    /// Returns without a diagnostic when there is no policies object or its retention value is
    /// null. A graph without a retention policy therefore passes here.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        if (!graph.TryGetProperty("policies", out var policies) || policies.ValueKind != JsonValueKind.Object) return;
        if (policies.TryGetProperty("retention", out var policy) && policy.ValueKind != JsonValueKind.Null && policy.ValueKind != JsonValueKind.Undefined)
            ValidatePolicy(policy, path + "/policies/retention", diagnostics);
    }

    /// <summary>
    /// Reports every problem it finds rather than stopping at the first, except when the policy is
    /// not an object or has no bounds object; those two cases return early.
    /// </summary>
    public static void ValidatePolicy(JsonElement policy, string path, List<WorkflowDiagnostic> diagnostics, bool requireAllClasses = false)
    {
        if (policy.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            diagnostics.Add(Error("missing_retention_policy", "A retention policy is required.", path));
            return;
        }

        if (policy.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_retention_policy", "retention policy must be an object.", path));
            return;
        }

        var recordKind = StringProp(policy, "recordKind");
        if (recordKind is not null && recordKind != PolicyKind) diagnostics.Add(Error("unknown_record_kind", "recordKind must be retention-policy.", path + "/recordKind"));
        var scope = StringProp(policy, "scope");
        if (scope is not null && !Scopes.Contains(scope)) diagnostics.Add(Error("unknown_retention_scope", "retention scope must be account or instance.", path + "/scope"));
        var source = StringProp(policy, "source");
        if (source is not null && !Sources.Contains(source)) diagnostics.Add(Error("unknown_retention_source", "retention source must be admin or instance.", path + "/source"));
        // A secret in either instanceId or accountId is reported at the /accountId path.
        if (LooksLikeSecret(StringProp(policy, "accountId")) || LooksLikeSecret(StringProp(policy, "instanceId")))
            diagnostics.Add(Error("secret_in_policy", "Retention identity fields cannot contain secrets.", path + "/accountId"));
        // Both bounds and limits are scanned for secrets, even though only one of them is later
        // parsed as the bound list.
        if ((policy.TryGetProperty("bounds", out var bounds) && ContainsSecretValue(bounds))
            || (policy.TryGetProperty("limits", out var limits) && ContainsSecretValue(limits)))
            diagnostics.Add(Error("secret_in_policy", "Retention bounds cannot contain secrets.", path + "/bounds"));

        if (!TryListedBounds(policy, out var listed))
        {
            diagnostics.Add(Error("missing_retention_bounds", "retention policy.bounds is required.", path + "/bounds"));
            return;
        }

        // All classes are required when the caller asks for them, or when the policy has account
        // scope or an admin source.
        var account = requireAllClasses || scope == "account" || source == "admin";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in listed.EnumerateObject())
        {
            // Unknown class names are reported and not added to seen, so they cannot satisfy the
            // account-policy requirement.
            if (!ClassSet.Contains(entry.Name)) { diagnostics.Add(Error("unknown_retention_class", $"Unknown retention class '{entry.Name}'.", path + "/bounds/" + entry.Name)); continue; }
            // The class is marked seen before its bound is parsed. A malformed bound therefore
            // yields invalid_retention_bound but not also missing_retention_bound.
            seen.Add(entry.Name);
            if (!TryParseBound(entry.Value, out var bound)) { diagnostics.Add(Error("invalid_retention_bound", "Each bound requires retainDays, maxCount, archiveAfterDays, and compactAfterDays.", path + "/bounds/" + entry.Name)); continue; }
            // Equal values are allowed. For example, retainDays 14 with archiveAfterDays 30 is
            // rejected, while 14 and 14 passes.
            if (bound.ArchiveAfterDays > bound.RetainDays || bound.CompactAfterDays > bound.RetainDays)
                diagnostics.Add(Error("invalid_retention_bound", "archiveAfterDays and compactAfterDays cannot exceed retainDays.", path + "/bounds/" + entry.Name));
        }

        if (account)
        {
            // Missing classes are reported one diagnostic each, in Classes order.
            foreach (var required in Classes)
                if (!seen.Contains(required)) diagnostics.Add(Error("missing_retention_bound", $"Account policy requires '{required}'.", path + "/bounds/" + required));
        }
    }

    /// <summary>
    /// Unknown classes and entries that fail TryParseBound are silently dropped. A policy with no
    /// bounds or limits object yields an empty dictionary, and the archive/compact ≤ retain
    /// ordering is not rechecked here.
    /// </summary>
    public static IReadOnlyDictionary<string, RetentionBound> ReadBounds(JsonElement policy)
    {
        var bounds = new Dictionary<string, RetentionBound>(StringComparer.Ordinal);
        if (!TryListedBounds(policy, out var listed)) return bounds;
        foreach (var cls in Classes)
        {
            if (listed.TryGetProperty(cls, out var item) && TryParseBound(item, out var bound)) bounds[cls] = bound;
        }
        return bounds;
    }

    /// <summary>First bound key a candidate weakens (loosens) relative to a ceiling.</summary>
    public static string? LoosensBound(RetentionBound candidate, RetentionBound ceiling)
    {
        // A larger value in any field counts as looser, and equal values do not. Fields are tested
        // in fixed order: for candidate (30, 20000, 14, 7) against ceiling (90, 10000, 30, 14),
        // retainDays passes and the result is maxCount.
        if (candidate.RetainDays > ceiling.RetainDays) return "retainDays";
        if (candidate.MaxCount > ceiling.MaxCount) return "maxCount";
        if (candidate.ArchiveAfterDays > ceiling.ArchiveAfterDays) return "archiveAfterDays";
        if (candidate.CompactAfterDays > ceiling.CompactAfterDays) return "compactAfterDays";
        return null;
    }

    /// <summary>Tightest bounds for every class (classes absent from the ceiling are dropped; classes absent from the request keep the ceiling).</summary>
    public static Dictionary<string, RetentionBound> TightenBounds(
        IReadOnlyDictionary<string, RetentionBound> ceiling,
        IReadOnlyDictionary<string, RetentionBound> requested)
    {
        // Takes the minimum of each field separately, so the result can mix values from both
        // sides. Logs requested (30, 50000, 2, 5) against ceiling (14, 100000, 7, 3) gives (14,
        // 50000, 2, 3). If both inputs keep archive and compact at or below retain, the result
        // does too.
        var effective = new Dictionary<string, RetentionBound>(StringComparer.Ordinal);
        foreach (var cls in Classes)
        {
            if (!ceiling.TryGetValue(cls, out var c)) continue;
            if (requested.TryGetValue(cls, out var r))
            {
                effective[cls] = new RetentionBound(
                    RetainDays: Math.Min(r.RetainDays, c.RetainDays),
                    MaxCount: Math.Min(r.MaxCount, c.MaxCount),
                    ArchiveAfterDays: Math.Min(r.ArchiveAfterDays, c.ArchiveAfterDays),
                    CompactAfterDays: Math.Min(r.CompactAfterDays, c.CompactAfterDays));
            }
            else
            {
                effective[cls] = c;
            }
        }
        return effective;
    }

    /// <summary>
    /// The typed error is built from the same reason code, so a denial's category follows
    /// CategoryFor.
    /// </summary>
    internal static RetentionDecision Deny(string reason, string? path = null, string? targetKind = null, string? holdId = null)
        => new(false, "denied", reason, "denied", TypedError(reason, path, targetKind), holdId);

    /// <summary>
    /// The action string is passed twice and the status is success, with no error payload. All
    /// result lists are passed through unchanged and may stay null.
    /// </summary>
    internal static RetentionDecision Allow(string action, string? holdId = null, RetentionJobView? job = null, JsonElement? artifact = null, RetentionRecordView? record = null,
        IReadOnlyList<string>? deleted = null, IReadOnlyList<string>? archived = null, IReadOnlyList<string>? compacted = null, IReadOnlyList<string>? orphans = null,
        IReadOnlyList<string>? repaired = null, bool reused = false)
        => new(true, action, action, "success", null, holdId, job, artifact, record, deleted, archived, compacted, orphans, repaired, reused);

    internal static WorkflowDiagnostic Error(string code, string message, string path)
        => new(code, message, "error", path);

    /// <summary>
    /// Returns null for a non-object document, a missing property or a non-string value. A numeric
    /// scope such as 5 is therefore treated as absent rather than invalid.
    /// </summary>
    internal static string? StringProp(JsonElement document, string name)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String) return null;
        return prop.GetString();
    }

    /// <summary>
    /// Walks arrays and objects depth-first and stops at the first hit. Numbers, booleans and null
    /// never count as secrets.
    /// </summary>
    internal static bool ContainsSecretValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return LooksLikeSecret(value.GetString());
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                    if (ContainsSecretValue(item)) return true;
                return false;
            case JsonValueKind.Object:
                foreach (var prop in value.EnumerateObject())
                {
                    // A string under a name that WorkflowVNextOutcomes treats as a forbidden error
                    // field is flagged whatever its content.
                    if (WorkflowVNextOutcomes.IsForbiddenErrorField(prop.Name) && prop.Value.ValueKind == JsonValueKind.String) return true;
                    if (ContainsSecretValue(prop.Value)) return true;
                }
                return false;
            default:
                return false;
        }
    }

    private static bool HasRecordsArray(JsonElement document) => document.TryGetProperty("records", out var r) && r.ValueKind == JsonValueKind.Array;

    private static void ValidateExport(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var recordKind = StringProp(document, "recordKind");
        if (recordKind is not null && recordKind != ExportKind)
            diagnostics.Add(Error("unknown_record_kind", "recordKind must be retention-export.", path + "/recordKind"));
        // The whole export document is scanned, including records and artifact.
        if (ContainsSecretValue(document))
            diagnostics.Add(Error("secret_in_export", "Export artifacts cannot contain plaintext secrets.", path));
    }

    private static void ValidateJob(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var recordKind = StringProp(document, "recordKind");
        // Unknown or non-string fields are skipped. Every identity-secret hit is reported at
        // /accountId and every cursor or progress hit at /cursor.
        if (recordKind is not null && recordKind != JobKind) diagnostics.Add(Error("unknown_record_kind", "recordKind must be retention-job.", path + "/recordKind"));
        var kind = StringProp(document, "kind");
        if (kind is not null && !JobKinds.Contains(kind)) diagnostics.Add(Error("unknown_retention_job", "Unknown retention job kind.", path + "/kind"));
        var status = StringProp(document, "status");
        if (status is not null && !JobStatuses.Contains(status)) diagnostics.Add(Error("unknown_retention_job_status", "Unknown retention job status.", path + "/status"));
        if (LooksLikeSecret(StringProp(document, "accountId")) || LooksLikeSecret(StringProp(document, "jobId")))
            diagnostics.Add(Error("secret_in_policy", "Retention job identity fields cannot contain secrets.", path + "/accountId"));
        if ((document.TryGetProperty("cursor", out var cursor) && ContainsSecretValue(cursor))
            || (document.TryGetProperty("progress", out var progress) && ContainsSecretValue(progress)))
            diagnostics.Add(Error("secret_in_policy", "Retention job cursor/progress cannot contain secrets.", path + "/cursor"));
    }

    private static void ValidateHold(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var recordKind = StringProp(document, "recordKind");
        if (recordKind is not null && recordKind != LegalHoldKind) diagnostics.Add(Error("unknown_record_kind", "recordKind must be legal-hold.", path + "/recordKind"));
        var targetKind = StringProp(document, "targetKind");
        // Only string targetKind and reason values are checked, so a missing or non-string field
        // yields no diagnostic.
        if (targetKind is not null && !TargetKinds.Contains(targetKind)) diagnostics.Add(Error("unknown_retention_target", "Unknown legal-hold target.", path + "/targetKind"));
        var reason = StringProp(document, "reason");
        if (reason is not null && !HoldReasons.Contains(reason)) diagnostics.Add(Error("unknown_hold_reason", "Unknown legal-hold reason.", path + "/reason"));
        if (LooksLikeSecret(StringProp(document, "accountId")) || LooksLikeSecret(StringProp(document, "targetId")))
            diagnostics.Add(Error("secret_in_policy", "Legal-hold identity fields cannot contain secrets.", path + "/accountId"));
    }

    /// <summary>
    /// Prefers bounds over limits. If bounds exists but is not an object, limits is used instead.
    /// On failure, listed is set to default and must not be read.
    /// </summary>
    private static bool TryListedBounds(JsonElement policy, out JsonElement listed)
    {
        if (policy.ValueKind == JsonValueKind.Object && policy.TryGetProperty("bounds", out listed) && listed.ValueKind == JsonValueKind.Object) return true;
        if (policy.ValueKind == JsonValueKind.Object && policy.TryGetProperty("limits", out listed) && listed.ValueKind == JsonValueKind.Object) return true;
        listed = default;
        return false;
    }

    /// <summary>
    /// Accepted ranges are retainDays 1–3650, maxCount 1–1,000,000, and archiveAfterDays and
    /// compactAfterDays 0–3650. On any failure bound is left as all zeros, and ordering between the
    /// fields is not checked here.
    /// </summary>
    private static bool TryParseBound(JsonElement item, out RetentionBound bound)
    {
        bound = new(0, 0, 0, 0);
        // The object check must come first because JsonElement.TryGetProperty throws on non-object
        // values, and TryInt relies on it.
        if (item.ValueKind != JsonValueKind.Object) return false;
        if (!TryInt(item, "retainDays", out var retainDays) || retainDays < 1 || retainDays > MaxRetainDays) return false;
        if (!TryInt(item, "maxCount", out var maxCount) || maxCount < 1 || maxCount > MaxCount) return false;
        if (!TryInt(item, "archiveAfterDays", out var archiveAfterDays) || archiveAfterDays < 0 || archiveAfterDays > MaxRetainDays) return false;
        if (!TryInt(item, "compactAfterDays", out var compactAfterDays) || compactAfterDays < 0 || compactAfterDays > MaxRetainDays) return false;
        bound = new(retainDays, maxCount, archiveAfterDays, compactAfterDays);
        return true;
    }

    private static bool TryInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractional numbers such as 30.5 and for values outside the int
        // range, so those bounds are rejected rather than rounded or clamped.
        return obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out value);
    }
}
