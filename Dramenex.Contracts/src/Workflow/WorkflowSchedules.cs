/*
 * Keeps workflow schedules in memory and hands their due fires to workers under short leases.
 * Every public method takes one lock, so validation, hashing and previews done in Upsert and Edit
 * before the lock stay outside it. Each row moves from registration through claiming to
 * completion: ClaimDue finds due fires, records their identities and sets a lease, and Complete
 * clears the lease. An instance-level pause set is kept apart from each schedule's own paused
 * flag, and Status is worked out from both.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Carries a short machine-readable code next to the message, such as "schedule_not_found" or the
/// first validation diagnostic's code.
/// </summary>
public sealed class WorkflowVNextScheduleException : InvalidOperationException
{
    public WorkflowVNextScheduleException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

public sealed class WorkflowVNextScheduleStore
{
    /// <summary>
    /// Guards rows, claimed and pausedInstances together.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, ScheduleRow> rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Fire identities already handed out by ClaimDue. No method here removes entries, so an
    /// identity is refused on every later claim.
    /// </summary>
    private readonly HashSet<string> claimed = new(StringComparer.Ordinal);
    /// <summary>
    /// Paused instance ids. An id can be stored before any of its rows exist, and Edit and
    /// SetEnabled still respect it.
    /// </summary>
    private readonly HashSet<string> pausedInstances = new(StringComparer.Ordinal);

    public WorkflowVNextScheduleStore(IEnumerable<WorkflowVNextScheduleRecord>? records = null)
    {
        if (records is null) return;
        // A later record with the same Id overwrites an earlier one. The claimed and pause sets
        // start empty whatever the records say.
        foreach (var record in records) rows[record.Id] = ScheduleRow.From(record);
    }

    public IReadOnlyList<WorkflowVNextScheduleRecord> Snapshot()
    {
        lock (gate) return rows.Values.Select(Map).OrderBy(item => item.Id, StringComparer.Ordinal).ToArray();
    }

    public WorkflowVNextScheduleRecord? Get(string id)
    {
        lock (gate) return rows.TryGetValue(id, out var row) ? Map(row) : null;
    }

    /// <summary>
    /// Validation stops at the first diagnostic and throws its code. The preview starts at now - 1
    /// so that a fire falling exactly on now becomes NextFireAt.
    /// </summary>
    public WorkflowVNextScheduleRecord Upsert(string accountId, string instanceId, JsonElement schedule, long now, string? id = null, string scheduleId = "schedule")
    {
        var errors = new List<WorkflowDiagnostic>();
        WorkflowVNextSchedules.ValidateSchedule(schedule, "/schedule", errors);
        if (errors.Count > 0) throw new WorkflowVNextScheduleException(errors[0].Code, errors[0].Message);
        if (WorkflowVNextSchedules.LooksLikeSecret(accountId) || WorkflowVNextSchedules.LooksLikeSecret(instanceId) || WorkflowVNextSchedules.LooksLikeSecret(scheduleId))
            throw new WorkflowVNextScheduleException("secret_in_schedule", "Schedule identity fields cannot contain secrets.");
        var normalized = WorkflowVNextSchedules.Normalize(schedule);
        var definitionHash = WorkflowVNextSchedules.DefinitionHash(normalized);
        var preview = WorkflowVNextSchedules.PreviewNextFires(WorkflowVNextSchedules.ToJson(normalized), now - 1, 1, instanceId, scheduleId, true, true);
        lock (gate)
        {
            // With no id given, the id comes from the definition hash, so registering the same
            // normalized definition again replaces that row. Any replacement starts a new audit
            // list and clears LastFireAt, lease and fence.
            var scheduleRecordId = string.IsNullOrWhiteSpace(id) ? "wsked_" + WorkflowVNextSchedules.DefinitionHash(normalized)[..8] : id;
            var row = new ScheduleRow
            {
                Id = scheduleRecordId,
                AccountId = accountId,
                InstanceId = instanceId,
                ScheduleId = scheduleId,
                Normalized = normalized,
                DefinitionHash = definitionHash,
                Status = normalized.Enabled ? normalized.Paused ? "paused" : "enabled" : "disabled",
                NextFireAt = preview.FirstOrDefault()?.CivilAt,
                CreatedAt = now,
                UpdatedAt = now
            };
            row.Audit.Add(new(now, "schedule-registered", row.Id, definitionHash));
            rows[scheduleRecordId] = row;
            return Map(row);
        }
    }

    public IReadOnlyList<WorkflowVNextScheduleFire> Preview(string id, long afterMs, int count = 8)
    {
        lock (gate)
        {
            if (!rows.TryGetValue(id, out var row)) throw new WorkflowVNextScheduleException("schedule_not_found", "Schedule was not found.");
            return WorkflowVNextSchedules.PreviewNextFires(WorkflowVNextSchedules.ToJson(row.Normalized), afterMs, count, row.InstanceId, row.ScheduleId, true, false);
        }
    }

    /// <summary>
    /// Disabled rows are left untouched. Resuming an instance leaves a row "paused" if its own
    /// definition is paused. The audit entry reuses the row's UpdatedAt, since no time is passed
    /// in.
    /// </summary>
    public void SetPaused(string instanceId, bool paused)
    {
        lock (gate)
        {
            if (paused) pausedInstances.Add(instanceId); else pausedInstances.Remove(instanceId);
            foreach (var row in rows.Values.Where(item => item.InstanceId == instanceId && item.Status != "disabled"))
            {
                row.Status = paused || row.Normalized.Paused ? "paused" : "enabled";
                row.Audit.Add(new(row.UpdatedAt, paused ? "schedule-paused" : "schedule-resumed", row.Id, null));
            }
        }
    }

    public WorkflowVNextScheduleRecord SetEnabled(string id, bool enabled, long now)
    {
        lock (gate)
        {
            if (!rows.TryGetValue(id, out var row)) throw new WorkflowVNextScheduleException("schedule_not_found", "Schedule was not found.");
            // NextFireAt is not recomputed, so re-enabling keeps whatever next fire was stored.
            row.Normalized = row.Normalized with { Enabled = enabled };
            row.Status = enabled ? pausedInstances.Contains(row.InstanceId) || row.Normalized.Paused ? "paused" : "enabled" : "disabled";
            row.UpdatedAt = now;
            row.Audit.Add(new(now, enabled ? "schedule-enabled" : "schedule-disabled", row.Id, null));
            return Map(row);
        }
    }

    /// <summary>
    /// Clears InFlight and the lease, so the next ClaimDue is not held back by overlap "skip".
    /// LastFireAt is kept, so misfire catch-up still counts from the last real fire.
    /// </summary>
    public WorkflowVNextScheduleRecord Edit(string id, JsonElement schedule, long now)
    {
        var errors = new List<WorkflowDiagnostic>();
        WorkflowVNextSchedules.ValidateSchedule(schedule, "/schedule", errors);
        if (errors.Count > 0) throw new WorkflowVNextScheduleException(errors[0].Code, errors[0].Message);
        var normalized = WorkflowVNextSchedules.Normalize(schedule);
        lock (gate)
        {
            if (!rows.TryGetValue(id, out var row)) throw new WorkflowVNextScheduleException("schedule_not_found", "Schedule was not found.");
            var definitionHash = WorkflowVNextSchedules.DefinitionHash(normalized);
            var preview = WorkflowVNextSchedules.PreviewNextFires(WorkflowVNextSchedules.ToJson(normalized), now - 1, 1, row.InstanceId, row.ScheduleId, true, true);
            row.Normalized = normalized;
            row.DefinitionHash = definitionHash;
            row.NextFireAt = preview.FirstOrDefault()?.CivilAt;
            row.InFlight = false;
            row.LeaseOwner = null;
            row.LeaseExpiresAt = null;
            row.Status = normalized.Enabled ? pausedInstances.Contains(row.InstanceId) || normalized.Paused ? "paused" : "enabled" : "disabled";
            row.UpdatedAt = now;
            row.Audit.Add(new(now, "schedule-edited", row.Id, definitionHash));
            return Map(row);
        }
    }

    /// <summary>
    /// The definition is rebuilt from the reconciled schedule and rehashed. Fire identities depend
    /// on that hash, so they change afterwards. NextFireAt is left as it was.
    /// </summary>
    public WorkflowVNextTzdataReconcile ReconcileTzdata(string id, string toVersion, long now)
    {
        lock (gate)
        {
            if (!rows.TryGetValue(id, out var row)) throw new WorkflowVNextScheduleException("schedule_not_found", "Schedule was not found.");
            var result = WorkflowVNextSchedules.ReconcileTzdata(WorkflowVNextSchedules.ToJson(row.Normalized), toVersion);
            if (!result.Ok) throw new WorkflowVNextScheduleException(result.Reason, "tzdata reconciliation failed.");
            row.Normalized = WorkflowVNextSchedules.Normalize(result.Schedule);
            row.DefinitionHash = WorkflowVNextSchedules.DefinitionHash(row.Normalized);
            row.UpdatedAt = now;
            row.Audit.Add(new(now, "schedule-tzdata-reconciled", row.Id, result.From + "->" + result.To));
            return result;
        }
    }

    /// <summary>
    /// Rows are ordered by NextFireAt, with null counted as 0 so those rows come first, then by Id.
    /// The limit counts refusals as well as claims, so 32 held rows can use up a whole call.
    /// </summary>
    public IReadOnlyList<WorkflowVNextScheduleClaim> ClaimDue(long now, string owner, int limit = 32)
    {
        lock (gate)
        {
            var claims = new List<WorkflowVNextScheduleClaim>();
            foreach (var row in rows.Values.OrderBy(item => item.NextFireAt.GetValueOrDefault()).ThenBy(item => item.Id, StringComparer.Ordinal))
            {
                if (claims.Count >= limit) break;
                // Disabled rows add nothing to the result.
                if (row.Status == "disabled") continue;
                IReadOnlyList<WorkflowVNextScheduleFire> due;
                try { due = DueFires(row, now); }
                catch (WorkflowVNextScheduleException error) { claims.Add(new(false, error.Code, Map(row), Array.Empty<WorkflowVNextScheduleFire>(), null)); continue; }
                if (due.Count == 0) continue;
                // Held rows carry their NextFireAt in the last field. Nothing is recorded, so the
                // same fires can be claimed after a resume.
                if (pausedInstances.Contains(row.InstanceId) || row.Status == "paused") { claims.Add(new(false, "hold-admission", Map(row), Array.Empty<WorkflowVNextScheduleFire>(), row.NextFireAt)); continue; }
                if (due.Any(fire => claimed.Contains(fire.Identity))) { claims.Add(new(false, "duplicate_fire_claim", Map(row), Array.Empty<WorkflowVNextScheduleFire>(), null)); continue; }
                // Blocks only while the lease is live. A null LeaseExpiresAt makes the comparison
                // false, and an expired lease lets another owner claim.
                if (row.Normalized.Overlap == "skip" && row.InFlight && row.LeaseOwner is not null && row.LeaseExpiresAt > now) { claims.Add(new(false, "overlap-skip", Map(row), Array.Empty<WorkflowVNextScheduleFire>(), null)); continue; }
                foreach (var fire in due) claimed.Add(fire.Identity);
                // The lease runs 30 000 ms, so a claim at now = 1000 expires at 31000. Each claim
                // increments FenceGeneration.
                row.LeaseOwner = owner; row.LeaseExpiresAt = now + 30_000; row.FenceGeneration++; row.InFlight = true;
                row.LastFireAt = due[^1].CivilAt;
                // The scan starts from the later of now and the last claimed fire. due is
                // non-empty here because empty results were skipped above.
                row.NextFireAt = WorkflowVNextSchedules.ScanNextCivil(row.Normalized, Math.Max(now, row.LastFireAt.Value));
                row.UpdatedAt = now; row.Audit.Add(new(now, "schedule-claimed", row.Id, owner));
                claims.Add(new(true, "claimed", Map(row), due, null));
            }
            return claims;
        }
    }

    /// <summary>
    /// Ends the in-flight run whatever its owner. Next and last fire times are unchanged.
    /// </summary>
    public WorkflowVNextScheduleRecord Complete(string id, long now)
    {
        lock (gate)
        {
            if (!rows.TryGetValue(id, out var row)) throw new WorkflowVNextScheduleException("schedule_not_found", "Schedule was not found.");
            row.InFlight = false; row.LeaseOwner = null; row.LeaseExpiresAt = null; row.UpdatedAt = now;
            row.Audit.Add(new(now, "schedule-completed", row.Id, null));
            return Map(row);
        }
    }

    private IReadOnlyList<WorkflowVNextScheduleFire> DueFires(ScheduleRow row, long now)
    {
        // A schedule pinned to a different tzdata version than the runtime cannot fire until
        // ReconcileTzdata moves it.
        if (row.Normalized.TzdataVersion != WorkflowVNextSchedules.RuntimeTzdataVersion())
            throw new WorkflowVNextScheduleException("tzdata_mismatch", "Schedule tzdata version does not match the runtime pin.");
        var schedule = WorkflowVNextSchedules.ToJson(row.Normalized);
        // A row with no stored next fire scans from now - 1, so a fire exactly at now counts as
        // due.
        var next = row.NextFireAt ?? WorkflowVNextSchedules.ScanNextCivil(row.Normalized, now - 1);
        // Before any fire, or with misfire "skip", at most one fire is returned: the next one if
        // it is at or before now. Missed earlier slots are dropped.
        if (row.LastFireAt is null || row.Normalized.Misfire == "skip")
            return next is not null && next <= now ? new[] { ToFire(row, next.Value) } : Array.Empty<WorkflowVNextScheduleFire>();
        // Otherwise every slot between LastFireAt and now is resolved, so several fires may be
        // claimed at once.
        var result = WorkflowVNextSchedules.ResolveMisfires(schedule, row.LastFireAt, now, row.InstanceId, row.ScheduleId);
        if (!result.Ok) throw new WorkflowVNextScheduleException(result.Reason, "Misfire resolution failed.");
        return result.Fires;
    }

    private static WorkflowVNextScheduleFire ToFire(ScheduleRow row, long civilAt)
    {
        // The identity includes the definition hash, so editing the definition gives the same
        // civil time a new identity. Jitter is derived from that identity, which makes the offset
        // repeatable for a fire.
        var identity = WorkflowVNextSchedules.FireIdentity(row.InstanceId, row.ScheduleId, civilAt, row.DefinitionHash);
        var jitter = WorkflowVNextSchedules.JitterOffset(identity, row.Normalized.JitterMs);
        return new(civilAt, civilAt + jitter, jitter, row.Normalized.Timezone, identity, "due");
    }

    /// <summary>
    /// The audit list is copied to an array, so callers cannot add to a row's history.
    /// </summary>
    private static WorkflowVNextScheduleRecord Map(ScheduleRow row) => new(
        row.Id, row.AccountId, row.InstanceId, row.ScheduleId, row.Normalized.Kind, row.Normalized.Timezone,
        row.Normalized.TzdataVersion, row.DefinitionHash, row.Status, row.Normalized.Misfire, row.Normalized.Overlap,
        row.Normalized.JitterMs, row.NextFireAt, row.LastFireAt, row.InFlight, row.LeaseOwner, row.LeaseExpiresAt,
        row.FenceGeneration, row.CreatedAt, row.UpdatedAt, WorkflowVNextSchedules.ToJson(row.Normalized),
        row.Audit.ToArray());

    /// <summary>
    /// Mutable state of one schedule, reached only under the store's lock and exposed only through
    /// Map.
    /// </summary>
    private sealed class ScheduleRow
    {
        public string Id { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string ScheduleId { get; set; } = "schedule";
        public WorkflowVNextSchedules.NormalizedSchedule Normalized { get; set; } = null!;
        public string DefinitionHash { get; set; } = "";
        public string Status { get; set; } = "enabled";
        public long? NextFireAt { get; set; }
        public long? LastFireAt { get; set; }
        public bool InFlight { get; set; }
        public string? LeaseOwner { get; set; }
        public long? LeaseExpiresAt { get; set; }
        public int FenceGeneration { get; set; }
        public long CreatedAt { get; set; }
        public long UpdatedAt { get; set; }
        public List<WorkflowVNextScheduleAudit> Audit { get; set; } = new();
        /// <summary>
        /// DefinitionHash is kept from the record, not recomputed from the normalized schedule.
        /// </summary>
        public static ScheduleRow From(WorkflowVNextScheduleRecord record) => new()
        {
            Id = record.Id, AccountId = record.AccountId, InstanceId = record.InstanceId, ScheduleId = record.ScheduleId,
            Normalized = WorkflowVNextSchedules.Normalize(record.Schedule), DefinitionHash = record.DefinitionHash,
            Status = record.Status, NextFireAt = record.NextFireAt, LastFireAt = record.LastFireAt, InFlight = record.InFlight,
            LeaseOwner = record.LeaseOwner, LeaseExpiresAt = record.LeaseExpiresAt, FenceGeneration = record.FenceGeneration,
            CreatedAt = record.CreatedAt, UpdatedAt = record.UpdatedAt, Audit = record.Audit.ToList()
        };
    }
}
