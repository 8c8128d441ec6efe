/*
 * Checks workflow concurrency policies and concurrency-lease records held as JSON, and reads a
 * policy into a ConcurrencyPolicyState with defaults filled in. The validators never throw; they
 * add error diagnostics to a caller-supplied list and tag each one with a JSON-pointer-style path.
 * NormalizePolicy is lenient and replaces bad or missing values with defaults, while
 * ValidatePolicy reports those same values as errors. ScopeKey and ConsumesSlot use the normalized
 * policy and lease state to group leases and count slots. ToRecord serializes a lease, and the
 * only shared state is the static read-only sets and compiled regexes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Coordination helpers for the vNext concurrency-lease record.
/// <para>
/// This module validates and organizes policies/leases without a manager service, resource-index file, or global singleton queue.
/// </para>
/// </summary>
public static class WorkflowVNextConcurrency
{
    /// <summary>
    /// IsKind compares against this value ordinally, and ToRecord writes it as recordKind.
    /// </summary>
    public const string RecordKind = "concurrency-lease";
    public const string EventType = "dramenex.workflow.vnext.lease.updated";

    /// <summary>
    /// Every set here compares ordinally, so "Queue" or "RESOURCE" is not a member. NormalizePolicy
    /// copies overlap through without checking it against this set; only ValidatePolicy does.
    /// </summary>
    public static readonly IReadOnlySet<string> OverlapStrategies =
        new HashSet<string>(StringComparer.Ordinal) { "reject", "skip", "queue", "cancel-previous" };

    public static readonly IReadOnlySet<string> Scopes =
        new HashSet<string>(StringComparer.Ordinal) { "instance", "resource" };

    public static readonly IReadOnlySet<string> SlotPolicies =
        new HashSet<string>(StringComparer.Ordinal) { "consume", "release" };

    public static readonly IReadOnlySet<string> SlotKinds =
        new HashSet<string>(StringComparer.Ordinal) { "run", "waiting", "human-task", "activation" };

    public static readonly IReadOnlySet<string> LeaseStatuses =
        new HashSet<string>(StringComparer.Ordinal) { "held", "queued", "released", "cancelled", "expired" };

    /// <summary>
    /// This is an inclusive upper bound in ValidatePolicy, so 64 passes and 65 gives
    /// invalid_maxConcurrency.
    /// </summary>
    public const int MaxConcurrency = 64;
    /// <summary>
    /// NormalizePolicy falls back to these slot defaults when the field is missing or is not in
    /// SlotPolicies, so an unknown value such as "hold" becomes "release".
    /// </summary>
    public const string DefaultWaitingSlot = "release";
    public const string DefaultHumanTaskSlot = "release";
    public const int DefaultLeaseTtlMs = 30000;

    /// <summary>
    /// The pattern is anchored at both ends, so the whole string must be letters, digits, dot,
    /// underscore, colon or hyphen. For example, "db:orders-1" matches, but "db/orders" and "db
    /// orders" do not.
    /// </summary>
    static readonly Regex Handle = new("^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// This pattern is not anchored and ignores case, so a match anywhere in the value counts,
    /// including "bearer" followed by any whitespace.
    /// </summary>
    static readonly Regex SecretShape = new(
        "github_pat_[A-Za-z0-9_]+|ghp_[A-Za-z0-9]+|sk_live_[A-Za-z0-9]+|(?<![A-Za-z0-9])sk-[A-Za-z0-9]+|bearer\\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static bool IsKind(string kind) => string.Equals(kind, RecordKind, StringComparison.Ordinal);

    public static bool IsOverlapStrategy(string? value) => value is not null && OverlapStrategies.Contains(value);

    public static bool IsScope(string? value) => value is not null && Scopes.Contains(value);

    public static bool IsSlotPolicy(string? value) => value is not null && SlotPolicies.Contains(value);

    /// <summary>
    /// For example, ("lease-7", 3) gives "lease-7:3". ValidateLease only checks that fencingToken
    /// is non-blank, not that it has this shape.
    /// </summary>
    public static string FencingToken(string leaseId, int generation) => $"{leaseId}:{generation}";

    /// <summary>Default policy when concurrency is absent at definition validation time.</summary>
    public static ConcurrencyPolicyState NormalizePolicy(JsonElement? raw)
    {
        // Any non-object, whether array, string, null or absent, is treated as having no policy,
        // so every field below takes its default.
        JsonElement? policy = raw is { ValueKind: JsonValueKind.Object } p ? p : null;
        var singleton = policy is { } doc ? StringProp(doc, "singletonKey") : null;
        // A blank or whitespace-only key is dropped here so that it cannot force resource scope
        // below.
        if (singleton is { Length: 0 } || (singleton is { } s && string.IsNullOrWhiteSpace(s))) singleton = null;
        var rawScope = policy is { } d ? StringProp(d, "scope") : null;
        // A usable singleton key forces resource scope whatever the scope field says, so
        // {"scope":"instance","singletonKey":"db"} gives "resource". An unknown or missing scope
        // becomes "instance".
        var scope = singleton is not null ? "resource" : rawScope is not null && Scopes.Contains(rawScope) ? rawScope : "instance";
        var waiting = policy is { } w ? StringProp(w, "waitingSlot") : null;
        if (waiting is null || !SlotPolicies.Contains(waiting)) waiting = DefaultWaitingSlot;
        var human = policy is { } h ? StringProp(h, "humanTaskSlot") : null;
        if (human is null || !SlotPolicies.Contains(human)) human = DefaultHumanTaskSlot;
        // The result is null when the field is missing, is not a number, or does not fit an Int32
        // (2.5 fails, for example). No range check is done here.
        int? max = policy is { } m && TryGetInt(m, "maxConcurrency", out var n) ? n : null;
        var overlap = policy is { } o ? StringProp(o, "overlap") : null;
        return new ConcurrencyPolicyState(max, overlap, scope, singleton, waiting, human);
    }

    /// <summary>
    /// Instances that share a singleton key get the same key, such as "resource:db". Resource scope
    /// without a usable key falls back to "instance:{instanceId}", one key per instance.
    /// </summary>
    public static string ScopeKey(string instanceId, ConcurrencyPolicyState policy)
        => policy.Scope == "resource" && !string.IsNullOrWhiteSpace(policy.SingletonKey)
            ? $"resource:{policy.SingletonKey}"
            : $"instance:{instanceId}";

    /// <summary>
    /// This overload normalizes first, so a raw policy with a singletonKey gives a resource key
    /// even if scope is missing.
    /// </summary>
    public static string ScopeKey(string instanceId, JsonElement? policy)
        => ScopeKey(instanceId, NormalizePolicy(policy));

    /// <summary>Whether a held lease consumes a concurrency slot at <paramref name="now"/> (ms).</summary>
    public static bool ConsumesSlot(ConcurrencyLeaseState lease, long now)
    {
        // Only an exact "held" status can count; queued, released and all other statuses never
        // take a slot.
        if (!string.Equals(lease.Status, "held", StringComparison.Ordinal)) return false;
        // The boundary counts as expired: with ExpiresAt 1000 and now 1000, the result is false.
        if (lease.ExpiresAt <= now) return false;
        // Waiting and human-task leases count only under their "consume" policy. Any other slot
        // kind, not just run or activation, counts.
        if (lease.SlotKind == "waiting") return lease.WaitingSlot == "consume";
        if (lease.SlotKind == "human-task") return lease.HumanTaskSlot == "consume";
        return true; // run, activation
    }

    /// <summary>
    /// The raw value is matched without trimming, unlike the singletonKey check in ValidatePolicy,
    /// which trims first.
    /// </summary>
    public static bool IsResourceHandle(string? value)
        => !string.IsNullOrWhiteSpace(value) && Handle.IsMatch(value);

    public static bool LooksLikeSecret(string value)
    {
        // Null or empty input is never treated as a secret.
        if (string.IsNullOrEmpty(value)) return false;
        // These literal checks are case-sensitive and run before the case-insensitive pattern. Any
        // value starting with "sk-" is flagged, even with nothing after it.
        if (value.Contains("github_pat_20_03_NEVER", StringComparison.Ordinal)
            || value.StartsWith("sk-", StringComparison.Ordinal)) return true;
        return SecretShape.IsMatch(value);
    }

    /// <summary>
    /// Independent checks each add their own diagnostic, so one bad policy can produce several
    /// errors. Only the missing and non-object cases stop early.
    /// </summary>
    public static void ValidatePolicy(JsonElement policy, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Undefined covers a default JsonElement that the caller passes when the property was
        // absent.
        if (policy.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_concurrency", "concurrency policy is required.", path));
            return;
        }

        if (policy.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_concurrency", "concurrency must be an object.", path));
            return;
        }

        // A number that is present but not an Int32, such as 2.5 or 1e12, is reported as missing
        // rather than out of range.
        if (!TryGetInt(policy, "maxConcurrency", out var max))
        {
            diagnostics.Add(Error("missing_maxConcurrency", "concurrency.maxConcurrency is required.", path + "/maxConcurrency"));
        }
        else if (max is < 1 or > MaxConcurrency)
        {
            diagnostics.Add(Error("invalid_maxConcurrency", $"maxConcurrency must be between 1 and {MaxConcurrency}.", path + "/maxConcurrency"));
        }

        var overlap = StringProp(policy, "overlap");
        // A whitespace-only overlap counts as missing. A non-string overlap also reads as null
        // here.
        if (string.IsNullOrWhiteSpace(overlap))
            diagnostics.Add(Error("missing_overlap", "concurrency.overlap is required (reject, skip, queue, or cancel-previous).", path + "/overlap"));
        else if (!OverlapStrategies.Contains(overlap))
            diagnostics.Add(Error("unknown_overlap_strategy", "overlap must be reject, skip, queue, or cancel-previous.", path + "/overlap"));

        // Scope, waitingSlot and humanTaskSlot are optional here. Only present string values
        // outside their sets are reported.
        var scope = StringProp(policy, "scope");
        if (scope is not null && !Scopes.Contains(scope))
            diagnostics.Add(Error("unknown_lease_scope", "concurrency.scope must be instance or resource.", path + "/scope"));

        var waiting = StringProp(policy, "waitingSlot");
        if (waiting is not null && !SlotPolicies.Contains(waiting))
            diagnostics.Add(Error("unknown_slot_policy", "waitingSlot must be consume or release.", path + "/waitingSlot"));

        var human = StringProp(policy, "humanTaskSlot");
        if (human is not null && !SlotPolicies.Contains(human))
            diagnostics.Add(Error("unknown_slot_policy", "humanTaskSlot must be consume or release.", path + "/humanTaskSlot"));

        // An explicit "singletonKey": null gets past this check and then fails as
        // invalid_singleton_key, although NormalizePolicy treats it as absent.
        if (policy.TryGetProperty("singletonKey", out var singleton) && singleton.ValueKind != JsonValueKind.Undefined)
        {
            var sk = singleton.ValueKind == JsonValueKind.String ? singleton.GetString() : null;
            if (string.IsNullOrWhiteSpace(sk))
            {
                // The order of the checks decides the code: blank, then secret, then handle shape,
                // so a secret-looking key is reported as secret_in_singleton_key and not as a
                // shape error.
                diagnostics.Add(Error("invalid_singleton_key", "singletonKey must be a non-empty authorized resource handle.", path + "/singletonKey"));
            }
            else if (LooksLikeSecret(sk))
            {
                diagnostics.Add(Error("secret_in_singleton_key", "singletonKey cannot contain plaintext secrets. Use an authorized resource handle.", path + "/singletonKey"));
            }
            else if (!Handle.IsMatch(sk.Trim()))
            {
                // The key is trimmed before matching, so " db " passes here while its stored value
                // still has the spaces.
                diagnostics.Add(Error("invalid_singleton_key", "singletonKey must be an authorized resource handle.", path + "/singletonKey"));
            }
        }
    }

    public static void ValidateLease(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            // Only this early error maps an empty path to "/". Later paths just concatenate, so an
            // empty path gives "/instanceId".
            diagnostics.Add(Error("invalid_lease", "concurrency-lease must be an object.", string.IsNullOrEmpty(path) ? "/" : path));
            return;
        }

        // recordKind may be left out; only a present, different value is reported.
        var kind = StringProp(document, "recordKind");
        if (kind is not null && !IsKind(kind))
            diagnostics.Add(Error("unknown_record_kind", "recordKind must be concurrency-lease.", path + "/recordKind"));

        if (string.IsNullOrWhiteSpace(StringProp(document, "instanceId")))
            diagnostics.Add(Error("missing_instanceId", "concurrency-lease.instanceId is required.", path + "/instanceId"));

        // Unlike in a policy, scope is required on a lease.
        var scope = StringProp(document, "scope");
        if (scope is null || !Scopes.Contains(scope))
        {
            diagnostics.Add(Error("unknown_lease_scope", "lease.scope must be instance or resource.", path + "/scope"));
        }
        else if (scope == "resource")
        {
            // resourceKey is checked for blankness and secret shape only; it is not matched
            // against Handle here.
            var resourceKey = StringProp(document, "resourceKey");
            if (string.IsNullOrWhiteSpace(resourceKey))
                diagnostics.Add(Error("missing_resourceKey", "resource-scoped leases require resourceKey.", path + "/resourceKey"));
            else if (LooksLikeSecret(resourceKey))
                diagnostics.Add(Error("secret_in_singleton_key", "resourceKey cannot contain plaintext secrets.", path + "/resourceKey"));
        }

        if (string.IsNullOrWhiteSpace(StringProp(document, "owner")))
            diagnostics.Add(Error("missing_owner", "lease.owner (host/process identity) is required.", path + "/owner"));

        // The generation must be an Int32 of at least 1, so 0, -1 and 1.5 all give
        // invalid_generation.
        if (!TryGetInt(document, "generation", out var generation) || generation < 1)
            diagnostics.Add(Error("invalid_generation", "lease.generation must be a positive integer fencing generation.", path + "/generation"));

        if (string.IsNullOrWhiteSpace(StringProp(document, "fencingToken")))
            diagnostics.Add(Error("missing_fencingToken", "lease.fencingToken is required.", path + "/fencingToken"));

        // expiresAt must be an integer that fits an Int64. A fractional number or a string fails.
        if (!TryGetInt64(document, "expiresAt", out _))
            diagnostics.Add(Error("missing_expiresAt", "lease.expiresAt is required.", path + "/expiresAt"));

        // heartbeatAt is optional, but any present value that is not an Int64 number, including
        // null, is reported.
        if (document.TryGetProperty("heartbeatAt", out var heartbeat) && !TryGetInt64(document, "heartbeatAt", out _))
            diagnostics.Add(Error("invalid_heartbeatAt", "heartbeatAt must be unix time in milliseconds.", path + "/heartbeatAt"));
    }

    /// <summary>Validate that a snapshot lease record is consistent with the instance singleton key (if any).</summary>
    public static void ValidateSnapshotLease(
        JsonElement record,
        IReadOnlyDictionary<string, JsonElement> byId,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // The check is skipped silently when the lease has no instanceId or the instance is not in
        // byId. Key matching follows the comparer of the dictionary that is passed in.
        var instanceId = StringProp(record, "instanceId");
        if (instanceId is null || !byId.TryGetValue(instanceId, out var instance)) return;

        string? singleton = null;
        if (instance.TryGetProperty("concurrency", out var concurrency) && concurrency.ValueKind == JsonValueKind.Object)
            singleton = StringProp(concurrency, "singletonKey");

        var resourceKey = StringProp(record, "resourceKey");
        // A mismatch is reported only when both keys are non-blank and differ ordinally. For
        // example, "db" and "DB" are reported, but a missing singletonKey never is.
        if (StringProp(record, "scope") == "resource"
            && !string.IsNullOrWhiteSpace(singleton)
            && !string.IsNullOrWhiteSpace(resourceKey)
            && !string.Equals(resourceKey, singleton, StringComparison.Ordinal))
        {
            diagnostics.Add(Error("singleton_key_mismatch", "Lease resourceKey must match the instance concurrency.singletonKey.", path + "/resourceKey"));
        }
    }

    /// <summary>Create a new lease store.</summary>
    public static WorkflowVNextConcurrencyStore CreateStore() => new();

    /// <summary>Serialize a lease handle to the concurrency-lease wire shape.</summary>
    public static JsonElement ToRecord(ConcurrencyLeaseState lease)
    {
        // The object is built in memory and then parsed back, so the caller gets a JsonElement
        // instead of raw bytes.
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("contract", "dramenex.workflow.vnext");
        writer.WriteNumber("contractVersion", 1);
        writer.WriteString("recordKind", RecordKind);
        writer.WriteString("id", lease.Id);
        writer.WriteString("instanceId", lease.InstanceId);
        writer.WriteString("scope", lease.Scope);
        // Optional fields are left out rather than written as JSON null.
        if (lease.ResourceKey is not null) writer.WriteString("resourceKey", lease.ResourceKey);
        writer.WriteString("owner", lease.Owner);
        writer.WriteNumber("generation", lease.Generation);
        writer.WriteString("fencingToken", lease.FencingToken);
        writer.WriteNumber("expiresAt", lease.ExpiresAt);
        if (lease.HeartbeatAt is { } hb) writer.WriteNumber("heartbeatAt", hb);
        writer.WriteNumber("createdAt", lease.CreatedAt);
        writer.WriteEndObject();
        // Flush must come before ToArray; without it, bytes still buffered in the writer would be
        // missing from the parsed document.
        writer.Flush();
        using var doc = JsonDocument.Parse(stream.ToArray());
        // Clone is needed because doc is disposed when the method returns, and an uncloned
        // RootElement would then be unusable.
        return doc.RootElement.Clone();
    }

    // MARK: Internals

    static bool TryGetInt(JsonElement document, string name, out int value)
    {
        // On any failure the out value is 0.
        value = 0;
        if (!document.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number) return false;
        // TryGetInt32 fails for fractional numbers and for values outside the Int32 range.
        return el.TryGetInt32(out value);
    }

    static bool TryGetInt64(JsonElement document, string name, out long value)
    {
        value = 0;
        if (!document.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number) return false;
        return el.TryGetInt64(out value);
    }

    /// <summary>
    /// A non-string value, such as the number 5 or null, reads the same as an absent property.
    /// </summary>
    static string? StringProp(JsonElement document, string name)
        => document.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Every diagnostic built here has severity "error"; this class makes no warnings.
    /// </summary>
    static WorkflowDiagnostic Error(string code, string message, string path)
        => new(code, message, "error", path);
}
