/*
 * Enforces budget limits on workflow runs in three nested scopes: an admin policy per account, an
 * optional instance policy under it, and run policies that sub-workflows and extensions inherit
 * from their parent's remaining budget. Every public method takes one shared lock, rejects
 * identifiers that look like secrets or belong to another account, and then resolves a chain of
 * scope policies that starts with the account policy. Usage is charged to every scope in that
 * chain, and each result is stored under an idempotency key so that a repeated call returns the
 * earlier decision. All state apart from the audit list can be exported to a JSON snapshot and
 * restored from one.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>Account &gt; instance &gt; run budget lineage plus serializable contract-only counter store.</summary>
public sealed class WorkflowVNextBudgetStore
{
    /// <summary>
    /// Single lock for all state below; every public member takes it, and Monitor locks are
    /// reentrant, so BeginRun can call Preflight while already holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Scope policies keyed by AccountKey, InstanceKey or RunKey, the same value ScopePolicy.Key
    /// produces, so a lookup by key and a policy's own Key agree.
    /// </summary>
    private readonly Dictionary<string, ScopePolicy> _policies = new(StringComparer.Ordinal);
    /// <summary>
    /// Usage per scope key and dimension; entries are created lazily by UsedOf, and the
    /// "concurrent-run" entry mirrors the size of the matching _active set.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, long>> _used = new(StringComparer.Ordinal);
    /// <summary>
    /// Run ids currently occupying each scope key; Occupy and ReleaseOne keep the "concurrent-run"
    /// count in _used equal to each set's size.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Child run id to parent run id; TryResolve and ReleaseOccupancy walk these links upward.
    /// </summary>
    private readonly Dictionary<string, string> _parents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _kinds = new(StringComparer.Ordinal);
    /// <summary>
    /// Owning account of every started run; ForeignOrSecret and BeginRun compare against it to
    /// reject another tenant's run id.
    /// </summary>
    private readonly Dictionary<string, string> _runAccounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _runInstances = new(StringComparer.Ordinal);
    /// <summary>
    /// Idempotency key to the decision first returned for it; replays return the stored decision
    /// with Reused set instead of charging again.
    /// </summary>
    private readonly Dictionary<string, BudgetDecision> _increments = new(StringComparer.Ordinal);
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys built by WarnKey for scope and dimension pairs whose committed usage reached the
    /// warning threshold during a charge, read back by Inspect.
    /// </summary>
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);
    /// <summary>
    /// Append-only record of denials, starts, charges and restores; it is not part of the exported
    /// snapshot and RestoreSnapshot does not clear it.
    /// </summary>
    private readonly List<BudgetAuditEntry> _audit = [];

    /// <summary>
    /// One budget level: scope and source are labels ("account"/"admin", "instance"/"instance",
    /// "run"/"inherited"), and Limits holds a cap per dimension, with absent dimensions left
    /// uncapped at this level.
    /// </summary>
    private sealed record ScopePolicy(
        string AccountId,
        string? InstanceId,
        string? RunId,
        string Scope,
        string Source,
        IReadOnlyDictionary<string, long> Limits,
        int WarningPercent)
    {
        /// <summary>
        /// Most specific id wins, so a run policy also carrying InstanceId is still keyed "run:"
        /// plus the run id.
        /// </summary>
        public string Key => RunId != null ? RunKey(RunId) : InstanceId != null ? InstanceKey(InstanceId) : AccountKey(AccountId);
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// writing.
    /// </summary>
    public IReadOnlyList<BudgetAuditEntry> Audit
    {
        get { lock (_gate) { return _audit.ToArray(); } }
    }

    /// <summary>
    /// Stores or replaces the account-level policy; the policy must give a limit for every known
    /// dimension, and existing usage counters for the account are kept.
    /// </summary>
    public BudgetDecision PublishAdminPolicy(string accountId, JsonElement policy, long now)
    {
        lock (_gate)
        {
            // Checked before validation so a secret-looking id never reaches the audit record as
            // an account id; the denial carries no ids.
            if (WorkflowVNextBudgets.LooksLikeSecret(accountId))
            {
                return Deny("rejected", "secret_in_counter", now);
            }

            var diagnostics = new List<WorkflowDiagnostic>();
            WorkflowVNextBudgets.ValidatePolicy(policy, "/budgets", diagnostics, requireAllDimensions: true);
            // Only the first validation diagnostic is surfaced as the denial reason.
            if (diagnostics.Count > 0) return Deny("rejected", diagnostics[0].Code, now, accountId: accountId);
            var limits = WorkflowVNextBudgets.ReadLimits(policy);
            // Second guard: even when validation passes, the parsed limits must cover as many
            // entries as there are known dimensions.
            if (limits.Count < WorkflowVNextBudgets.Dimensions.Count) return Deny("rejected", "missing_budget_limit", now, accountId: accountId);
            _policies[AccountKey(accountId)] = new ScopePolicy(accountId, null, null, "account", "admin", limits,
                WorkflowVNextBudgets.ReadWarningPercent(policy));
            return Ok("published", now, accountId, remaining: RemainingOf(AccountKey(accountId)));
        }
    }

    /// <summary>
    /// Binds an instance policy under an existing account policy; requested limits may not exceed
    /// the account's, and dimensions the instance omits take the account's value.
    /// </summary>
    public BudgetDecision BindInstancePolicy(string accountId, string instanceId, JsonElement policy, long now)
    {
        lock (_gate)
        {
            if (ForeignOrSecret(accountId, instanceId, null, now, out var denied)) return denied;
            // An account policy must be published first; without it nothing can be bound.
            if (!_policies.TryGetValue(AccountKey(accountId), out var account)) return Deny("rejected", "missing_budget_policy", now, accountId, instanceId);
            var diagnostics = new List<WorkflowDiagnostic>();
            WorkflowVNextBudgets.ValidatePolicy(policy, "/budgets", diagnostics, requireAllDimensions: false);
            if (diagnostics.Count > 0) return Deny("rejected", diagnostics[0].Code, now, accountId, instanceId);
            var requested = WorkflowVNextBudgets.ReadLimits(policy);
            // When ExceedsCeiling reports a dimension, that dimension is returned in the denial so
            // the caller sees which limit was too high.
            if (WorkflowVNextBudgets.ExceedsCeiling(requested, account.Limits, out var exceeded))
            {
                return Deny("rejected", "admin_policy_exceeded", now, accountId, instanceId, dimension: exceeded, scope: "instance");
            }
            // Account limits copied, then overwritten by the instance's values; for example an
            // account cap of 100 tokens and an instance request of 40 gives 40, while an
            // unrequested dimension keeps 100.
            var merged = MergeLimits(account.Limits, requested);
            _policies[InstanceKey(instanceId)] = new ScopePolicy(accountId, instanceId, null, "instance", "instance", merged,
                Math.Min(account.WarningPercent, WorkflowVNextBudgets.ReadWarningPercent(policy)));
            return Ok("bound", now, accountId, instanceId, remaining: RemainingOf(InstanceKey(instanceId)));
        }
    }

    /// <summary>
    /// Read-only admission check: compares estimated amounts with every scope in the chain without
    /// changing counters, and denies on the first dimension that would not fit.
    /// </summary>
    public BudgetDecision Preflight(string accountId, string instanceId, IReadOnlyDictionary<string, long> estimates,
        long now, string? runId = null)
    {
        lock (_gate)
        {
            if (ForeignOrSecret(accountId, instanceId, runId, now, out var denied)) return denied;
            // Fails when no account policy exists or the instance policy belongs to another
            // account.
            if (!TryResolve(accountId, instanceId, runId, out var chain, out var missing)) return missing;
            foreach (var (dimension, amount) in estimates)
            {
                if (!WorkflowVNextBudgets.IsDimension(dimension)) return Deny("rejected", "unknown_budget_dimension", now, accountId, instanceId, runId, dimension);
                // Zero is accepted here, unlike Increment, so a zero estimate only confirms that
                // current usage is still within limits.
                if (amount < 0) return Deny("rejected", "invalid_budget_increment", now, accountId, instanceId, runId, dimension);
                // For "concurrent-run" the probe counts active runs in each scope instead of
                // stored usage.
                var blocked = Probe(chain, dimension, amount, dimension == "concurrent-run");
                if (blocked != null)
                {
                    // Overflow keeps its own reason; any other block, such as exhaustion, is
                    // reported as a preflight denial along with the scope, projected usage and
                    // limit that blocked it.
                    return Terminal(false, "denied", blocked.Value.Reason == "budget_overflow" ? "budget_overflow" : "budget_preflight_denied", now,
                        accountId, instanceId, runId, dimension, blocked.Value.Scope, blocked.Value.Used, blocked.Value.Limit, chain);
                }
            }
            // The remaining amount per dimension is the smallest across all scopes in the chain.
            return Ok("admitted", now, accountId, instanceId, runId, TightestRemaining(chain));
        }
    }

    /// <summary>
    /// Registers a run, checks that one more concurrent run fits, and marks the run active in its
    /// account, instance, own run scope and direct parent run.
    /// </summary>
    public BudgetDecision BeginRun(string accountId, string instanceId, string runId, long now,
        string invokeKind = "run", string? parentRunId = null, JsonElement? requestedLimits = default, string? incrementId = null)
    {
        lock (_gate)
        {
            if (ForeignOrSecret(accountId, instanceId, runId, now, out var denied, incrementId, parentRunId, invokeKind))
                return denied;
            if (!WorkflowVNextBudgets.InvokeKinds.Contains(invokeKind))
            {
                return Deny("rejected", "unknown_invoke_kind", now, accountId, instanceId, runId);
            }

            // A run id already registered under a different account is refused even when
            // ForeignOrSecret saw no conflict.
            if (_runAccounts.TryGetValue(runId, out var owner) && !StringComparer.Ordinal.Equals(owner, accountId))
            {
                return Deny("rejected", "foreign_tenant", now, accountId, instanceId, runId);
            }

            IReadOnlyDictionary<string, long>? inherited = null;
            // Only these two kinds require a parent and get a run policy inherited from it; other
            // accepted kinds run under the account and instance chain alone.
            if (invokeKind is "sub-workflow" or "extension")
            {
                if (string.IsNullOrWhiteSpace(parentRunId))
                {
                    return Deny("rejected", "missing_parent_run", now, accountId, instanceId, runId, invokeKind : invokeKind);
                }
                if (!_runAccounts.TryGetValue(parentRunId, out var parentOwner) || !StringComparer.Ordinal.Equals(parentOwner, accountId))
                {
                    return Deny("rejected", "foreign_tenant", now, accountId, instanceId, runId, invokeKind : invokeKind);
                }

                if (!TryResolve(accountId, instanceId, parentRunId, out var parentChain, out var parentMissing)) return parentMissing;
                // The child's ceiling is what the parent's whole chain still has left, not the
                // parent's original limits.
                var remaining = TightestRemaining(parentChain);
                IReadOnlyDictionary<string, long>? requested = requestedLimits is JsonElement requestedElement &&
                                                              requestedElement.ValueKind == JsonValueKind.Object
                    ? WorkflowVNextBudgets.ReadLimits(requestedElement)
                    : null;
                // A requested child limit above the parent's remaining amount is refused; a
                // missing dimension in the remaining map is reported as a cap of 0.
                if (requested is { Count: > 0 } && WorkflowVNextBudgets.ExceedsCeiling(requested, remaining, out var exceeded))
                {
                    var parentCap = remaining.TryGetValue(exceeded!, out var remainingValue) ? remainingValue : 0;
                    return Deny("rejected", "budget_inheritance_exceeded", now, accountId, instanceId, runId,
                        dimension: exceeded, scope: "run", requested.GetValueOrDefault(exceeded!), parentCap, invokeKind);
                }
                // Computed by InheritRemaining from the parent's remaining amounts and the
                // optional request; stored as the child's run policy further down.
                inherited = WorkflowVNextBudgets.InheritRemaining(remaining, requested);
            }

            // Without an explicit increment id, a second BeginRun for the same run id replays the
            // first start rather than occupying a second slot.
            var key = incrementId ?? "begin:" + runId;
            // Replay is checked after tenant and inheritance checks, so a replay still goes
            // through those checks each time.
            if (_increments.TryGetValue(key, out var replay)) return replay with { Reused = true };
            // For a child run the concurrency check runs against the parent's chain, so the
            // parent's run-level limit on concurrent runs also applies to its children.
            var peek = Preflight(accountId, instanceId, new Dictionary<string, long>(StringComparer.Ordinal) { ["concurrent-run"] = 1 }, now, parentRunId ?? runId);
            if (!peek.Ok) return peek with { InvokeKind = invokeKind };
            // Resolved again so resolved[0], always the account policy, supplies the warning
            // percent for an inherited run policy.
            if (!TryResolve(accountId, instanceId, parentRunId ?? runId, out var resolved, out var missing2)) return missing2;
            _runAccounts[runId] = accountId;
            _runInstances[runId] = instanceId;
            _kinds[runId] = invokeKind;
            if (!string.IsNullOrWhiteSpace(parentRunId)) _parents[runId] = parentRunId!;
            // A run policy exists only when something was inherited; a plain run gets no run-level
            // scope.
            if (inherited is { Count: > 0 })
            {
                _policies[RunKey(runId)] = new ScopePolicy(accountId, instanceId, runId, "run", "inherited",
                    inherited, resolved[0].WarningPercent);
            }
            // Occupying each scope also rewrites its "concurrent-run" usage to the new count of
            // active runs.
            Occupy(AccountKey(accountId), runId);
            Occupy(InstanceKey(instanceId), runId);
            Occupy(RunKey(runId), runId);
            // The child also occupies its direct parent's run scope.
            if (!string.IsNullOrWhiteSpace(parentRunId)) Occupy(RunKey(parentRunId!), runId);
            var decision = Ok("started", now, accountId, instanceId, runId, remaining: TightestRemaining(ResolveChain(accountId, instanceId, runId)))
                with { Dimension = "concurrent-run", Scope = "account", InvokeKind = invokeKind };
            // Stored only on success; a denied start is not recorded under the key and can be
            // retried.
            _increments[key] = decision;
            WriteAudit(now, "started", "concurrent-run", "account", accountId, instanceId, runId, invokeKind : invokeKind);
            return decision;
        }
    }

    /// <summary>
    /// Charges a positive amount of one dimension to a started run, committing it to every scope in
    /// the run's chain or denying it when any scope would exceed its limit.
    /// </summary>
    public BudgetDecision Increment(string accountId, string instanceId, string runId, string dimension,
        long amount, long now, string? incrementId = null)
    {
        lock (_gate)
        {
            if (ForeignOrSecret(accountId, instanceId, runId, now, out var denied, incrementId)) return denied;
            if (!WorkflowVNextBudgets.IsDimension(dimension)) return Deny("rejected", "unknown_budget_dimension", now, accountId, instanceId, runId, dimension);
            // Amounts below 1 are rejected, so an increment always moves a counter.
            if (amount < 1) return Deny("rejected", "invalid_budget_increment", now, accountId, instanceId, runId, dimension);
            if (!_runAccounts.ContainsKey(runId)) return Deny("rejected", "run_not_started", now, accountId, instanceId, runId, dimension);
            // The generated key mixes time, amount and the current count of stored decisions, so
            // only calls that pass an explicit incrementId are deduplicated.
            var key = incrementId ?? $"{runId}:{dimension}:{now}:{amount}:{_increments.Count}";
            if (_increments.TryGetValue(key, out var replay)) return replay with { Reused = true };
            if (!TryResolve(accountId, instanceId, runId, out var chain, out var missing)) return missing;
            // Charge stores both success and denial under the key, so a retried incrementId
            // returns the same result either way.
            return Charge(chain, dimension, amount, now, accountId, instanceId, runId, key, _kinds.GetValueOrDefault(runId));
        }
    }

    /// <summary>
    /// Marks a run finished: frees its concurrency slots and charges one unit of "retained-history"
    /// to its chain, keyed "retained:" plus the run id.
    /// </summary>
    public BudgetDecision CompleteRun(string accountId, string instanceId, string runId, long now)
    {
        lock (_gate)
        {
            if (ForeignOrSecret(accountId, instanceId, runId, now, out var denied)) return denied;
            if (!_runAccounts.ContainsKey(runId)) return Deny("rejected", "run_not_started", now, accountId, instanceId, runId);
            var key = "retained:" + runId;
            // Replay needs both the completed flag and the stored charge under the retained key.
            if (_completed.Contains(runId) && _increments.TryGetValue(key, out var replay))
            {
                return replay with { Reused = true, Action = "completed" };
            }
            if (!TryResolve(accountId, instanceId, runId, out var chain, out var missing)) return missing;
            // Occupancy is released before the charge, so the slots are freed even when the
            // retained-history charge is then denied.
            ReleaseOccupancy(accountId, instanceId, runId);
            var retained = Charge(chain, "retained-history", 1, now, accountId, instanceId, runId, key, _kinds.GetValueOrDefault(runId));
            // Marked completed whatever the charge returned.
            _completed.Add(runId);
            // Only a successful result is relabelled; a denial keeps the action Terminal gave it.
            return retained.Ok ? retained with { Action = "completed" } : retained;
        }
    }

    /// <summary>
    /// Read-only view for the run, or for the instance when runId is null: returns null when no
    /// chain resolves, otherwise the tightest limits, the highest usage, the remaining amounts and
    /// the dimensions in warning.
    /// </summary>
    public BudgetInspect? Inspect(string accountId, string instanceId, string? runId)
    {
        lock (_gate)
        {
            if (!TryResolve(accountId, instanceId, runId, out var chain, out _)) return null;
            var limits = TightestLimits(chain);
            // Usage per dimension is the highest value in any scope of the chain; for example an
            // account at 30 and a run at 50 gives 50.
            var used = TightestUsed(chain, limits);
            var warnings = new List<string>();
            foreach (var dimension in WorkflowVNextBudgets.Dimensions)
            {
                if (!limits.TryGetValue(dimension, out var limit)) continue;
                var current = used.TryGetValue(dimension, out var value) ? value : 0;
                // The threshold uses the account's warning percent with the tightest limit and
                // highest usage; the stored warned flag is looked up only for the account scope
                // key.
                if (IsWarning(current, limit, chain[0].WarningPercent) || _warned.Contains(WarnKey(chain[0].Key, dimension)))
                {
                    warnings.Add(dimension);
                }
            }
            return new BudgetInspect(accountId, instanceId, runId, limits, used, TightestRemaining(chain),
                warnings, runId != null && _parents.TryGetValue(runId, out var parent) ? parent : null,
                runId != null ? _kinds.GetValueOrDefault(runId) : null);
        }
    }

    /// <summary>
    /// Serialises policies, usage, active sets, runs, increment keys and warned keys into one JSON
    /// object that RestoreSnapshot reads back; the stored decisions behind the increment keys are
    /// not written.
    /// </summary>
    public JsonElement ExportSnapshot()
    {
        lock (_gate)
        {
            return WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("contract", "dramenex.workflow.vnext");
                writer.WriteNumber("contractVersion", 1);
                writer.WriteString("recordKind", "budget-snapshot");
                writer.WritePropertyName("policies");
                writer.WriteStartArray();
                // Policies are written without their keys; RestoreSnapshot rebuilds each key from
                // the run, instance and account ids.
                foreach (var policy in _policies.Values)
                {
                    writer.WriteStartObject();
                    writer.WriteString("accountId", policy.AccountId);
                    if (policy.InstanceId != null) writer.WriteString("instanceId", policy.InstanceId);
                    if (policy.RunId != null) writer.WriteString("runId", policy.RunId);
                    writer.WriteString("scope", policy.Scope);
                    writer.WriteString("source", policy.Source);
                    writer.WriteNumber("warningPercent", policy.WarningPercent);
                    writer.WritePropertyName("limits");
                    writer.WriteStartObject();
                    // Dimensions are written in the order of WorkflowVNextBudgets.Dimensions, and
                    // only those present, which keeps output order independent of insertion order.
                    foreach (var dimension in WorkflowVNextBudgets.Dimensions)
                    {
                        if (policy.Limits.TryGetValue(dimension, out var value)) writer.WriteNumber(dimension, value);
                    }
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("used");
                writer.WriteStartObject();
                foreach (var (scope, counts) in _used)
                {
                    writer.WritePropertyName(scope);
                    writer.WriteStartObject();
                    foreach (var dimension in WorkflowVNextBudgets.Dimensions)
                    {
                        if (counts.TryGetValue(dimension, out var value)) writer.WriteNumber(dimension, value);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WritePropertyName("active");
                writer.WriteStartObject();
                foreach (var (scope, runs) in _active)
                {
                    writer.WritePropertyName(scope);
                    writer.WriteStartArray();
                    foreach (var run in runs) writer.WriteStringValue(run);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                writer.WritePropertyName("runs");
                writer.WriteStartArray();
                foreach (var (run, account) in _runAccounts)
                {
                    writer.WriteStartObject();
                    writer.WriteString("runId", run);
                    writer.WriteString("accountId", account);
                    if (_runInstances.TryGetValue(run, out var instance)) writer.WriteString("instanceId", instance);
                    if (_parents.TryGetValue(run, out var parent)) writer.WriteString("parentRunId", parent);
                    if (_kinds.TryGetValue(run, out var kind)) writer.WriteString("invokeKind", kind);
                    writer.WriteBoolean("completed", _completed.Contains(run));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("increments");
                writer.WriteStartArray();
                // Only the keys are written, so after a restore a replay returns a generic
                // "restored" decision rather than the original one.
                foreach (var key in _increments.Keys) writer.WriteStringValue(key);
                writer.WriteEndArray();
                writer.WritePropertyName("warned");
                writer.WriteStartArray();
                foreach (var key in _warned) writer.WriteStringValue(key);
                writer.WriteEndArray();
                writer.WriteEndObject();
            });
        }
    }

    /// <summary>
    /// Replaces all state with the contents of a snapshot; sections that are missing or of the
    /// wrong JSON type are skipped and leave their part empty.
    /// </summary>
    public BudgetDecision RestoreSnapshot(JsonElement snapshot, long now)
    {
        lock (_gate)
        {
            if (snapshot.ValueKind != JsonValueKind.Object) return Deny("rejected", "invalid_budget_snapshot", now);
            var recordKind = snapshot.TryGetProperty("recordKind", out var rk) && rk.ValueKind == JsonValueKind.String ? rk.GetString() : null;
            // A missing recordKind is accepted; only a present string that differs is rejected.
            if (recordKind != null && recordKind != "budget-snapshot") return Deny("rejected", "unknown_record_kind", now);
            // Everything is cleared before any section is read; the audit list is kept.
            _policies.Clear();
            _used.Clear();
            _active.Clear();
            _parents.Clear();
            _kinds.Clear();
            _runAccounts.Clear();
            _runInstances.Clear();
            _increments.Clear();
            _completed.Clear();
            _warned.Clear();
            if (snapshot.TryGetProperty("policies", out var policies) && policies.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in policies.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var account = StringProp(item, "accountId");
                    // A blank or secret-looking account id ends the restore with a denial.
                    if (string.IsNullOrWhiteSpace(account) || WorkflowVNextBudgets.LooksLikeSecret(account)) return Deny("rejected", "secret_in_counter", now);
                    var instance = StringProp(item, "instanceId");
                    var run = StringProp(item, "runId");
                    // Defaults make a bare entry an admin account policy.
                    var scope = StringProp(item, "scope") ?? "account";
                    var source = StringProp(item, "source") ?? "admin";
                    var limits = WorkflowVNextBudgets.ReadLimits(item);
                    var warning = WorkflowVNextBudgets.ReadWarningPercent(item);
                    // Same precedence as ScopePolicy.Key, so restored policies land under the keys
                    // the rest of the class looks up.
                    var key = run != null ? RunKey(run) : instance != null ? InstanceKey(instance) : AccountKey(account);
                    _policies[key] = new ScopePolicy(account, instance, run, scope, source, limits, warning);
                }
            }
            if (snapshot.TryGetProperty("used", out var used) && used.ValueKind == JsonValueKind.Object)
            {
                foreach (var scope in used.EnumerateObject())
                {
                    var counts = new Dictionary<string, long>(StringComparer.Ordinal);
                    if (scope.Value.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var dimension in scope.Value.EnumerateObject())
                        {
                            // Only known dimensions with non-negative values that fit a 64-bit
                            // integer are kept; others are dropped silently.
                            if (WorkflowVNextBudgets.IsDimension(dimension.Name) &&
                                dimension.Value.ValueKind == JsonValueKind.Number &&
                                dimension.Value.TryGetInt64(out var value) && value >= 0)
                            {
                                counts[dimension.Name] = value;
                            }
                        }
                    }
                    _used[scope.Name] = counts;
                }
            }
            if (snapshot.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.Object)
            {
                foreach (var scope in active.EnumerateObject())
                {
                    var activeRuns = new HashSet<string>(StringComparer.Ordinal);
                    if (scope.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in scope.Value.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String && item.GetString() is { } run) activeRuns.Add(run);
                        }
                    }
                    _active[scope.Name] = activeRuns;
                }
            }
            if (snapshot.TryGetProperty("runs", out var runs) && runs.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in runs.EnumerateArray())
                {
                    var run = StringProp(item, "runId");
                    var account = StringProp(item, "accountId");
                    // Entries without both a run id and an account id are skipped, not rejected.
                    if (run is null || account is null) continue;
                    if (WorkflowVNextBudgets.LooksLikeSecret(run) || WorkflowVNextBudgets.LooksLikeSecret(account))
                    {
                        return Deny("rejected", "secret_in_counter", now);
                    }
                    _runAccounts[run] = account;
                    if (StringProp(item, "instanceId") is { } instance) _runInstances[run] = instance;
                    if (StringProp(item, "parentRunId") is { } parent) _parents[run] = parent;
                    if (StringProp(item, "invokeKind") is { } kind) _kinds[run] = kind;
                    if (item.TryGetProperty("completed", out var completed) && completed.ValueKind == JsonValueKind.True) _completed.Add(run);
                }
            }
            if (snapshot.TryGetProperty("increments", out var increments) && increments.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in increments.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } key) continue;
                    if (WorkflowVNextBudgets.LooksLikeSecret(key)) return Deny("rejected", "secret_in_counter", now);
                    // Each key maps to a plain "restored" decision, so repeating that increment id
                    // after a restart returns success with Reused set and charges nothing.
                    _increments[key] = Ok("restored", now);
                }
            }
            if (snapshot.TryGetProperty("warned", out var warned) && warned.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in warned.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } key) _warned.Add(key);
                }
            }
            // Each restore, including one that changed nothing, appends one audit entry with
            // reason "restart".
            WriteAudit(now, "restored", reason: "restart");
            return Ok("restored", now);
        }
    }

    /// <summary>
    /// Shared commit path for Increment and CompleteRun: probes the chain, adds the amount to every
    /// scope, then reports against the scope with the smallest limit for the dimension; every
    /// outcome is stored under incrementId.
    /// </summary>
    private BudgetDecision Charge(
        List<ScopePolicy> chain,
        string dimension,
        long amount,
        long now,
        string accountId,
        string instanceId,
        string? runId,
        string? incrementId,
        string? invokeKind)
    {
        // The probe reads stored usage even for "concurrent-run", unlike Preflight.
        var blocked = Probe(chain, dimension, amount, occupancy: false);
        if (blocked != null)
        {
            var denied = Terminal(false, "denied", blocked.Value.Reason, now, accountId, instanceId, runId, dimension, blocked.Value.Scope, blocked.Value.Used, blocked.Value.Limit, chain, invokeKind);
            _increments[incrementId!] = denied;
            return denied;
        }
        // Every scope in the chain receives the amount, including scopes with no limit for this
        // dimension.
        foreach (var scope in chain)
        {
            var counts = UsedOf(scope.Key);
            var current = counts.TryGetValue(dimension, out var value) ? value : 0;
            // Written as a subtraction so the check itself cannot overflow; for example current
            // long.MaxValue - 2 with amount 5 is caught here.
            if (current > long.MaxValue - amount)
            {
                var overflow = Terminal(false, "denied", "budget_overflow", now, accountId, instanceId, runId, dimension, scope.Scope, current, scope.Limits.GetValueOrDefault(dimension), chain, invokeKind);
                _increments[incrementId!] = overflow;
                return overflow;
            }
            counts[dimension] = current + amount;
        }
        // The lowest limit decides the reported usage and warning; on a tie the earlier scope,
        // nearer the account, is used.
        var tightest = TightestScope(chain, dimension);
        // The amount is used as a fallback when the tightest scope has no counter, though the loop
        // above has just written one.
        var committed = UsedOf(tightest.Key).TryGetValue(dimension, out var current2) ? current2 : amount;
        var limit = tightest.Limits.GetValueOrDefault(dimension);
        // For example a limit of 200 with warning percent 80 warns once committed usage reaches
        // 160, since 160 × 100 = 200 × 80.
        var warning = IsWarning(committed, limit, tightest.WarningPercent);
        if (warning) _warned.Add(WarnKey(tightest.Key, dimension));
        var decision = new BudgetDecision(true, warning ? "warned" : "incremented", warning ? "budget_warning" : null, "success", null,
            dimension, tightest.Scope, committed, limit, warning, false, tightest.WarningPercent, null, null, TightestRemaining(chain), invokeKind);
        _increments[incrementId!] = decision;
        WriteAudit(now, decision.Action, dimension, tightest.Scope, accountId, instanceId, runId, committed, limit, decision.Reason, decision.Outcome, invokeKind);
        return decision;
    }

    /// <summary>
    /// Returns the first scope in chain order where adding amount would overflow or exceed the
    /// limit, or null when all fit; scopes without a limit for the dimension are skipped.
    /// </summary>
    private (string Reason, string Scope, long Used, long Limit)? Probe(
        List<ScopePolicy> chain,
        string dimension,
        long amount,
        bool occupancy)
    {
        foreach (var scope in chain)
        {
            if (!scope.Limits.TryGetValue(dimension, out var limit)) continue;
            // With occupancy set, "concurrent-run" counts runs currently in the scope's active set
            // instead of the stored counter.
            var current = occupancy && dimension == "concurrent-run"
                ? _active.TryGetValue(scope.Key, out var active) ? active.Count : 0
                : UsedOf(scope.Key).TryGetValue(dimension, out var used) ? used : 0;
            // Skipped for a zero amount, which cannot overflow.
            if (amount > 0 && current > long.MaxValue - amount)
            {
                return ("budget_overflow", scope.Scope, current, limit);
            }
            // Used in the result is the projected total; for example limit 5, current 4 and amount
            // 2 gives budget_exhausted with used 6.
            if (current + amount > limit) return ("budget_exhausted", scope.Scope, current + amount, limit);
        }
        return null;
    }

    /// <summary>
    /// Builds the chain in order: account policy, instance policy when one exists, then run
    /// policies for the run and its ancestors; chain[0] is always the account policy on success.
    /// </summary>
    private bool TryResolve(string accountId, string? instanceId, string? runId, out List<ScopePolicy> chain, out BudgetDecision missing)
    {
        chain = [];
        if (!_policies.TryGetValue(AccountKey(accountId), out var account))
        {
            // Timestamp 0 is written to the audit for denials raised here, since no time is passed
            // in.
            missing = Deny("rejected", "missing_budget_policy", 0, accountId, instanceId, runId);
            return false;
        }
        chain.Add(account);
        // A missing instance policy is not an error; the chain simply has no instance level.
        if (!string.IsNullOrWhiteSpace(instanceId) && _policies.TryGetValue(InstanceKey(instanceId), out var instance))
        {
            if (!StringComparer.Ordinal.Equals(instance.AccountId, accountId))
            {
                missing = Deny("rejected", "foreign_tenant", 0, accountId, instanceId, runId);
                return false;
            }
            chain.Add(instance);
        }
        var current = runId;
        var guard = 0;
        // At most ten run levels are followed, which also ends the walk on a cycle in the parent
        // links.
        while (!string.IsNullOrWhiteSpace(current) && guard++ < 10)
        {
            if (_policies.TryGetValue(RunKey(current!), out var run)) chain.Add(run);
            // On a missing parent TryGetValue sets current to null, and the loop ends.
            if (!_parents.TryGetValue(current!, out current)) break;
        }
        missing = Ok("resolved", 0, accountId, instanceId, runId);
        return true;
    }

    /// <summary>
    /// Ignores failure and returns whatever chain was built, which is empty when the account policy
    /// is missing.
    /// </summary>
    private List<ScopePolicy> ResolveChain(string accountId, string instanceId, string? runId)
    {
        TryResolve(accountId, instanceId, runId, out var chain, out _);
        return chain;
    }

    /// <summary>
    /// Per dimension, the smallest limit set by any scope in the chain.
    /// </summary>
    private Dictionary<string, long> TightestLimits(List<ScopePolicy> chain)
    {
        var limits = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var scope in chain)
        {
            foreach (var (dimension, limit) in scope.Limits)
            {
                if (!limits.TryGetValue(dimension, out var existing) || limit < existing) limits[dimension] = limit;
            }
        }
        return limits;
    }

    /// <summary>
    /// Only dimensions present in limits are reported, each as the highest usage among the chain's
    /// scopes, or 0.
    /// </summary>
    private Dictionary<string, long> TightestUsed(List<ScopePolicy> chain, IReadOnlyDictionary<string, long> limits)
    {
        var used = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var dimension in limits.Keys)
        {
            long max = 0;
            foreach (var scope in chain)
            {
                var value = UsedOf(scope.Key).TryGetValue(dimension, out var current) ? current : 0L;
                if (value > max) max = value;
            }
            used[dimension] = max;
        }
        return used;
    }

    /// <summary>
    /// Per dimension, the smallest remaining value WorkflowVNextBudgets.Remaining gives for any
    /// scope in the chain.
    /// </summary>
    private IReadOnlyDictionary<string, long> TightestRemaining(List<ScopePolicy> chain)
    {
        var remaining = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var scope in chain)
        {
            foreach (var (dimension, left) in WorkflowVNextBudgets.Remaining(scope.Limits, UsedOf(scope.Key)))
            {
                if (!remaining.TryGetValue(dimension, out var existing) || left < existing) remaining[dimension] = left;
            }
        }
        return remaining;
    }

    private ScopePolicy TightestScope(List<ScopePolicy> chain, string dimension)
    {
        ScopePolicy? best = null;
        foreach (var scope in chain)
        {
            if (!scope.Limits.TryGetValue(dimension, out var limit)) continue;
            // A strict comparison keeps the earliest scope on ties.
            if (best is null || limit < best.Limits.GetValueOrDefault(dimension, long.MaxValue)) best = scope;
        }
        // Falls back to the account policy when no scope limits the dimension.
        return best ?? chain[0];
    }

    /// <summary>
    /// Creates and stores an empty counter map on first use, so callers can write into the returned
    /// map directly.
    /// </summary>
    private Dictionary<string, long> UsedOf(string key)
    {
        if (!_used.TryGetValue(key, out var counts))
        {
            counts = new Dictionary<string, long>(StringComparer.Ordinal);
            _used[key] = counts;
        }
        return counts;
    }

    /// <summary>
    /// Empty when the key has no policy.
    /// </summary>
    private IReadOnlyDictionary<string, long> RemainingOf(string key)
    {
        return _policies.TryGetValue(key, out var policy)
            ? WorkflowVNextBudgets.Remaining(policy.Limits, UsedOf(key))
            : new Dictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Adding a run already present leaves the count unchanged, so repeated occupation does not
    /// inflate "concurrent-run".
    /// </summary>
    private void Occupy(string key, string runId)
    {
        if (!_active.TryGetValue(key, out var runs))
        {
            runs = new HashSet<string>(StringComparer.Ordinal);
            _active[key] = runs;
        }
        runs.Add(runId);
        UsedOf(key)["concurrent-run"] = runs.Count;
    }

    /// <summary>
    /// Removes the run from its account, instance and own run scope, and from every ancestor run
    /// scope reachable through parent links.
    /// </summary>
    private void ReleaseOccupancy(string accountId, string? instanceId, string runId)
    {
        ReleaseOne(AccountKey(accountId), runId);
        ReleaseOne(InstanceKey(instanceId!), runId);
        ReleaseOne(RunKey(runId), runId);
        var current = runId;
        var seen = new HashSet<string>(StringComparer.Ordinal) { runId };
        // The seen set stops the walk on a parent cycle.
        while (_parents.TryGetValue(current, out var parent) && seen.Add(parent))
        {
            ReleaseOne(RunKey(parent), runId);
            current = parent;
        }
    }

    /// <summary>
    /// Scopes with no active set are ignored; otherwise the "concurrent-run" counter is reset to
    /// the set's new size.
    /// </summary>
    private void ReleaseOne(string key, string runId)
    {
        if (!_active.TryGetValue(key, out var runs)) return;
        runs.Remove(runId);
        UsedOf(key)["concurrent-run"] = runs.Count;
    }

    /// <summary>
    /// Common gate for public entry points: true with a denial when any identifier looks like a
    /// secret, the run belongs to another account, or the instance policy does.
    /// </summary>
    private bool ForeignOrSecret(string accountId, string? instanceId, string? runId, long now, out BudgetDecision denied,
        string? incrementId = null, string? parentRunId = null, string? invokeKind = null)
    {
        // The secret denial carries no identifiers, so the suspect value is not written to the
        // audit.
        foreach (var value in new[] { accountId, instanceId, runId, incrementId, parentRunId, invokeKind })
        {
            if (WorkflowVNextBudgets.LooksLikeSecret(value))
            {
                denied = Deny("rejected", "secret_in_counter", now);
                return true;
            }
        }
        // A null run id is looked up as an empty string, which matches only if a run was
        // registered under that id.
        if (_runAccounts.TryGetValue(runId ?? "", out var owner) && !StringComparer.Ordinal.Equals(owner, accountId))
        {
            denied = Deny("rejected", "foreign_tenant", now, accountId, instanceId, runId, invokeKind : invokeKind);
            return true;
        }
        if (!string.IsNullOrWhiteSpace(instanceId) &&
            _policies.TryGetValue(InstanceKey(instanceId), out var instance) &&
            !StringComparer.Ordinal.Equals(instance.AccountId, accountId))
        {
            denied = Deny("rejected", "foreign_tenant", now, accountId, instanceId, runId, invokeKind : invokeKind);
            return true;
        }
        denied = Ok("ok", now);
        return false;
    }

    /// <summary>
    /// Copies the ceiling and lets requested values replace it dimension by dimension; dimensions
    /// only in the request are added as well.
    /// </summary>
    private static Dictionary<string, long> MergeLimits(IReadOnlyDictionary<string, long> ceiling, IReadOnlyDictionary<string, long> requested)
    {
        var merged = new Dictionary<string, long>(ceiling, StringComparer.Ordinal);
        foreach (var (dimension, limit) in requested) merged[dimension] = limit;
        return merged;
    }

    /// <summary>
    /// Warns from the threshold up to and including the limit; limit 0 never warns, nor does usage
    /// already past the limit.
    /// </summary>
    private static bool IsWarning(long used, long limit, int percent)
    {
        return limit > 0 && used * 100 >= limit * percent && used <= limit;
    }

    private static string AccountKey(string accountId) => "account:" + accountId;
    private static string InstanceKey(string instanceId) => "instance:" + instanceId;
    private static string RunKey(string runId) => "run:" + runId;
    private static string WarnKey(string scopeKey, string dimension) => scopeKey + ":" + dimension;

    /// <summary>
    /// Builds a denial for a budget check and audits it; unlike Deny it keeps the caller's outcome
    /// and, when a chain is given, the account's warning percent and the remaining amounts.
    /// </summary>
    private BudgetDecision Terminal(
        bool ok,
        string outcome,
        string reason,
        long now,
        string accountId,
        string? instanceId,
        string? runId,
        string? dimension,
        string? scope,
        long used,
        long limit,
        List<ScopePolicy>? chain = null,
        string? invokeKind = null)
    {
        var diagnostic = WorkflowVNextBudgets.TypedError(reason, dimension, scope, used, limit);
        WriteAudit(now, "denied", dimension, scope, accountId, instanceId, runId, used, limit, reason, outcome, invokeKind);
        // The action is fixed to "denied" whatever the outcome argument says.
        return new BudgetDecision(ok, "denied", reason, outcome, "denied", dimension, scope, used, limit, false, false,
            chain is { Count: > 0 } ? chain[0].WarningPercent : null, diagnostic,
            null, chain is null ? null : TightestRemaining(chain), invokeKind);
    }

    /// <summary>
    /// Builds and audits a rejection with an optional typed diagnostic; it carries no warning
    /// percent or remaining amounts.
    /// </summary>
    private BudgetDecision Deny(
        string action,
        string reason,
        long now,
        string? accountId = null,
        string? instanceId = null,
        string? runId = null,
        string? dimension = null,
        string? scope = null,
        long used = 0,
        long limit = 0,
        string? invokeKind = null)
    {
        var diagnostic = WorkflowVNextBudgets.TypedError(reason, dimension, scope, used, limit);
        WriteAudit(now, action, dimension, scope, accountId, instanceId, runId, used, limit, reason, "denied", invokeKind);
        return new BudgetDecision(false, action, reason, "denied", "denied", dimension, scope, used, limit, false, false, null, diagnostic,
            null, null, invokeKind);
    }

    /// <summary>
    /// Success decisions are not audited here; the id arguments are accepted but not placed in the
    /// decision.
    /// </summary>
    private BudgetDecision Ok(
        string action,
        long now,
        string? accountId = null,
        string? instanceId = null,
        string? runId = null,
        IReadOnlyDictionary<string, long>? remaining = null)
    {
        return new BudgetDecision(true, action, null, "success", null, null, null, 0, 0, false, false, null, null, null, remaining, null);
    }

    /// <summary>
    /// Each entry is tagged with the same fixed event name.
    /// </summary>
    private void WriteAudit(
        long at,
        string action,
        string? dimension = null,
        string? scope = null,
        string? accountId = null,
        string? instanceId = null,
        string? runId = null,
        long? used = null,
        long? limit = null,
        string? reason = null,
        string? outcome = null,
        string? invokeKind = null)
    {
        _audit.Add(new BudgetAuditEntry(at, action, "dramenex.workflow.vnext.budget.updated", dimension, scope, accountId, instanceId, runId, used, limit, reason, outcome, invokeKind));
    }

    /// <summary>
    /// Returns null for a missing property or any non-string value.
    /// </summary>
    private static string? StringProp(JsonElement document, string name)
    {
        return document.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }
}
