using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The run side of the store that the run, wait, attempt and human-task routes read and change:
/// cancel, waits and their signal, attempts, timers, services, health, failed-node retry, run-input
/// checks and the draft test, over the run, attempt, wait, human-task and service tables.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    private static readonly IReadOnlySet<string> TerminalRunStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "succeeded", "failed", "cancelled", "outcome-unknown", "timed-out", "denied",
    };

    /// <summary>
    /// Cancels a run that has not finished: the run becomes cancelled, and its pending waits and
    /// human tasks are cancelled with it. A finished run is returned as it stands.
    /// </summary>
    public async Task<WorkflowVNextRunRecord> CancelRunAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        if (run.FinishedAt is not null || TerminalRunStates.Contains(run.State)) return ToRecord(run);
        var now = Now();
        run.State = "cancelled";
        run.Outcome = "cancelled";
        run.FinishedAt = now;
        run.UpdatedAt = now;
        run.Revision++;
        run.ExecutionOwner = null;
        run.ExecutionLeaseExpiresAt = null;
        var waits = await db.WorkflowVNextWaits
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.ResumedAt == null && row.CancelledAt == null)
            .ToListAsync(cancellationToken);
        foreach (var wait in waits)
        {
            wait.Status = "cancelled";
            wait.CancelledAt = now;
            wait.Released = true;
        }
        var tasks = await db.WorkflowVNextHumanTasks
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.Status == "pending")
            .ToListAsync(cancellationToken);
        foreach (var task in tasks)
        {
            var record = HumanTask(task.RecordJson) with { Status = "cancelled" };
            task.RecordJson = JsonSerializer.Serialize(record, RecordJson);
            task.Status = "cancelled";
            task.UpdatedAt = now;
        }
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(run);
    }

    /// <summary>The waits of a run, oldest first; an unknown run throws <see cref="WorkflowVNextNotFoundException"/>.</summary>
    public async Task<IReadOnlyList<WorkflowVNextWaitRecord>> ListWaitsForRunAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await db.WorkflowVNextRuns.AnyAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken))
            throw new WorkflowVNextNotFoundException();
        var rows = await db.WorkflowVNextWaits.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId)
            .OrderBy(row => row.CreatedAt)
            .ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    public async Task<WorkflowVNextWaitRecord?> GetWaitAsync(string accountId, string waitId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextWaits.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == waitId, cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// Resumes a signal wait once: the wait records the signal and its idempotency key, and the run
    /// that waits on it goes back to the queue. The same key with the same signal reads as reused;
    /// another key, another signal or a cancelled wait is refused with its reason.
    /// </summary>
    public async Task<WorkflowVNextWaitResume> SignalWaitAsync(string accountId, string waitId, string signal, string idempotencyKey, long now, CancellationToken cancellationToken)
    {
        if (!WorkflowVNextWaits.ApprovedSignals.Contains(signal)) throw new InvalidOperationException("unknown_wait_signal");
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        var wait = await db.WorkflowVNextWaits
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == waitId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        if (wait.WaitKind != "signal") return new(false, false, "not-signal-wait", ToRecord(wait));
        if (wait.CancelledAt is not null || wait.Status == "cancelled") return new(false, false, "cancelled", ToRecord(wait));
        if (wait.ResumedAt is not null)
        {
            if (wait.IdempotencyKey != idempotencyKey) return new(false, false, "already-resumed", ToRecord(wait));
            return wait.Signal == signal
                ? new(true, true, "resumed", ToRecord(wait))
                : new(false, false, "signal-idempotency-conflict", ToRecord(wait));
        }
        if (!string.IsNullOrEmpty(wait.Signal) && wait.ConditionJson is null && wait.Signal != signal)
            return new(false, false, "signal-mismatch", ToRecord(wait));
        wait.Status = "resumed";
        wait.Signal = signal;
        wait.IdempotencyKey = idempotencyKey;
        wait.ResumedAt = now;
        wait.Released = true;
        wait.DecisionJson = new JsonObject { ["signal"] = signal, ["resumedAt"] = now }.ToJsonString();
        await db.SaveChangesAsync(cancellationToken);
        // The run parked on the wait is queued again; its next dispatch replays the graph and the
        // wait node passes on.
        await db.WorkflowVNextRuns
            .Where(row => row.AccountId == accountId && row.Id == wait.RunId && row.State == "waiting" && row.FinishedAt == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.State, "queued")
                .SetProperty(row => row.Revision, row => row.Revision + 1)
                .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new(true, false, "resumed", ToRecord(wait));
    }

    /// <summary>
    /// Parks a run on a signal wait for one node: the first call stores the wait; a later replay of
    /// the same node finds it and learns whether it was resumed.
    /// </summary>
    public Task<WorkflowVNextWaitRecord> OpenOwnedSignalWaitAsync(string accountId, string runId, string executionOwner, string nodeId, string? signal, CancellationToken cancellationToken) =>
        OpenOwnedWaitAsync(accountId, runId, executionOwner, nodeId, signal, null, cancellationToken);

    /// <summary>
    /// Parks a run on a duration or timestamp wait for one node, due when <paramref name="due"/>
    /// says; ReleaseDueWaitsAsync resumes it then.
    /// </summary>
    public Task<WorkflowVNextWaitRecord> OpenOwnedTimerWaitAsync(string accountId, string runId, string executionOwner, string nodeId, WorkflowVNextWaitDue due, CancellationToken cancellationToken) =>
        OpenOwnedWaitAsync(accountId, runId, executionOwner, nodeId, null, due, cancellationToken);

    private async Task<WorkflowVNextWaitRecord> OpenOwnedWaitAsync(string accountId, string runId, string executionOwner, string nodeId, string? signal, WorkflowVNextWaitDue? due, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken)
            ?? throw new WorkflowVNextExecutionLeaseLostException();
        var existing = await db.WorkflowVNextWaits.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.NodeId == nodeId)
            .OrderByDescending(row => row.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        if (existing is not null) return ToRecord(existing);
        var now = Now();
        var wait = new CellWorkflowVNextWait
        {
            Id = NewId("wwait_"),
            AccountId = accountId,
            ProjectId = run.ProjectId,
            WorkspaceId = run.WorkspaceId,
            InstanceId = run.InstanceId,
            VersionId = run.VersionId,
            RunId = runId,
            NodeId = nodeId,
            StepId = nodeId,
            AttemptId = string.Empty,
            WaitKind = due?.WaitKind ?? "signal",
            ResumeTrigger = due is null ? "signal" : "timer",
            DueAt = due?.DueAt ?? 0,
            Signal = signal,
            Status = "scheduled",
            Timezone = due?.Timezone ?? "UTC",
            Clock = due?.Clock ?? "wall",
            ConcurrencyPolicy = "release",
            ExecutionSourceKind = run.ExecutionSourceKind,
            ExecutionSourceId = run.ExecutionSourceId ?? string.Empty,
            ResumeToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            AuditJson = new JsonArray { new JsonObject { ["at"] = now, ["event"] = "created" } }.ToJsonString(),
            CreatedAt = now,
            RetentionExpiresAt = now + 30L * 24 * 60 * 60 * 1000,
        };
        db.WorkflowVNextWaits.Add(wait);
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(wait);
    }

    /// <summary>
    /// Resumes every duration and timestamp wait now due and queues the runs parked on them; the
    /// next dispatch replays each graph and the wait node passes on. Returns how many were resumed.
    /// </summary>
    public async Task<int> ReleaseDueWaitsAsync(CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = Now();
        var due = await db.WorkflowVNextWaits
            .Where(row => row.WaitKind != "signal" && row.Status == "scheduled" && row.ResumedAt == null && row.CancelledAt == null && row.DueAt <= now)
            .Take(50).ToListAsync(cancellationToken);
        foreach (var wait in due)
        {
            wait.Status = "resumed";
            wait.DueMarkedAt = now;
            wait.ResumedAt = now;
            wait.Released = true;
            wait.DecisionJson = new JsonObject { ["dueAt"] = wait.DueAt, ["resumedAt"] = now }.ToJsonString();
        }
        await db.SaveChangesAsync(cancellationToken);
        foreach (var wait in due)
            await db.WorkflowVNextRuns
                .Where(row => row.AccountId == wait.AccountId && row.Id == wait.RunId && row.State == "waiting" && row.FinishedAt == null)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(row => row.State, "queued")
                    .SetProperty(row => row.Revision, row => row.Revision + 1)
                    .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        return due.Count;
    }

    private static WorkflowVNextWaitRecord ToRecord(CellWorkflowVNextWait row) => new(
        row.Id, row.InstanceId ?? string.Empty, row.RunId, row.AttemptId, row.NodeId, row.WaitKind, row.DueAt, row.Timezone,
        row.Clock, row.Status, row.ResumeToken, row.Signal ?? string.Empty, row.ConditionJson ?? string.Empty, row.Released,
        row.ConsumesConcurrencySlot, row.ConcurrencyPolicy, row.LeaseOwner ?? string.Empty, checked((int)row.FenceGeneration),
        row.LeaseExpiresAt, row.CreatedAt, row.DueMarkedAt, row.ResumedAt, row.CancelledAt, row.RetentionExpiresAt,
        row.IdempotencyKey, new WorkflowVNextWaitResources(false, false, false, false, row.Released, row.ConsumesConcurrencySlot), [], row.ExecutionSourceKind, row.ExecutionSourceId);

    /// <summary>
    /// A page of a run's node attempts, oldest first. The cursor is the count of attempts already
    /// read; the limit defaults to 50 and is held to 1–200.
    /// </summary>
    public async Task<WorkflowVNextRunAttemptsResponse> ListRunAttemptsAsync(string accountId, string runId, int? limit, string? cursor, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await db.WorkflowVNextRuns.AnyAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken))
            throw new WorkflowVNextNotFoundException();
        var size = Math.Clamp(limit ?? 50, 1, 200);
        var offset = cursor is null ? 0 : int.TryParse(cursor, out var parsed) && parsed >= 0 ? parsed
            : throw new WorkflowVNextValidationException([new WorkflowDiagnostic("invalid_cursor", "The cursor is not one this listing gave.", "error", "/cursor")]);
        var query = db.WorkflowVNextNodeAttempts.AsNoTracking().Where(row => row.AccountId == accountId && row.RunId == runId);
        var total = await query.CountAsync(cancellationToken);
        var rows = await query.OrderBy(row => row.CreatedAt).ThenBy(row => row.AttemptNumber).ThenBy(row => row.Id)
            .Skip(offset).Take(size).ToListAsync(cancellationToken);
        var attempts = rows.Select(row => new WorkflowVNextInspectionNode(row.Id, row.NodeId, checked((int)row.AttemptNumber), row.State,
            row.Outcome, OptionalElement(row.ErrorJson), row.CreatedAt, row.FinishedAt, OptionalElement(row.OutputJson))).ToArray();
        var next = offset + rows.Count < total ? (offset + rows.Count).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return new(WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "run-attempts", runId, attempts, total, next);
    }

    public async Task<WorkflowVNextInstanceServicesResponse> ListInstanceServicesAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.WorkflowVNextServiceActivations.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.InstanceId == instanceId)
            .OrderBy(row => row.CreatedAt).ToListAsync(cancellationToken);
        return new(WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "instance-services", instanceId, rows.Select(InspectionService).ToArray());
    }

    public async Task<WorkflowVNextServiceInspectionRecord?> GetServiceInspectionRecordAsync(string accountId, string activationId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextServiceActivations.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == activationId, cancellationToken);
        return row is null ? null : new(row.Id, row.AccountId, row.ProjectId, row.WorkspaceId, row.InstanceId, InspectionService(row));
    }

    private static WorkflowVNextInspectionService InspectionService(CellWorkflowVNextServiceActivation row) => new(
        row.Id, row.InstanceId, row.VersionId, row.DesiredState, row.ObservedState, row.Health, row.EmittedEventCount,
        row.LastEventId, row.LastEventAt, row.NextRetryAt, OptionalElement(row.LastErrorJson), row.UpdatedAt);

    /// <summary>The timed waits (delay and due-at waits) of an instance, due first, optionally of one status.</summary>
    public async Task<WorkflowVNextInstanceTimersResponse> ListInstanceTimersAsync(string accountId, string instanceId, string? status, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var query = db.WorkflowVNextWaits.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.InstanceId == instanceId && row.WaitKind != "signal");
        if (status is not null) query = query.Where(row => row.Status == status);
        var rows = await query.OrderBy(row => row.DueAt).ToListAsync(cancellationToken);
        return new(WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "instance-timers", instanceId,
            rows.Select(row => new WorkflowVNextTimerItem(row.Id, row.InstanceId ?? instanceId, row.RunId, row.NodeId, row.WaitKind,
                row.DueAt, row.Status, row.Timezone, row.Clock, row.CreatedAt, row.ResumedAt, row.CancelledAt)).ToArray());
    }

    /// <summary>
    /// The workspace's workflow health: instances by observed state, runs by state over the last
    /// day, pending human tasks and open waits, and the instances whose latest run failed.
    /// </summary>
    public async Task<WorkflowVNextHealthResponse> GetWorkflowHealthAsync(string accountId, string workspaceId, CancellationToken cancellationToken)
    {
        await RequireWorkspaceAsync(accountId, workspaceId, cancellationToken);
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var since = Now() - 24L * 60 * 60 * 1000;
        var instances = await db.WorkflowVNextInstances.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.LifecycleStatus == "active")
            .Select(row => new { row.Id, State = row.ObservedState ?? row.DesiredState }).ToListAsync(cancellationToken);
        var runs = await db.WorkflowVNextRuns.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.CreatedAt >= since)
            .Select(row => new { row.InstanceId, row.State, row.RunNumber }).ToListAsync(cancellationToken);
        var instanceIds = instances.Select(item => item.Id).ToArray();
        var pendingTasks = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .CountAsync(row => row.AccountId == accountId && instanceIds.Contains(row.InstanceId) && row.Status == "pending", cancellationToken);
        var openWaits = await db.WorkflowVNextWaits.AsNoTracking()
            .CountAsync(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.ResumedAt == null && row.CancelledAt == null, cancellationToken);
        var failing = runs.Where(run => run.InstanceId is not null).GroupBy(run => run.InstanceId!)
            .Where(group => group.OrderByDescending(run => run.RunNumber).First().State == "failed")
            .Select(group => group.Key).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        var status = failing.Length > 0 || instances.Any(item => item.State is "failed" or "degraded" or "awaiting-recovery") ? "degraded" : "healthy";
        return new(WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "workflow-health", workspaceId, status,
            instances.GroupBy(item => item.State).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
            runs.GroupBy(item => item.State).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
            pendingTasks, openWaits, failing);
    }

    /// <summary>
    /// Creates a human task on a run through the run's current execution owner, as the node would.
    /// </summary>
    public async Task<WorkflowVNextHumanTaskRecord> CreateHumanTaskAsync(string accountId, string runId, WorkflowVNextHumanTaskWrite write, long now, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var owner = await db.WorkflowVNextRuns.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Id == runId)
            .Select(row => row.ExecutionOwner).SingleOrDefaultAsync(cancellationToken);
        if (string.IsNullOrEmpty(owner))
            throw new WorkflowVNextHumanTaskException("human_task_run_not_running", "Human tasks are created on a running run.");
        return await CreateOwnedHumanTaskAsync(accountId, runId, owner, write, now, cancellationToken);
    }

    /// <summary>
    /// The review handed to a person with a task: the report (and artifacts, session and turn) of
    /// the latest finished node attempt of the task's run whose output carries a reportMarkdown.
    /// Null when no such attempt stands.
    /// </summary>
    public async Task<WorkflowVNextHumanTaskReview?> GetHumanTaskReviewAsync(string accountId, string taskId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var task = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == taskId, cancellationToken);
        if (task is null) return null;
        var outputs = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == task.RunId && row.OutputJson != null && row.CreatedAt <= task.CreatedAt)
            .OrderByDescending(row => row.CreatedAt).Select(row => row.OutputJson!).ToListAsync(cancellationToken);
        foreach (var json in outputs)
        {
            if (JsonNode.Parse(json) is not JsonObject output || output["reportMarkdown"] is not JsonValue report
                || !report.TryGetValue<string>(out var markdown)) continue;
            var artifacts = output["artifacts"] is JsonArray items
                ? items.Deserialize<List<WorkflowVNextSessionTurnArtifact>>(RecordJson) ?? []
                : [];
            return new WorkflowVNextHumanTaskReview(markdown, artifacts,
                output["sessionId"]?.GetValue<string>(), output["turnId"]?.GetValue<string>());
        }
        return null;
    }

    /// <summary>
    /// Queues a failed run again from its failed node. The run must have failed, the attempt must
    /// be that node's failed attempt, and a given If-Match must be the run's tag. A retry of a run
    /// already queued under the same command id is answered with the run as it stands.
    /// </summary>
    public async Task<WorkflowVNextRunRecord> RetryFailedNodeAsync(string accountId, string runId, string nodeId, string failedAttemptId, string? ifMatch, string commandId, string principalId, CancellationToken cancellationToken, Func<WorkflowVNextSessionAcceptanceRead, CancellationToken, Task<bool?>>? sessionTurnAcceptance = null)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var etag = ETag("run", run.Id, run.Revision);
        if (string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(failedAttemptId))
            throw new WorkflowVNextValidationException([new WorkflowDiagnostic("invalid_failed_node_retry_request", "nodeId and failedAttemptId are required.", "error", "/")]);
        if (run.Cause == "retry:" + commandId && commandId.Length > 0 && run.State is "queued" or "running") return ToRecord(run);
        RequireMatch(ifMatch, etag);
        if (run.State != "failed") throw new WorkflowVNextConflictException("run_not_failed", etag);
        var attempt = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.RunId == runId && row.Id == failedAttemptId, cancellationToken);
        if (attempt is null || attempt.State != "failed" || (attempt.NodeId != nodeId && attempt.NodeId != "$graph"))
            throw new WorkflowVNextConflictException("failed_attempt_mismatch", etag);
        var now = Now();
        run.State = "queued";
        run.Outcome = null;
        run.ErrorJson = null;
        run.ResultJson = null;
        run.FinishedAt = null;
        run.Cause = commandId.Length > 0 ? "retry:" + commandId : "retry";
        run.Revision++;
        run.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(run);
    }

    /// <summary>Checks run inputs against the instance's bound version without starting a run.</summary>
    public async Task<WorkflowVNextInputEvaluation> ValidateRunInputsAsync(string accountId, string instanceId, JsonNode? inputs, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var instance = await db.WorkflowVNextInstances.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == instanceId && row.LifecycleStatus == "active", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Id == instance.VersionId)
            .Select(row => new { row.DefinitionId, row.GraphJson }).SingleAsync(cancellationToken);
        var graph = Element(version.GraphJson);
        var instanceValues = OptionalElement(instance.InstanceInputsJson);
        var runValues = inputs is null ? (JsonElement?)null : Element(inputs.ToJsonString());
        // Secret handles, provider accounts and resources named by the inputs resolve through the
        // input authority; without one every such reference reads as missing.
        var authority = _inputAuthorities is null ? null : await _inputAuthorities.CreateAsync(
            accountId, version.DefinitionId, instance.VersionId, graph, instanceValues, runValues, true, db, cancellationToken);
        return WorkflowVNextInputs.EvaluateRun(graph, instanceValues, runValues, accountId, authority);
    }

    /// <summary>
    /// Dry-runs the definition's current draft with the given inputs: nothing is stored and no node
    /// with side effects runs. A given If-Match must be the draft's tag.
    /// </summary>
    public async Task<WorkflowVNextDraftTestResult> TestDraftAsync(string accountId, string definitionId, string? ifMatch, JsonNode? instanceInputs, JsonNode? runInputs, CancellationToken cancellationToken)
    {
        var draft = await GetDraftAsync(accountId, definitionId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
        RequireMatch(ifMatch, draft.Etag);
        return WorkflowVNextDraftTester.Evaluate(definitionId, draft.Id, draft.Revision, draft.Etag, draft.Graph, accountId,
            instanceInputs, runInputs, cancellationToken);
    }
}

/// <summary>The workspace health document of <see cref="WorkflowVNextStore.GetWorkflowHealthAsync"/>.</summary>
internal sealed record WorkflowVNextHealthResponse(
    string Contract,
    int ContractVersion,
    string DocumentKind,
    string WorkspaceId,
    string Status,
    IReadOnlyDictionary<string, int> Instances,
    IReadOnlyDictionary<string, int> RunsLastDay,
    int PendingHumanTasks,
    int OpenWaits,
    IReadOnlyList<string> FailingInstanceIds);
