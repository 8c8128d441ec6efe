/*
 * Keeps in-memory concurrency leases for workflow instances, grouped by a scope key, and decides
 * for each admission whether to grant, skip, reject, queue or cancel the oldest holder. Every
 * public member takes the single lock, so leases, per-scope queues, recorded side effects,
 * acknowledgements, the audit trail and the id counter all change together. A lease moves from
 * held to expired, released or cancelled. Each grant or takeover raises its generation and derives
 * a new fencing token, which AssertHeld uses to turn away callers holding an older one. Releasing
 * a lease hands its slot to the head of that scope's queue. Time is whatever `now` the caller
 * passes in; the store reads no clock.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextConcurrencyStore
{
    private readonly object _gate = new();
    /// <summary>
    /// Leases keyed by lease id. The shown methods replace entries with a new status but never
    /// remove them, so finished leases stay visible to ExpiredLeases and to fence checks.
    /// </summary>
    private readonly Dictionary<string, ConcurrencyLeaseState> _leases = new(StringComparer.Ordinal);
    /// <summary>
    /// Waiting entries per scope key in arrival order; Enqueue appends and DequeueGrant takes from
    /// index 0.
    /// </summary>
    private readonly Dictionary<string, List<ConcurrencyQueueEntry>> _queue = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed side effects keyed by effect id, with the token that recorded them, so a repeat
    /// under the same token is reported as reused.
    /// </summary>
    private readonly Dictionary<string, (string Status, string FencingToken, long At)> _effects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string FencingToken, long At)> _acks = new(StringComparer.Ordinal);
    private readonly List<ConcurrencyAuditEntry> _audit = [];
    /// <summary>
    /// One counter feeds both queue ids ("q_") and lease ids ("wlease_"), so numbers never repeat
    /// across the two within one store; a queue entry taking 5 makes the next lease wlease_6.
    /// </summary>
    private int _seq;

    public IReadOnlyList<ConcurrencyAuditEntry> Audit
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy so callers can read it after the lock is released while writers
                // keep appending.
                return _audit.ToArray();
            }
        }
    }

    public ConcurrencyAdmitResult Admit(string instanceId, string owner, JsonElement policy, long now, string? runId = null, string slotKind = "run", long? ttlMs = null, string? accountId = null, IWorkflowVNextInputAuthority? authority = null)
    {
        lock (_gate)
        {
            var diagnostics = new List<WorkflowDiagnostic>();
            // Policy validation runs before any other check, so a bad policy reports its first
            // diagnostic code even when instanceId or owner is also missing; none of these early
            // rejections write an audit entry.
            WorkflowVNextConcurrency.ValidatePolicy(policy, "/concurrency", diagnostics);
            if (diagnostics.Count > 0)
            {
                return new ConcurrencyAdmitResult(false, "rejected", diagnostics[0].Code, "denied");
            }

            var normalized = WorkflowVNextConcurrency.NormalizePolicy(policy);
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return new ConcurrencyAdmitResult(false, "rejected", "missing_instanceId", "denied");
            }

            if (string.IsNullOrWhiteSpace(owner))
            {
                return new ConcurrencyAdmitResult(false, "rejected", "missing_owner", "denied");
            }

            // Expiring stale leases first keeps their slots out of the active count below.
            ExpireHeld(now);
            var authorizationError = AuthorizeSingleton(normalized, accountId, authority);
            if (authorizationError is not null)
            {
                return new ConcurrencyAdmitResult(false, "rejected", authorizationError, "denied");
            }

            var key = WorkflowVNextConcurrency.ScopeKey(instanceId, normalized);
            // An unknown slot kind falls back to "run"; a missing, zero or negative TTL falls back
            // to 30 seconds, so now 1000 gives ExpiresAt 31000.
            var slot = WorkflowVNextConcurrency.SlotKinds.Contains(slotKind) ? slotKind : "run";
            var ttl = ttlMs is > 0 ? ttlMs.Value : 30_000L;
            var active = ActiveLeases(key, now);
            if (active.Count < normalized.MaxConcurrency)
            {
                // With room left, an expired lease in the same scope is reused: Grant keeps its id
                // and CreatedAt and bumps its generation, which changes the token so the old
                // holder no longer passes AssertHeld. With none, a fresh lease id is drawn.
                var previous = ExpiredLeases(key, now).FirstOrDefault();
                var lease = Grant(previous, instanceId, runId, owner, normalized, key, slot, now, ttl, previous is null ? "claimed" : "takeover");
                return new ConcurrencyAdmitResult(true, previous is null ? "claimed" : "takeover", null, "success", lease);
            }

            // From here the scope is full, and the overlap mode decides the outcome.
            if (normalized.Overlap == "skip")
            {
                WriteAudit(now, "skipped", null, owner, null, null, "overlap_skipped", key);
                return new ConcurrencyAdmitResult(false, "skipped", "overlap_skipped", "skipped");
            }

            if (normalized.Overlap == "reject")
            {
                WriteAudit(now, "rejected", null, owner, null, null, "overlap_rejected", key);
                return new ConcurrencyAdmitResult(false, "rejected", "overlap_rejected", "denied");
            }

            if (normalized.Overlap == "queue")
            {
                var queued = Enqueue(key, new ConcurrencyQueueEntry(
                    "q_" + (++_seq),
                    instanceId,
                    runId,
                    owner,
                    normalized,
                    slot,
                    now));
                WriteAudit(now, "queued", null, owner, null, null, "overlap_queued", key);
                return new ConcurrencyAdmitResult(false, "queued", "overlap_queued", "queued", Queued: queued);
            }

            // Any overlap value other than skip, reject or queue ends here. The oldest active
            // lease by CreatedAt, ties broken by ordinal id, is cancelled, and the newcomer gets a
            // fresh id whose generation continues from it: an oldest lease at generation 3 yields
            // a replacement at generation 4.
            var oldest = active.OrderBy(item => item.CreatedAt).ThenBy(item => item.Id, StringComparer.Ordinal).First();
            Cancel(oldest, now, "cancel-previous");
            var replacement = Grant(null, instanceId, runId, owner, normalized, key, slot, now, ttl, "claimed", oldest.Generation + 1);
            return new ConcurrencyAdmitResult(true, "cancel-previous", null, "success", replacement, oldest);
        }
    }

    public ConcurrencyFenceResult Heartbeat(string leaseId, string owner, string fencingToken, long now, long? ttlMs = null)
    {
        lock (_gate)
        {
            _leases.TryGetValue(leaseId, out var lease);
            // Expired leases are not allowed here, so a holder that missed its deadline has to
            // take over or be readmitted rather than extend.
            var held = AssertHeld(lease, owner, fencingToken, now);
            if (!held.Accepted)
            {
                WriteAudit(now, "stale-rejected", leaseId, owner, lease?.Generation, fencingToken, held.Reason);
                return held;
            }

            var ttl = ttlMs is > 0 ? ttlMs.Value : 30_000L;
            // Only the timestamps and status change; id, generation and token stay the same, so
            // the caller keeps using its token.
            var next = lease! with { HeartbeatAt = now, ExpiresAt = now + ttl, Status = "held" };
            _leases[leaseId] = next;
            WriteAudit(now, "heartbeat", leaseId, owner, next.Generation, next.FencingToken, null, next.ScopeKey);
            return new ConcurrencyFenceResult(true, null, next);
        }
    }

    public ConcurrencyFenceResult Takeover(string leaseId, string owner, long now, long? ttlMs = null)
    {
        lock (_gate)
        {
            // ExpireHeld is not run first, so a held lease past ExpiresAt is judged by the time
            // comparison below rather than by its status.
            if (!_leases.TryGetValue(leaseId, out var lease))
            {
                return new ConcurrencyFenceResult(false, "lease_not_found");
            }

            if (string.IsNullOrWhiteSpace(owner))
            {
                return new ConcurrencyFenceResult(false, "missing_owner");
            }

            // A held lease that has not yet expired blocks takeover, and so does a full scope.
            if (lease.Status == "held" && lease.ExpiresAt > now)
            {
                WriteAudit(now, "stale-rejected", leaseId, owner, lease.Generation, null, "lease_not_expired");
                return new ConcurrencyFenceResult(false, "lease_not_expired", lease);
            }

            // The limit checked is the MaxConcurrency stored on the lease at grant time.
            if (ActiveLeases(lease.ScopeKey, now).Count >= lease.MaxConcurrency)
            {
                WriteAudit(now, "rejected", leaseId, owner, lease.Generation, null, "overlap_rejected", lease.ScopeKey);
                return new ConcurrencyFenceResult(false, "overlap_rejected", lease);
            }

            var ttl = ttlMs is > 0 ? ttlMs.Value : 30_000L;
            // Reusing the lease keeps its id, instance, run, slot and CreatedAt, while Grant
            // raises the generation and issues a new token to the new owner.
            var next = Grant(lease, lease.InstanceId, lease.RunId, owner, PolicyFrom(lease), lease.ScopeKey, lease.SlotKind, now, ttl, "takeover");
            return new ConcurrencyFenceResult(true, null, next);
        }
    }

    public ConcurrencyFenceResult Release(string leaseId, string owner, string fencingToken, long now, long? ttlMs = null)
    {
        lock (_gate)
        {
            _leases.TryGetValue(leaseId, out var lease);
            // allowExpired lets the owner release a lease that lapsed but was never cancelled or
            // released, so its slot can still be handed on.
            var held = AssertHeld(lease, owner, fencingToken, now, allowExpired: true);
            if (!held.Accepted)
            {
                WriteAudit(now, "stale-rejected", leaseId, owner, lease?.Generation, fencingToken, held.Reason);
                return held;
            }

            var next = lease! with { Status = "released", ReleasedAt = now };
            _leases[leaseId] = next;
            WriteAudit(now, "released", leaseId, owner, next.Generation, next.FencingToken, null, next.ScopeKey);
            // At most one queued entry is admitted per release.
            var granted = DequeueGrant(lease.ScopeKey, now, ttlMs is > 0 ? ttlMs.Value : 30_000L);
            return new ConcurrencyFenceResult(true, null, next, granted);
        }
    }

    public ConcurrencyFenceResult AssertFence(string leaseId, string fencingToken, long now)
    {
        lock (_gate)
        {
            _leases.TryGetValue(leaseId, out var lease);
            // Passing the lease's own owner makes the owner check always match, so only token,
            // status and expiry decide.
            return AssertHeld(lease, lease?.Owner, fencingToken, now);
        }
    }

    public ConcurrencyFenceResult ApplySideEffect(string leaseId, string fencingToken, string effectId, long now)
    {
        lock (_gate)
        {
            _leases.TryGetValue(leaseId, out var lease);
            var held = AssertHeld(lease, lease?.Owner, fencingToken, now);
            if (!held.Accepted)
            {
                WriteAudit(now, "stale-rejected", leaseId, null, null, fencingToken, held.Reason ?? "stale_fencing_token");
                return new ConcurrencyFenceResult(false, held.Reason ?? "stale_fencing_token");
            }

            // A blank effect id falls back to one key per lease, so such effects are deduplicated
            // per lease rather than per call.
            var key = string.IsNullOrWhiteSpace(effectId) ? leaseId + ":effect" : effectId;
            // An effect completed under another token is refused: after a takeover raises the
            // generation, the new holder's token differs from the recorded one, so it gets
            // stale_fencing_token instead of a reuse.
            if (_effects.TryGetValue(key, out var recorded) && recorded.Status == "completed")
            {
                if (!string.Equals(recorded.FencingToken, fencingToken, StringComparison.Ordinal))
                {
                    return new ConcurrencyFenceResult(false, "stale_fencing_token");
                }

                return new ConcurrencyFenceResult(true, Lease: lease, Reused: true);
            }

            _effects[key] = ("completed", fencingToken, now);
            return new ConcurrencyFenceResult(true, Lease: lease);
        }
    }

    public ConcurrencyFenceResult AcknowledgeEvent(string leaseId, string fencingToken, string eventId, long now)
    {
        lock (_gate)
        {
            _leases.TryGetValue(leaseId, out var lease);
            var held = AssertHeld(lease, lease?.Owner, fencingToken, now);
            if (!held.Accepted)
            {
                WriteAudit(now, "stale-rejected", leaseId, null, null, fencingToken, held.Reason ?? "stale_fencing_token");
                return new ConcurrencyFenceResult(false, held.Reason ?? "stale_fencing_token");
            }

            var key = string.IsNullOrWhiteSpace(eventId) ? leaseId + ":event" : eventId;
            // Follows the same pattern as side effects, but any recorded ack counts, since acks
            // store only a token and a time.
            if (_acks.TryGetValue(key, out var acked))
            {
                if (!string.Equals(acked.FencingToken, fencingToken, StringComparison.Ordinal))
                {
                    return new ConcurrencyFenceResult(false, "stale_fencing_token");
                }

                return new ConcurrencyFenceResult(true, Lease: lease, Reused: true);
            }

            _acks[key] = (fencingToken, now);
            return new ConcurrencyFenceResult(true, Lease: lease);
        }
    }

    public int CountActiveOwners(string instanceId, JsonElement policy, long now)
    {
        lock (_gate)
        {
            ExpireHeld(now);
            var key = WorkflowVNextConcurrency.ScopeKey(instanceId, policy);
            // Owners are counted once each, so one owner holding two slots adds one.
            return ActiveLeases(key, now).Select(item => item.Owner).Distinct(StringComparer.Ordinal).Count();
        }
    }

    public IReadOnlyList<ConcurrencyLeaseState> ListActive(string instanceId, JsonElement policy, long now)
    {
        lock (_gate)
        {
            ExpireHeld(now);
            var key = WorkflowVNextConcurrency.ScopeKey(instanceId, policy);
            // The result is a new list built by ActiveLeases, not a live view of the store.
            return ActiveLeases(key, now);
        }
    }

    /// <summary>
    /// Only resource-scoped policies are checked. The checks run in order, and the first failure's
    /// code is returned.
    /// </summary>
    private static string? AuthorizeSingleton(ConcurrencyPolicyState policy, string? accountId, IWorkflowVNextInputAuthority? authority)
    {
        if (policy.Scope != "resource")
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(policy.SingletonKey))
        {
            return "missing_singleton_key";
        }

        if (WorkflowVNextConcurrency.LooksLikeSecret(policy.SingletonKey))
        {
            return "secret_in_singleton_key";
        }

        if (!WorkflowVNextConcurrency.IsResourceHandle(policy.SingletonKey))
        {
            return "invalid_singleton_key";
        }

        if (authority is null)
        {
            return "missing_singleton_authorization";
        }

        WorkflowVNextInputRefResolution? foreignResolution = null;
        WorkflowVNextInputRefResolution? revokedResolution = null;
        // The key is tried as both intent kinds, and either one being authorized is enough. A null
        // accountId is passed as an empty string.
        foreach (var intentKind in new[] { "resource", "provider-account" })
        {
            var resolution = authority.Resolve(accountId ?? "", intentKind, policy.SingletonKey);
            if (resolution.State == WorkflowVNextInputRefState.Authorized)
            {
                return null;
            }
            if (resolution.State == WorkflowVNextInputRefState.Foreign)
            {
                foreignResolution = resolution;
            }
            if (resolution.State == WorkflowVNextInputRefState.Revoked)
            {
                revokedResolution = resolution;
            }
        }

        // When neither kind authorizes, revoked outranks foreign, and anything else is
        // unauthorized. For example, resource foreign plus provider-account revoked yields
        // revoked_singleton_key.
        if (revokedResolution is not null)
        {
            return "revoked_singleton_key";
        }

        return foreignResolution is not null ? "foreign_singleton_key" : "unauthorized_singleton_key";
    }

    private ConcurrencyLeaseState Grant(
        ConcurrencyLeaseState? existing,
        string instanceId,
        string? runId,
        string owner,
        ConcurrencyPolicyState policy,
        string key,
        string slotKind,
        long now,
        long ttlMs,
        string reason,
        int? generation = null)
    {
        var id = existing?.Id ?? "wlease_" + (++_seq);
        // An explicit generation wins; otherwise the existing generation plus one, or 1 for a new
        // lease. A takeover of generation 2 gives 3 under the same id.
        var gen = generation ?? (existing?.Generation ?? 0) + 1;
        var token = WorkflowVNextConcurrency.FencingToken(id, gen);
        // A policy without overlap or MaxConcurrency is stored as "reject" and 1, and Takeover
        // later reads these back through PolicyFrom.
        var next = new ConcurrencyLeaseState(
            id,
            instanceId,
            runId ?? existing?.RunId,
            policy.Scope,
            policy.SingletonKey,
            owner,
            gen,
            token,
            now + ttlMs,
            now,
            existing?.CreatedAt ?? now,
            "held",
            slotKind,
            policy.WaitingSlot,
            policy.HumanTaskSlot,
            policy.Overlap ?? "reject",
            policy.MaxConcurrency ?? 1,
            key);
        // When an existing lease is passed, its entry is overwritten in place under the same id.
        _leases[id] = next;
        WriteAudit(now, reason, id, owner, gen, token, null, key);
        return next;
    }

    private ConcurrencyQueueEntry Enqueue(string key, ConcurrencyQueueEntry entry)
    {
        if (!_queue.TryGetValue(key, out var list))
        {
            list = new List<ConcurrencyQueueEntry>();
            _queue[key] = list;
        }

        list.Add(entry);
        return entry;
    }

    private ConcurrencyLeaseState? DequeueGrant(string key, long now, long ttlMs)
    {
        if (!_queue.TryGetValue(key, out var list) || list.Count == 0)
        {
            return null;
        }

        // The head is taken out and put back at index 0 if the scope is still full, so it keeps
        // its place for the next release.
        var entry = list[0];
        list.RemoveAt(0);
        ExpireHeld(now);
        var active = ActiveLeases(key, now).Count;
        // The limit comes from the queued entry's own policy, defaulting to 1.
        if (active >= (entry.Policy.MaxConcurrency ?? 1))
        {
            list.Insert(0, entry);
            return null;
        }

        return Grant(null, entry.InstanceId, entry.RunId, entry.Owner, entry.Policy, key, entry.SlotKind, now, ttlMs, "claimed");
    }

    private void Cancel(ConcurrencyLeaseState lease, long now, string reason)
    {
        // A cancelled lease keeps its token, and AssertHeld rejects it by status.
        var next = lease with { Status = "cancelled", CancelledAt = now };
        _leases[lease.Id] = next;
        WriteAudit(now, "cancelled", lease.Id, lease.Owner, lease.Generation, lease.FencingToken, reason, lease.ScopeKey);
    }

    private void ExpireHeld(long now)
    {
        // The loop walks a copy of the keys so entries can be replaced inside it.
        foreach (var id in _leases.Keys.ToArray())
        {
            var lease = _leases[id];
            if (lease.Status == "held" && lease.ExpiresAt <= now)
            {
                _leases[id] = lease with { Status = "expired" };
                WriteAudit(now, "expired", lease.Id, lease.Owner, lease.Generation, lease.FencingToken, null, lease.ScopeKey);
            }
        }
    }

    private List<ConcurrencyLeaseState> ActiveLeases(string key, long now)
    {
        // Whether a lease occupies a slot at this time is decided by ConsumesSlot.
        return _leases.Values.Where(item => item.ScopeKey == key && WorkflowVNextConcurrency.ConsumesSlot(item, now)).ToList();
    }

    private List<ConcurrencyLeaseState> ExpiredLeases(string key, long now)
    {
        // Held leases already past their deadline also match, so the result does not depend on
        // ExpireHeld having run.
        return _leases.Values.Where(item => item.ScopeKey == key && (item.Status == "expired" || (item.Status == "held" && item.ExpiresAt <= now))).ToList();
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: missing lease, missing token, wrong
    /// owner, wrong token, cancelled or released, then expiry. Every failure after the token check
    /// reports stale_fencing_token and carries the lease. A null owner skips the owner check.
    /// </summary>
    private static ConcurrencyFenceResult AssertHeld(ConcurrencyLeaseState? lease, string? owner, string? token, long now, bool allowExpired = false)
    {
        if (lease is null)
        {
            return new ConcurrencyFenceResult(false, "lease_not_found");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return new ConcurrencyFenceResult(false, "missing_fencingToken");
        }

        if (owner is not null && !string.Equals(lease.Owner, owner, StringComparison.Ordinal))
        {
            return new ConcurrencyFenceResult(false, "stale_fencing_token", lease);
        }

        if (!string.Equals(lease.FencingToken, token, StringComparison.Ordinal))
        {
            return new ConcurrencyFenceResult(false, "stale_fencing_token", lease);
        }

        if (lease.Status is "cancelled" or "released")
        {
            return new ConcurrencyFenceResult(false, "stale_fencing_token", lease);
        }

        // With allowExpired, a lease that is expired or past its deadline still passes. Without
        // it, only a held lease whose ExpiresAt is after now passes, so ExpiresAt 31000 fails at
        // now 31000.
        if (!allowExpired && (lease.Status != "held" || lease.ExpiresAt <= now))
        {
            return new ConcurrencyFenceResult(false, "stale_fencing_token", lease);
        }

        return new ConcurrencyFenceResult(true, Lease: lease);
    }

    private static ConcurrencyPolicyState PolicyFrom(ConcurrencyLeaseState lease)
    {
        // ResourceKey goes back into the SingletonKey position, matching where Grant took it from.
        return new ConcurrencyPolicyState(lease.MaxConcurrency, lease.Overlap, lease.Scope, lease.ResourceKey, lease.WaitingSlot, lease.HumanTaskSlot);
    }

    private void WriteAudit(long at, string action, string? leaseId = null, string? owner = null, int? generation = null, string? fencingToken = null, string? reason = null, string? scopeKey = null)
    {
        // Every entry carries the same event type string; only the other fields vary by action.
        _audit.Add(new ConcurrencyAuditEntry(at, action, "dramenex.workflow.vnext.lease.updated", leaseId, owner, generation, fencingToken, reason, scopeKey));
    }
}
