/*
 * Defines the budget contract for vNext workflows. Policy JSON is checked by ValidateGraph and
 * ValidatePolicy, which add diagnostics rather than throw. ReadLimits and ReadWarningPercent read
 * the same JSON leniently, dropping bad values or falling back to a default. Remaining,
 * InheritRemaining and ExceedsCeiling do the arithmetic on dimension-keyed maps. TypedError and
 * ToSnapshot turn the results into JSON records through WorkflowVNextAgents.SnapshotObject. Every
 * map is keyed by the names in Dimensions with ordinal comparison, and every output walks
 * Dimensions in its fixed order.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Carries one inspection result into ToSnapshot; Limits, Used and Remaining are keyed by dimension
/// name, and ParentRunId and InvokeKind are not written by ToSnapshot.
/// </summary>
public sealed record BudgetInspect(string AccountId, string InstanceId, string RunId, IReadOnlyDictionary<string,long> Limits, IReadOnlyDictionary<string,long> Used, IReadOnlyDictionary<string,long> Remaining, IReadOnlyList<string> Warnings, string ParentRunId, string InvokeKind);

public static class WorkflowVNextBudgets
{
    public const string PolicyKind = "budget-policy";
    public const string SnapshotKind = "budget-snapshot";
    public const string EventType = "dramenex.workflow.vnext.budget.updated";
    public const int DefaultWarningPercent = 80;
    public const int MaxWarningPercent = 99;
    public const string ExhaustedCode = "budget_exhausted";
    public const string PreflightDeniedCode = "budget_preflight_denied";
    public const string WarningCode = "budget_warning";
    public const string SecretCanary = "sk_live_dramenex2510canaryNEVER";
    /// <summary>
    /// The order of this list sets the order of keys in Remaining, InheritRemaining and WriteMap
    /// output, and the order of missing_budget_limit diagnostics.
    /// </summary>
    public static readonly IReadOnlyList<string> Dimensions = ["concurrent-run","node-attempt","duration","event","http-bytes","llm-tokens","llm-cost","log","state","retained-history"];
    public static readonly IReadOnlySet<string> DimensionSet = new HashSet<string>(Dimensions, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> Scopes = new HashSet<string>(StringComparer.Ordinal) { "account", "instance", "run" };
    public static readonly IReadOnlySet<string> PolicySources = new HashSet<string>(StringComparer.Ordinal) { "admin", "instance", "graph", "inherited" };
    public static readonly IReadOnlySet<string> InvokeKinds = new HashSet<string>(StringComparer.Ordinal) { "run", "sub-workflow", "extension" };
    /// <summary>
    /// Upper bounds checked by ValidatePolicy against each configured limit; it has one entry for
    /// each name in Dimensions.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, long> MaxLimits = new Dictionary<string, long>(StringComparer.Ordinal)
    {
        ["concurrent-run"] = 64,
        ["node-attempt"] = 1_000_000,
        ["duration"] = 604_800_000,
        ["event"] = 10_000_000,
        ["http-bytes"] = 1_073_741_824,
        ["llm-tokens"] = 100_000_000,
        ["llm-cost"] = 1_000_000_000_000,
        ["log"] = 1_000_000,
        ["state"] = 67_108_864,
        ["retained-history"] = 1_000_000
    };

    /// <summary>
    /// Matches exactly one of the two record kinds with ordinal, case-sensitive equality.
    /// </summary>
    public static bool IsKind(string kind) => kind is PolicyKind or SnapshotKind;
    public static bool IsDimension(string? value) => value is not null && DimensionSet.Contains(value);
    public static WorkflowVNextBudgetStore CreateStore() => new();

    /// <summary>
    /// Does nothing when the graph is not an object, has no object "policies", or has no "budgets"
    /// or a null one; only a present budgets value is validated, so a graph without budgets gets no
    /// missing_budget_policy error.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        if (!graph.TryGetProperty("policies", out var policies) || policies.ValueKind != JsonValueKind.Object) return;
        if (!policies.TryGetProperty("budgets", out var budget) || budget.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return;
        ValidatePolicy(budget, path + "/policies/budgets", diagnostics);
    }

    /// <summary>
    /// Each problem adds a diagnostic and validation goes on, so one policy can yield many errors;
    /// only a missing policy, a non-object policy or missing limits stop early.
    /// </summary>
    public static void ValidatePolicy(JsonElement policy, string path, List<WorkflowDiagnostic> diagnostics, bool requireAllDimensions = false)
    {
        if (policy.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_budget_policy", "A budget policy is required.", path));
            return;
        }

        if (policy.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_budget_policy", "budget policy must be an object.", path));
            return;
        }

        // recordKind, scope and source are optional; StringProp treats a non-string value as
        // absent, so the checks below skip it.
        var recordKind = StringProp(policy, "recordKind");
        if (recordKind is not null && recordKind != PolicyKind)
            diagnostics.Add(Error("unknown_record_kind", "recordKind must be budget-policy.", path + "/recordKind"));

        var scope = StringProp(policy, "scope");
        if (scope is not null && !Scopes.Contains(scope))
            diagnostics.Add(Error("unknown_budget_scope", "budget scope must be account, instance, or run.", path + "/scope"));

        var source = StringProp(policy, "source");
        if (source is not null && !PolicySources.Contains(source))
            diagnostics.Add(Error("unknown_budget_source", "budget source must be admin, instance, graph, or inherited.", path + "/source"));

        if (LooksLikeSecret(StringProp(policy, "accountId")))
            diagnostics.Add(Error("secret_in_counter", "Budget identity fields cannot contain secrets.", path + "/accountId"));

        // TryGetInt32 fails on fractions and out-of-range numbers, so 50.5 or 1e12 is rejected the
        // same way as 0 or 100.
        if (policy.TryGetProperty("warningPercent", out var warning) &&
            (warning.ValueKind != JsonValueKind.Number || !warning.TryGetInt32(out var warningPercent) || warningPercent is < 1 or > MaxWarningPercent))
            diagnostics.Add(Error("invalid_warning_percent", $"warningPercent must be between 1 and {MaxWarningPercent}.", path + "/warningPercent"));

        // Worked out before limits are read, so an account-scope or admin-source policy must name
        // all ten dimensions even if its scope or source was flagged above.
        var required = requireAllDimensions || scope == "account" || source == "admin";
        if (!policy.TryGetProperty("limits", out var limits) || limits.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("missing_budget_limits", "budget policy.limits is required.", path + "/limits"));
            return;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var limit in limits.EnumerateObject())
        {
            // An unknown name is reported and left out of seen, so it never satisfies a required
            // dimension.
            if (!DimensionSet.Contains(limit.Name))
            {
                diagnostics.Add(Error("unknown_budget_dimension", "Unknown budget dimension '" + limit.Name + "'.", path + "/limits/" + limit.Name));
                continue;
            }

            // Marked as seen before the value check, so a present but invalid limit gives only
            // invalid_budget_limit and not also missing_budget_limit.
            seen.Add(limit.Name);
            if (limit.Value.ValueKind != JsonValueKind.Number || !limit.Value.TryGetInt64(out var limitValue) || limitValue < 1)
            {
                diagnostics.Add(Error("invalid_budget_limit", limit.Name + " must be a positive integer.", path + "/limits/" + limit.Name));
            }
            else if (MaxLimits.TryGetValue(limit.Name, out var maxLimit) && limitValue > maxLimit)
            {
                diagnostics.Add(Error("invalid_budget_limit", $"{limit.Name} cannot exceed {maxLimit}.", path + "/limits/" + limit.Name));
            }
        }

        if (required)
        {
            foreach (var dimension in Dimensions)
            {
                if (!seen.Contains(dimension))
                    diagnostics.Add(Error("missing_budget_limit", "Admin/account policy requires '" + dimension + "'.", path + "/limits/" + dimension));
            }
        }
    }

    /// <summary>
    /// A lenient reader: unknown names, non-numbers, non-integers and values below 1 are dropped
    /// silently, and a null or non-object policy gives an empty map. The MaxLimits ceilings are not
    /// applied here.
    /// </summary>
    public static IReadOnlyDictionary<string, long> ReadLimits(JsonElement? policy)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        if (policy is not { ValueKind: JsonValueKind.Object }) return result;
        if (!policy.Value.TryGetProperty("limits", out var limits) || limits.ValueKind != JsonValueKind.Object) return result;
        foreach (var limit in limits.EnumerateObject())
        {
            if (!DimensionSet.Contains(limit.Name) || limit.Value.ValueKind != JsonValueKind.Number) continue;
            if (limit.Value.TryGetInt64(out var value) && value > 0) result[limit.Name] = value;
        }

        return result;
    }

    /// <summary>
    /// Falls back to 80 whenever the value is missing, not an integer or outside 1 to 99; for
    /// example, 100 returns 80 and does not clamp to 99.
    /// </summary>
    public static int ReadWarningPercent(JsonElement? policy)
    {
        if (policy is { ValueKind: JsonValueKind.Object } document &&
            document.TryGetProperty("warningPercent", out var warning) &&
            warning.ValueKind == JsonValueKind.Number &&
            warning.TryGetInt32(out var percent) &&
            percent is >= 1 and <= MaxWarningPercent)
        {
            return percent;
        }

        return DefaultWarningPercent;
    }

    /// <summary>
    /// Only dimensions that have a limit appear; usage for a dimension with no limit is ignored.
    /// Overuse is clamped, so limit 100 with used 130 gives 0, not -30.
    /// </summary>
    public static IReadOnlyDictionary<string, long> Remaining(IReadOnlyDictionary<string, long> limits, IReadOnlyDictionary<string, long> used)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var dimension in Dimensions)
        {
            if (!limits.TryGetValue(dimension, out var limit)) continue;
            var consumed = used.TryGetValue(dimension, out var value) ? value : 0;
            result[dimension] = Math.Max(0, limit - consumed);
        }

        return result;
    }

    /// <summary>
    /// A child gets at most what the parent has left: parent 500 and request 800 gives 500, parent
    /// 500 and request 200 gives 200. A dimension the parent lacks is dropped even if requested,
    /// and with no request the parent's remaining values pass through.
    /// </summary>
    public static IReadOnlyDictionary<string, long> InheritRemaining(IReadOnlyDictionary<string, long> parentRemaining, IReadOnlyDictionary<string, long>? requested)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var dimension in Dimensions)
        {
            if (!parentRemaining.TryGetValue(dimension, out var remaining)) continue;
            if (requested is not null && requested.TryGetValue(dimension, out var candidate))
                result[dimension] = Math.Min(candidate, remaining);
            else
                result[dimension] = remaining;
        }

        return result;
    }

    /// <summary>
    /// Reports the first offending key in the candidate's enumeration order; keys missing from the
    /// ceiling never count as exceeding, and a value equal to the ceiling passes.
    /// </summary>
    public static bool ExceedsCeiling(IReadOnlyDictionary<string, long> candidate, IReadOnlyDictionary<string, long> ceiling, out string? dimension)
    {
        foreach (var (key, value) in candidate)
        {
            if (ceiling.TryGetValue(key, out var max) && value > max)
            {
                dimension = key;
                return true;
            }
        }

        dimension = null;
        return false;
    }

    /// <summary>
    /// Builds a rate-limit error that always carries httpStatus 429. used and limit are written
    /// together when either is positive, so both zero leaves them out.
    /// </summary>
    public static JsonElement TypedError(string code, string? dimension = null, string? scope = null, long used = 0, long limit = 0, bool retryable = false) =>
        WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", "rate-limit");
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", retryable);
            writer.WriteString("source", "runtime");
            writer.WriteString("redaction", "none-required");
            writer.WriteNumber("httpStatus", 429);
            if (dimension is not null) writer.WriteString("dimension", dimension);
            if (scope is not null) writer.WriteString("scope", scope);
            if (limit > 0 || used > 0)
            {
                writer.WriteNumber("used", used);
                writer.WriteNumber("limit", limit);
            }

            writer.WriteEndObject();
        });

    /// <summary>
    /// Writes only the audit entry count, not the entries. instanceId and runId are left out when
    /// null, and maps go through WriteMap.
    /// </summary>
    public static JsonElement ToSnapshot(BudgetInspect inspect, IReadOnlyList<BudgetAuditEntry> audit) =>
        WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("contract", "dramenex.workflow.vnext");
            writer.WriteNumber("contractVersion", 1);
            writer.WriteString("recordKind", SnapshotKind);
            writer.WriteString("accountId", inspect.AccountId);
            if (inspect.InstanceId is not null) writer.WriteString("instanceId", inspect.InstanceId);
            if (inspect.RunId is not null) writer.WriteString("runId", inspect.RunId);
            WriteMap(writer, "limits", inspect.Limits);
            WriteMap(writer, "used", inspect.Used);
            WriteMap(writer, "remaining", inspect.Remaining);
            writer.WritePropertyName("warnings");
            writer.WriteStartArray();
            foreach (var warning in inspect.Warnings) writer.WriteStringValue(warning);
            writer.WriteEndArray();
            writer.WriteNumber("auditCount", audit.Count);
            writer.WriteEndObject();
        });

    /// <summary>
    /// Blank or null input is never a secret. Otherwise it returns true on the SecretCanary
    /// constant before trying the two external checks in order.
    /// </summary>
    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(value)) return true;
        return WorkflowVNextLogs.ContainsSecret(value);
    }

    /// <summary>
    /// Writes keys in Dimensions order whatever the map's order, so keys outside Dimensions are
    /// left out and the snapshot layout stays stable.
    /// </summary>
    private static void WriteMap(Utf8JsonWriter writer, string name, IReadOnlyDictionary<string, long> map)
    {
        writer.WritePropertyName(name);
        writer.WriteStartObject();
        foreach (var dimension in Dimensions)
        {
            if (map.TryGetValue(dimension, out var value)) writer.WriteNumber(dimension, value);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Every diagnostic made here has severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);

    /// <summary>
    /// Returns null both for a missing property and for one of another JSON type, so callers cannot
    /// tell the two apart.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) =>
        document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
