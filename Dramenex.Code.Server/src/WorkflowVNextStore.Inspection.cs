using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The reads of WorkflowVNextEndpoints.LifecycleAndLogRoutes.OtherVersion's inspection, instance-log, log-export and slug routes, over the run, attempt,
/// wait, human-task, service-activation and log tables.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// A run as inspection shows it: its attempts sorted into active, queued, waiting, retrying and
    /// human, its input and output, the instance's service and the timers still due.
    /// </summary>
    public async Task<WorkflowVNextRunInspection> InspectRunAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // An unknown run, or one belonging to another account, throws not found.
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // Null when the run has no instance or the instance row is gone; later fields fall back to
        // empty strings or "none".
        var instance = run.InstanceId is null ? null : await db.WorkflowVNextInstances.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == run.InstanceId, cancellationToken);
        // This order, creation time and then attempt number, is the order of every node list in
        // the result.
        var attempts = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId)
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.AttemptNumber).ToListAsync(cancellationToken);
        // The node ids of pending tasks split waiting attempts into human waits and other waits.
        var humanNodes = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.Status == "pending")
            .Select(row => row.NodeId).ToListAsync(cancellationToken);
        // Only open waits count, neither resumed nor cancelled, soonest due first.
        var waits = await db.WorkflowVNextWaits.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.ResumedAt == null && row.CancelledAt == null)
            .OrderBy(row => row.DueAt).ToListAsync(cancellationToken);
        var activation = run.InstanceId is null ? null : await db.WorkflowVNextServiceActivations.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.InstanceId == run.InstanceId)
            .OrderByDescending(row => row.UpdatedAt).FirstOrDefaultAsync(cancellationToken);
        // The cast to long? makes MaxAsync yield null instead of throwing when the run has no
        // logs, so lastLog is 0.
        var lastLog = await db.WorkflowVNextLogRecords.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId)
            .MaxAsync(row => (long?)row.Sequence, cancellationToken) ?? 0;
        // The checked cast throws OverflowException if an attempt number exceeds the int range.
        var nodes = attempts.Select(row => new WorkflowVNextInspectionNode(row.Id, row.NodeId, checked((int)row.AttemptNumber), row.State,
            row.Outcome, OptionalElement(row.ErrorJson), row.CreatedAt, row.FinishedAt, OptionalElement(row.OutputJson))).ToArray();
        // A single reading of the clock serves both the running duration and the observation time.
        var now = Now();
        // Without an activation row, the service is described from the instance's states with
        // "none" in the remaining fields.
        var service = activation is not null ? InspectionService(activation) : new WorkflowVNextInspectionService(
            string.Empty, run.InstanceId ?? string.Empty, run.VersionId ?? string.Empty, instance?.DesiredState ?? "none",
            instance?.ObservedState ?? "none", "none", 0, null, null, null, null, instance?.UpdatedAt ?? run.UpdatedAt);
        // An unfinished run's duration runs to now; for example, created at 1000 with now at 4500
        // gives 3500. Human and plain waiting are matched by node id, so every waiting attempt of
        // a node with a pending task counts as human. Retrying attempts may also appear in another
        // list. Signal waits are not timers.
        return new WorkflowVNextRunInspection("run-inspection", run.Id, run.InstanceId ?? string.Empty, instance?.DefinitionId ?? string.Empty,
            run.VersionId ?? string.Empty, run.State, (run.FinishedAt ?? now) - run.CreatedAt, nodes,
            nodes.Where(node => node.State == "running").ToArray(),
            nodes.Where(node => node.State == "queued").ToArray(),
            nodes.Where(node => node.State == "waiting" && !humanNodes.Contains(node.NodeId)).ToArray(),
            attempts.Where(row => row.RetryScheduleId is not null && row.FinishedAt is null).Select(row => nodes.First(node => node.AttemptId == row.Id)).ToArray(),
            nodes.Where(node => node.State == "waiting" && humanNodes.Contains(node.NodeId)).ToArray(),
            OptionalElement(run.InputSnapshotJson), OptionalElement(run.ResultJson), OptionalElement(run.ErrorJson), service,
            waits.Where(row => row.WaitKind != "signal").Select(row => new WorkflowVNextInspectionTimer(row.WaitKind, row.Id, row.RunId, row.NodeId, row.DueAt)).ToArray(),
            lastLog.ToString(CultureInfo.InvariantCulture), now);
    }

    /// <summary>
    /// An instance as inspection shows it: its states, its service, its latest runs and the timers
    /// still due.
    /// </summary>
    public async Task<JsonObject> InspectInstanceAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var instance = await db.WorkflowVNextInstances.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == instanceId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // Only the 20 latest runs are loaded, so runsByState counts those 20, not every run.
        var runs = await db.WorkflowVNextRuns.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.InstanceId == instanceId)
            .OrderByDescending(row => row.RunNumber).Take(20).ToListAsync(cancellationToken);
        var services = await ListInstanceServicesAsync(accountId, instanceId, cancellationToken);
        var timers = await ListInstanceTimersAsync(accountId, instanceId, "scheduled", cancellationToken);
        // Pending tasks are counted across all runs of the instance, not only the 20 loaded.
        var pendingTasks = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .CountAsync(row => row.AccountId == accountId && row.InstanceId == instanceId && row.Status == "pending", cancellationToken);
        return new JsonObject
        {
            ["contract"] = WorkflowVNext.Contract,
            ["contractVersion"] = WorkflowVNext.ContractVersion,
            ["documentKind"] = "instance-inspection",
            ["instanceId"] = instance.Id,
            ["definitionId"] = instance.DefinitionId,
            ["versionId"] = instance.VersionId,
            ["slug"] = instance.Slug,
            ["lifecycleStatus"] = instance.LifecycleStatus,
            ["desiredState"] = instance.DesiredState,
            ["observedState"] = instance.ObservedState,
            ["lastRunNumber"] = instance.LastRunNumber,
            ["runsByState"] = JsonSerializer.SerializeToNode(runs.GroupBy(row => row.State).ToDictionary(group => group.Key, group => group.Count()), RecordJson),
            ["recentRuns"] = new JsonArray(runs.Select(row => (JsonNode)new JsonObject
            {
                ["runId"] = row.Id, ["runNumber"] = row.RunNumber, ["state"] = row.State, ["outcome"] = row.Outcome,
                ["triggerKind"] = row.TriggerKind, ["createdAt"] = row.CreatedAt, ["finishedAt"] = row.FinishedAt,
            }).ToArray()),
            ["pendingHumanTasks"] = pendingTasks,
            ["services"] = JsonSerializer.SerializeToNode(services.Services, RecordJson),
            ["timers"] = JsonSerializer.SerializeToNode(timers.Timers, RecordJson),
            ["observedAt"] = Now(),
        };
    }

    /// <summary>
    /// A page of the logs of all runs of an instance, oldest first, under the same filters as a
    /// run's log. Sequences are per run, so the cursor here is the count of entries already read.
    /// </summary>
    public async Task<WorkflowVNextLogPage> ListInstanceLogsAsync(string accountId, string instanceId, WorkflowVNextLogQuery query, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await db.WorkflowVNextInstances.AnyAsync(row => row.AccountId == accountId && row.Id == instanceId, cancellationToken))
            throw new WorkflowVNextNotFoundException();
        // NumberStyles.None accepts digits only. A signed, spaced, non-numeric or overflowing
        // cursor restarts from offset 0.
        var offset = int.TryParse(query.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var cursor) ? cursor : 0;
        // A limit of 0 becomes 1; anything above MaxLogPageSize is cut down to it.
        var limit = Math.Clamp(query.Limit ?? DefaultLogPageSize, 1, MaxLogPageSize);
        var rows = FilterLogs(db.WorkflowVNextLogRecords.AsNoTracking().Where(row => row.AccountId == accountId && row.InstanceId == instanceId), query);
        // Timestamps can tie across runs, so RunId and Sequence are added to keep the order stable
        // between pages. One extra row is read to tell whether more follow.
        var page = await rows.OrderBy(row => row.CreatedAt).ThenBy(row => row.RunId).ThenBy(row => row.Sequence)
            .Skip(offset).Take(limit + 1).ToListAsync(cancellationToken);
        var logs = page.Take(limit).Select(row => ToRecord(row, null)).ToArray();
        // The next cursor is the offset plus the rows returned; for example, offset 50 with 20
        // rows gives "70".
        return new WorkflowVNextLogPage(logs, (offset + logs.Length).ToString(CultureInfo.InvariantCulture), page.Count > limit);
    }

    /// <summary>
    /// All of a run's log entries in sequence order: one JSON record a line for "ndjson" (any
    /// letter case), otherwise one JSON array.
    /// </summary>
    public async Task<string> ExportRunLogsAsync(string accountId, string runId, string format, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The run must exist; an existing run with no logs exports "[]", or an empty string as
        // ndjson.
        if (!await db.WorkflowVNextRuns.AnyAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken))
            throw new WorkflowVNextNotFoundException();
        var rows = await db.WorkflowVNextLogRecords.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId)
            .OrderBy(row => row.Sequence).ToListAsync(cancellationToken);
        var records = rows.Select(row => ToRecord(row, null)).ToArray();
        if (!string.Equals(format, "ndjson", StringComparison.OrdinalIgnoreCase))
            return JsonSerializer.Serialize(records, RecordJson);
        var text = new StringBuilder();
        // Every record, the last included, ends with '\n'.
        foreach (var record in records) text.Append(JsonSerializer.Serialize(record, RecordJson)).Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// The active instance a slug names in a workspace: Lookup says which instance, definition
    /// and version it is; Status adds its states and latest run. Null when no active instance
    /// carries the slug; more than one is ambiguous.
    /// </summary>
    public async Task<WorkflowVNextSlugStatus?> GetSlugStatusAsync(string accountId, string workspaceId, string slug, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Two rows are enough to tell a unique slug from an ambiguous one.
        var instances = await db.WorkflowVNextInstances.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.Slug == slug && row.LifecycleStatus == "active")
            .Take(2).ToListAsync(cancellationToken);
        if (instances.Count == 0) return null;
        if (instances.Count > 1) throw new WorkflowVNextSlugAmbiguousException();
        var instance = instances[0];
        // The latest run is the one with the highest run number; lastRun stays null when the
        // instance has never run.
        var lastRun = await db.WorkflowVNextRuns.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.InstanceId == instance.Id)
            .OrderByDescending(row => row.RunNumber).FirstOrDefaultAsync(cancellationToken);
        var lookup = new JsonObject
        {
            ["slug"] = instance.Slug, ["workspaceId"] = instance.WorkspaceId, ["instanceId"] = instance.Id,
            ["definitionId"] = instance.DefinitionId, ["versionId"] = instance.VersionId,
        };
        var status = new JsonObject
        {
            ["slug"] = instance.Slug, ["instanceId"] = instance.Id, ["desiredState"] = instance.DesiredState,
            ["observedState"] = instance.ObservedState, ["lastRunNumber"] = instance.LastRunNumber,
            ["lastRun"] = lastRun is null ? null : new JsonObject
            {
                ["runId"] = lastRun.Id, ["state"] = lastRun.State, ["outcome"] = lastRun.Outcome,
                ["createdAt"] = lastRun.CreatedAt, ["finishedAt"] = lastRun.FinishedAt,
            },
        };
        return new WorkflowVNextSlugStatus(lookup, status);
    }
}
