/*
 * Keeps workflow waits in memory and moves each one through scheduled, due, and then resumed or
 * cancelled, with a lease for each worker and a fence counter. Schedule normalizes a JSON wait
 * description and stores a row once per idempotency key. ClaimDue hands due rows to owners under
 * time-limited leases. Resume and Cancel end a row and start its retention period, Recover frees
 * expired leases, and Purge drops ended rows whose retention has passed. Every public method works
 * under one lock over the row dictionary and the set of paused instances, and callers only ever
 * receive copies made by Map.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextWaitStore
{
    /// <summary>
    /// Single monitor guarding both collections below, so a check and the update that follows it
    /// happen as one step.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Mutable rows keyed by wait id with ordinal comparison; the only place wait state lives.
    /// </summary>
    private readonly Dictionary<string, WaitRow> waits = new(StringComparer.Ordinal);
    /// <summary>
    /// Instances whose due waits ClaimDue and Resume refuse with "delay-admission" until SetPaused
    /// clears them.
    /// </summary>
    private readonly HashSet<string> pausedInstances = new(StringComparer.Ordinal);

    /// <summary>
    /// Seeds the store from records; a later record with the same Id overwrites an earlier one, and
    /// no instance starts paused.
    /// </summary>
    public WorkflowVNextWaitStore(IEnumerable<WorkflowVNextWaitRecord>? records = null)
    {
        if (records is null) return;
        foreach (var record in records) waits[record.Id] = WaitRow.From(record);
    }

    /// <summary>
    /// Copies every row, ordered by due time and then by id, so equal due times still give a fixed
    /// order.
    /// </summary>
    public IReadOnlyList<WorkflowVNextWaitRecord> Snapshot()
    {
        lock (gate)
        {
            return waits.Values
                .Select(Map)
                .OrderBy(item => item.DueAt)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public WorkflowVNextWaitRecord? Get(string id)
    {
        lock (gate)
            return waits.TryGetValue(id, out var row) ? Map(row) : null;
    }

    /// <summary>
    /// Finds the most recently created wait for a run and node pair, or null when none exists.
    /// </summary>
    public WorkflowVNextWaitRecord? Identity(string runId, string nodeId)
    {
        lock (gate)
            return waits.Values
                .Where(row => row.RunId == runId && row.NodeId == nodeId)
                .OrderByDescending(row => row.CreatedAt)
                .Select(Map)
                .FirstOrDefault();
    }

    /// <summary>
    /// Read-only view of scheduled or due rows at or before now; unlike ClaimDue it neither marks
    /// rows due nor leases them.
    /// </summary>
    public IReadOnlyList<WorkflowVNextWaitRecord> DueIndex(long now)
    {
        lock (gate)
        {
            return waits.Values
                .Where(row => row.Status is "scheduled" or "due" && row.DueAt <= now)
                .OrderBy(row => row.DueAt)
                .ThenBy(row => row.Id, StringComparer.Ordinal)
                .Select(Map)
                .ToArray();
        }
    }

    /// <summary>
    /// Creates a wait, or returns the existing one when a row already has the same idempotency key,
    /// even if the other arguments differ.
    /// </summary>
    public WorkflowVNextWaitRecord Schedule(string instanceId, string runId, string attemptId, string nodeId, JsonElement wait, long now, string? id = null, string? resumeToken = null)
    {
        var effective = WorkflowVNextWaits.NormalizeWait(wait);
        var due = WorkflowVNextWaits.ResolveDue(effective, now);
        var kind = due.WaitKind;
        // Token precedence: the explicit argument, then a string "resumeToken" in the wait JSON,
        // then one derived from runId and nodeId.
        var token = resumeToken ?? StringProp(effective, "resumeToken") ?? WorkflowVNextWaits.ResumeToken(runId, nodeId);
        if (!IsToken(token))
            throw new WorkflowVNextWaitException("invalid_resume_token", "resumeToken must be a stable opaque identifier.");
        // Only the exact policy "hold-slot" keeps a concurrency slot; any other value, or none,
        // counts as released.
        var policy = StringProp(effective, "concurrencyPolicy") ?? "release";
        var holds = policy == "hold-slot";
        // The key covers run, node, kind and token, so scheduling the same wait again yields the
        // same row.
        var key = WorkflowVNextWaits.IdempotencyKey(runId, nodeId, kind, token);
        lock (gate)
        {
            // Linear scan over every row; the dictionary is keyed by id, not by idempotency key.
            var existing = waits.Values.FirstOrDefault(row => row.IdempotencyKey == key);
            if (existing is not null) return Map(existing);
            var row = new WaitRow
            {
                Id = string.IsNullOrWhiteSpace(id) ? "wwait_" + Guid.NewGuid().ToString("N") : id!,
                InstanceId = instanceId,
                RunId = runId,
                AttemptId = attemptId,
                NodeId = nodeId,
                WaitKind = kind,
                DueAt = due.DueAt,
                Timezone = due.Timezone,
                Clock = due.Clock,
                Status = "scheduled",
                ResumeToken = token,
                Signal = StringProp(effective, "signal"),
                ConditionJson = ObjectJson(effective, "condition"),
                Released = !holds,
                ConsumesConcurrencySlot = holds,
                ConcurrencyPolicy = policy,
                CreatedAt = now,
                IdempotencyKey = key
            };
            // Checked before the row is stored, so an unapproved signal throws and leaves no row
            // behind; a signal wait without a signal name passes.
            if (kind == "signal" && row.Signal is not null && !WorkflowVNextWaits.ApprovedSignals.Contains(row.Signal))
                throw new WorkflowVNextWaitException("unknown_wait_signal", "signal must be an approved resume variant.");
            // Fence generation 0 marks a row that no owner has claimed yet.
            row.Audit.Add(new WorkflowVNextWaitAudit(now, "wait-scheduled", row.Id, 0, kind));
            waits[row.Id] = row;
            return Map(row);
        }
    }

    /// <summary>
    /// Pausing twice or resuming an unpaused instance is harmless because the set ignores
    /// duplicates and missing entries.
    /// </summary>
    public void SetPaused(string instanceId, bool paused)
    {
        lock (gate)
        {
            if (paused) pausedInstances.Add(instanceId);
            else pausedInstances.Remove(instanceId);
        }
    }

    /// <summary>
    /// Walks scheduled or due rows in due order and returns one claim per row it handles, up to
    /// limit; refused rows count toward limit too, and a limit of zero or less returns an empty
    /// list.
    /// </summary>
    public IReadOnlyList<WorkflowVNextWaitClaim> ClaimDue(long now, string owner, int limit = 32)
    {
        lock (gate)
        {
            var claims = new List<WorkflowVNextWaitClaim>();
            foreach (var row in waits.Values
                .Where(item => item.Status is "scheduled" or "due")
                .OrderBy(item => item.DueAt)
                .ThenBy(item => item.Id, StringComparer.Ordinal))
            {
                if (claims.Count >= limit) break;
                // Rows that are not yet due are skipped rather than ending the loop.
                if (row.DueAt > now) continue;
                // Runs before the pause check, so a paused instance's rows still become "due" even
                // though they are not leased.
                MarkDue(row, now);
                if (row.InstanceId is not null && pausedInstances.Contains(row.InstanceId))
                {
                    claims.Add(new WorkflowVNextWaitClaim(false, "delay-admission", Map(row), false, row.DueAt));
                    continue;
                }
                if (row.LeaseOwner is not null && row.LeaseExpiresAt is { } leaseExpiresAt && leaseExpiresAt > now)
                {
                    // An owner that already holds a live lease gets "claimed" again without a new
                    // fence or a longer lease.
                    if (string.Equals(row.LeaseOwner, owner, StringComparison.Ordinal))
                        claims.Add(new WorkflowVNextWaitClaim(true, "claimed", Map(row)));
                    else
                        claims.Add(new WorkflowVNextWaitClaim(false, "lease-held", Map(row), false, row.DueAt));
                    continue;
                }
                // A free row, or one whose lease has expired, is taken over here; bumping the
                // fence makes the previous holder's generation stale.
                row.LeaseOwner = owner;
                row.FenceGeneration += 1;
                // Example: claimed at now 1000, the lease runs until 31000; after that another
                // owner may take the row.
                row.LeaseExpiresAt = now + 30000L;
                row.Audit.Add(new WorkflowVNextWaitAudit(now, "wait-claimed", row.Id, row.FenceGeneration, owner));
                claims.Add(new WorkflowVNextWaitClaim(true, "claimed", Map(row)));
            }
            return claims;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: existence, terminal status, token, pause, signal or due time,
    /// then fence; the first failure is returned and leaves the row unchanged.
    /// </summary>
    public WorkflowVNextWaitResume Resume(string waitId, string resumeToken, long now, string? signal = null, int? fenceGeneration = null)
    {
        lock (gate)
        {
            if (!waits.TryGetValue(waitId, out var row))
                throw new WorkflowVNextWaitException("wait_not_found", "Wait was not found.");
            // Repeating a resume reports success with the second flag set and the reason
            // "already-resumed", and changes nothing.
            if (row.Status == "resumed") return new WorkflowVNextWaitResume(true, true, "already-resumed", Map(row));
            if (row.Status == "cancelled") return new WorkflowVNextWaitResume(false, false, "cancelled", Map(row));
            if (!string.Equals(row.ResumeToken, resumeToken, StringComparison.Ordinal))
                return new WorkflowVNextWaitResume(false, false, "resume-token-mismatch", Map(row));
            if (row.InstanceId is not null && pausedInstances.Contains(row.InstanceId))
                return new WorkflowVNextWaitResume(false, false, "delay-admission", Map(row));
            // Signal waits ignore DueAt and need an approved signal that matches the stored one
            // when one is stored; other kinds need DueAt at or before now.
            if (row.WaitKind == "signal")
            {
                if (signal is null || !WorkflowVNextWaits.ApprovedSignals.Contains(signal))
                    return new WorkflowVNextWaitResume(false, false, "unknown_wait_signal", Map(row));
                if (row.Signal is not null && !string.Equals(row.Signal, signal, StringComparison.Ordinal))
                    return new WorkflowVNextWaitResume(false, false, "signal-mismatch", Map(row));
            }
            else if (row.DueAt > now) return new WorkflowVNextWaitResume(false, false, "not-due", Map(row));
            // The fence is compared only when the caller passes one and the row has been claimed;
            // example: after two claims the fence is 2, so passing 1 returns "stale-fence".
            if (fenceGeneration is { } supplied && row.FenceGeneration != 0 && supplied != row.FenceGeneration)
                return new WorkflowVNextWaitResume(false, false, "stale-fence", Map(row));
            // Ending the row clears the lease and releases the slot; RetentionExpiresAt is what
            // later lets Purge remove it.
            row.Status = "resumed";
            row.ResumedAt = now;
            row.RetentionExpiresAt = now + 604800000L;
            row.LeaseOwner = null;
            row.LeaseExpiresAt = null;
            row.Released = true;
            row.Audit.Add(new WorkflowVNextWaitAudit(now, "wait-resumed", row.Id, row.FenceGeneration, signal));
            return new WorkflowVNextWaitResume(true, false, "resumed", Map(row));
        }
    }

    /// <summary>
    /// Cancelling twice returns the row unchanged, cancelling a resumed wait throws
    /// "already_resumed", and pause state does not block cancelling.
    /// </summary>
    public WorkflowVNextWaitRecord Cancel(string waitId, long now)
    {
        lock (gate)
        {
            if (!waits.TryGetValue(waitId, out var row))
                throw new WorkflowVNextWaitException("wait_not_found", "Wait was not found.");
            if (row.Status == "cancelled") return Map(row);
            if (row.Status == "resumed") throw new WorkflowVNextWaitException("already_resumed", "A resumed wait cannot be cancelled.");
            row.Status = "cancelled";
            row.CancelledAt = now;
            row.RetentionExpiresAt = now + 604800000L;
            row.LeaseOwner = null;
            row.LeaseExpiresAt = null;
            row.Released = true;
            row.Audit.Add(new WorkflowVNextWaitAudit(now, "wait-cancelled", row.Id, row.FenceGeneration));
            return Map(row);
        }
    }

    /// <summary>
    /// Returns only the rows it changed; rows with a live lease and rows that are not yet due stay
    /// as they are.
    /// </summary>
    public IReadOnlyList<WorkflowVNextWaitRecord> Recover(long now)
    {
        lock (gate)
        {
            var recovered = new List<WorkflowVNextWaitRecord>();
            foreach (var row in waits.Values)
            {
                if (row.Status is "resumed" or "cancelled") continue;
                // A lease owner with no expiry counts as expired here; once the lease is cleared,
                // MarkDue moves the row to due only if it is scheduled and past due.
                if (row.LeaseOwner is not null && (row.LeaseExpiresAt is null || row.LeaseExpiresAt <= now))
                {
                    row.LeaseOwner = null;
                    row.LeaseExpiresAt = null;
                    MarkDue(row, now);
                    row.Audit.Add(new WorkflowVNextWaitAudit(now, "wait-recovered", row.Id, row.FenceGeneration, "lease-expired"));
                    recovered.Add(Map(row));
                }
                else if (row.Status == "scheduled" && row.DueAt <= now)
                {
                    MarkDue(row, now);
                    recovered.Add(Map(row));
                }
            }
            return recovered;
        }
    }

    /// <summary>
    /// Removes ended rows whose retention time has passed and returns how many were removed; a null
    /// RetentionExpiresAt never compares as passed, so such rows stay.
    /// </summary>
    public int Purge(long now)
    {
        lock (gate)
        {
            var stale = waits.Values
                .Where(row => row.RetentionExpiresAt <= now && row.Status is "resumed" or "cancelled")
                .Select(row => row.Id)
                .ToArray();
            // Ids are gathered into an array first, because removing entries while enumerating the
            // dictionary's values would throw.
            foreach (var id in stale) waits.Remove(id);
            return stale.Length;
        }
    }

    /// <summary>
    /// Only a scheduled row at or past due changes, and DueMarkedAt keeps the first time it was
    /// set.
    /// </summary>
    private static void MarkDue(WaitRow row, long now)
    {
        if (row.Status != "scheduled" || row.DueAt > now) return;
        row.Status = "due";
        row.DueMarkedAt ??= now;
        row.Audit.Add(new WorkflowVNextWaitAudit(now, "wait-due", row.Id, row.FenceGeneration));
    }

    /// <summary>
    /// Builds a detached record; the audit list is copied, so later audit entries do not show up in
    /// records already returned.
    /// </summary>
    private static WorkflowVNextWaitRecord Map(WaitRow row)
    {
        return new WorkflowVNextWaitRecord(
            row.Id,
            row.InstanceId,
            row.RunId,
            row.AttemptId,
            row.NodeId,
            row.WaitKind,
            row.DueAt,
            row.Timezone,
            row.Clock,
            row.Status,
            row.ResumeToken,
            row.Signal,
            row.ConditionJson,
            row.Released,
            row.ConsumesConcurrencySlot,
            row.ConcurrencyPolicy,
            row.LeaseOwner,
            row.FenceGeneration,
            row.LeaseExpiresAt,
            row.CreatedAt,
            row.DueMarkedAt,
            row.ResumedAt,
            row.CancelledAt,
            row.RetentionExpiresAt,
            row.IdempotencyKey,
            WorkflowVNextWaits.ReleasedResources(row.ConsumesConcurrencySlot),
            row.Audit.ToArray(),
            row.ExecutionSourceKind,
            row.ExecutionSourceId);
    }

    /// <summary>
    /// Accepts 1 to 200 characters drawn from letters, digits, underscore, dot, colon and hyphen.
    /// </summary>
    private static bool IsToken(string token) => Regex.IsMatch(token, "^[A-Za-z0-9_.:-]{1,200}$");

    /// <summary>
    /// Null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? StringProp(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }

    /// <summary>
    /// Raw JSON text of the property, but only when it is an object; any other kind gives null.
    /// </summary>
    private static string? ObjectJson(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) return null;
        return value.GetRawText();
    }

    /// <summary>
    /// Internal mutable form of a wait; it is changed only while gate is held and never handed to
    /// callers.
    /// </summary>
    private sealed class WaitRow
    {
        public string Id { get; set; } = string.Empty;
        public string? InstanceId { get; set; }
        public string RunId { get; set; } = string.Empty;
        public string AttemptId { get; set; } = string.Empty;
        public string NodeId { get; set; } = string.Empty;
        public string WaitKind { get; set; } = "duration";
        public long DueAt { get; set; }
        public string Timezone { get; set; } = "UTC";
        public string Clock { get; set; } = "utc";
        public string Status { get; set; } = "scheduled";
        public string ResumeToken { get; set; } = string.Empty;
        public string? Signal { get; set; }
        public string? ConditionJson { get; set; }
        public bool Released { get; set; } = true;
        public bool ConsumesConcurrencySlot { get; set; }
        public string ConcurrencyPolicy { get; set; } = "release";
        public string? LeaseOwner { get; set; }
        public int FenceGeneration { get; set; }
        public long? LeaseExpiresAt { get; set; }
        public long CreatedAt { get; set; }
        public long? DueMarkedAt { get; set; }
        public long? ResumedAt { get; set; }
        public long? CancelledAt { get; set; }
        public long? RetentionExpiresAt { get; set; }
        public string IdempotencyKey { get; set; } = string.Empty;
        public string? ExecutionSourceKind { get; set; }
        public string? ExecutionSourceId { get; set; }
        public List<WorkflowVNextWaitAudit> Audit { get; set; } = [];

        /// <summary>
        /// Copies the audit list so that the seed record and the store do not share one list.
        /// </summary>
        public static WaitRow From(WorkflowVNextWaitRecord record) => new()
        {
            Id = record.Id,
            InstanceId = record.InstanceId,
            RunId = record.RunId,
            AttemptId = record.AttemptId,
            NodeId = record.NodeId,
            WaitKind = record.WaitKind,
            DueAt = record.DueAt,
            Timezone = record.Timezone,
            Clock = record.Clock,
            Status = record.Status,
            ResumeToken = record.ResumeToken,
            Signal = record.Signal,
            ConditionJson = record.ConditionJson,
            Released = record.Released,
            ConsumesConcurrencySlot = record.ConsumesConcurrencySlot,
            ConcurrencyPolicy = record.ConcurrencyPolicy,
            LeaseOwner = record.LeaseOwner,
            FenceGeneration = record.FenceGeneration,
            LeaseExpiresAt = record.LeaseExpiresAt,
            CreatedAt = record.CreatedAt,
            DueMarkedAt = record.DueMarkedAt,
            ResumedAt = record.ResumedAt,
            CancelledAt = record.CancelledAt,
            RetentionExpiresAt = record.RetentionExpiresAt,
            IdempotencyKey = record.IdempotencyKey,
            ExecutionSourceKind = record.ExecutionSourceKind,
            ExecutionSourceId = record.ExecutionSourceId,
            Audit = record.Audit.ToList()
        };
    }
}

/// <summary>
/// Carries a short machine-readable Code alongside the message, such as "wait_not_found" or
/// "invalid_resume_token".
/// </summary>
public sealed class WorkflowVNextWaitException : InvalidOperationException
{
    public WorkflowVNextWaitException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
