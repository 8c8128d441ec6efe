using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The debug side of the store that the draft-debug routes and WorkflowVNextDebugController call.
/// A draft debug run is a run of workflow_vnext_runs with trigger 'draft-debug' executing a row of
/// workflow_vnext_draft_execution_sources (the draft as admitted). The debug session of a run is
/// kept as the run's debug events in domain_events (type <see cref="WorkflowVNextDebug.EventType"/>,
/// subject the run): each change the debugger reducer makes is staged as one event carrying the
/// session, and the latest event is the session; a run without one has the reducer's fresh session.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    private const string DebugSubjectKind = "workflow-vnext-run";
    private const string DebugProducer = "workflow-vnext-debug";

    /// <summary>
    /// Admits a debug run of the definition's current draft: the draft (graph, extension bindings,
    /// runtime and permissions) is copied into a draft execution source and a queued 'draft-debug'
    /// run of it is numbered from the definition's debug runs. The session starts debug-enabled
    /// with the given breakpoints. The same principal repeating the command id gets the run it
    /// admitted; a different request under that id is refused.
    /// </summary>
    public async Task<WorkflowVNextDraftDebugAdmission> CreateDraftDebugRunAsync(
        string accountId, string definitionId, string? ifMatch, JsonNode? runtime, JsonNode permissions,
        JsonNode? instanceInputs, JsonNode? runInputs, IReadOnlyList<string> pauseBeforeNodeIds, bool debugEnabled,
        string principalId, string applicationId, string commandId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var definition = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
        var draft = await db.WorkflowVNextDrafts.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        RequireMatch(ifMatch, ETag("draft", draft.Id, draft.Revision));
        var fingerprint = Hash(new JsonObject
        {
            ["definitionId"] = definitionId,
            ["runtime"] = runtime?.DeepClone(),
            ["permissions"] = permissions.DeepClone(),
            ["instanceInputs"] = instanceInputs?.DeepClone(),
            ["runInputs"] = runInputs?.DeepClone(),
            ["pauseBeforeNodeIds"] = new JsonArray(pauseBeforeNodeIds.Select(nodeId => (JsonNode?)nodeId).ToArray()),
        }.ToJsonString());
        var admitted = await db.WorkflowVNextDraftExecutionSources.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.CreatedByPrincipalId == principalId && row.AdmissionCommandId == commandId, cancellationToken);
        if (admitted is not null)
        {
            if (admitted.AdmissionFingerprint != fingerprint) throw new WorkflowVNextConflictException("idempotency_key_reused", null);
            var admittedRun = await db.WorkflowVNextRuns.AsNoTracking()
                .SingleAsync(row => row.AccountId == accountId && row.DraftExecutionSourceId == admitted.Id, cancellationToken);
            return new WorkflowVNextDraftDebugAdmission(ToRecord(admittedRun), admitted.Id, admitted.DraftId, checked((int)admitted.DraftRevision), admitted.ContentHash,
                await GetDebugAsync(accountId, admittedRun.Id, cancellationToken));
        }
        var bindings = await db.WorkflowVNextExtensionNodeBindings.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.DefinitionId == definitionId)
            .OrderBy(row => row.NodeId)
            .Select(row => new { row.NodeId, BindingId = row.Id, row.ProjectId, row.DefinitionId, row.PackageId, row.PackageVersion, row.PackageDigest, row.ContributionId, row.ConfigurationJson, row.SecretSlotsJson })
            .ToListAsync(cancellationToken);
        var now = Now();
        var source = new CellWorkflowVNextDraftExecutionSource
        {
            Id = NewId("wdsnap_"),
            AccountId = accountId,
            ProjectId = definition.ProjectId,
            WorkspaceId = definition.WorkspaceId,
            DefinitionId = definitionId,
            DraftId = draft.Id,
            DraftRevision = draft.Revision,
            ContentHash = Hash(draft.GraphJson),
            GraphJson = draft.GraphJson,
            PermissionsJson = permissions.ToJsonString(),
            ExtensionBindingsJson = JsonSerializer.Serialize(bindings, RecordJson),
            RuntimeJson = runtime?.ToJsonString(),
            CreatedByPrincipalId = principalId,
            CreatedByApplicationId = applicationId,
            AdmissionCommandId = commandId,
            AdmissionFingerprint = fingerprint,
            CreatedAt = now,
        };
        definition.LastDebugRunNumber++;
        var run = new CellWorkflowVNextRun
        {
            Id = NewId("wrun_"),
            AccountId = accountId,
            ProjectId = definition.ProjectId,
            WorkspaceId = definition.WorkspaceId,
            ExecutionSourceKind = "draft-snapshot",
            ExecutionSourceId = source.Id,
            DraftExecutionSourceId = source.Id,
            RunNumber = definition.LastDebugRunNumber,
            State = "queued",
            TriggerKind = "draft-debug",
            Cause = "draft-debug",
            InputSnapshotJson = runInputs?.ToJsonString(),
            InstanceInputsSnapshotJson = instanceInputs?.ToJsonString(),
            Revision = 1,
            CreatedAt = now,
            UpdatedAt = now,
        };
        var enable = new WorkflowVNextDebugCommand(WorkflowVNextDebug.EnableDebug, CommandId: commandId, RunKind: WorkflowVNextDebug.Draft, Now: now);
        var session = WorkflowVNextDebug.Create(run.Id, WorkflowVNextDebug.Draft, checked((int)draft.Revision), null, definition.WorkspaceId);
        var applied = WorkflowVNextDebug.Apply(session, debugEnabled ? enable : enable with { Kind = WorkflowVNextDebug.Subscribe });
        session = applied.Session with { PauseBeforeNodeIds = pauseBeforeNodeIds };
        db.WorkflowVNextDraftExecutionSources.Add(source);
        db.WorkflowVNextRuns.Add(run);
        var debugEvent = await StageDebugEventAsync(db, accountId, session, enable.Kind, principalId, now, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        session = session with { HistoryCursor = WorkflowVNextDebug.EncodeCursor(debugEvent.CreatedAt, debugEvent.Id) };
        return new WorkflowVNextDraftDebugAdmission(ToRecord(run), source.Id, draft.Id, checked((int)draft.Revision), source.ContentHash,
            DebugSnapshot(session, applied.Decision, now));
    }

    /// <summary>The run's debug session as it stands, with its event subscription.</summary>
    public async Task<WorkflowVNextDebugSnapshot> GetDebugAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var (run, session) = await DebugSessionAsync(db, accountId, runId, cancellationToken);
        var now = Now();
        var applied = WorkflowVNextDebug.Apply(session, new WorkflowVNextDebugCommand(WorkflowVNextDebug.Subscribe, Now: now, RunCancelled: run.State == "cancelled"));
        return DebugSnapshot(applied.Session, applied.Decision, now);
    }

    /// <summary>
    /// The run's debug session with its values redacted for the debugger: the given values,
    /// variables and ports, or else the run's inputs and instance inputs.
    /// </summary>
    public async Task<WorkflowVNextDebugSnapshot> InspectDebugAsync(string accountId, string runId, JsonElement? values = null, JsonElement? variables = null, JsonElement? ports = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var (run, session) = await DebugSessionAsync(db, accountId, runId, cancellationToken);
        var now = Now();
        var applied = WorkflowVNextDebug.Apply(session, new WorkflowVNextDebugCommand(WorkflowVNextDebug.Inspect,
            Values: values ?? OptionalElement(run.InputSnapshotJson), Variables: variables ?? OptionalElement(run.InstanceInputsSnapshotJson), Ports: ports,
            Now: now, RunCancelled: run.State == "cancelled"));
        return DebugSnapshot(applied.Session, applied.Decision, now);
    }

    /// <summary>
    /// Applies a debugger command to the run's session. A change the reducer makes (an approved
    /// command that was not a repeat, or a session that timed out or was closed by a cancelled run)
    /// is kept as a new debug event; a refused command leaves the session as it was. An approved
    /// step is kept as the session's step control (at the node the run is held before, if any). A
    /// session that now releases the node its run waits before puts the run back in the queue.
    /// </summary>
    public async Task<WorkflowVNextDebugSnapshot> ExecuteDebugAsync(string accountId, string runId, WorkflowVNextDebugWrite write, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var (run, session) = await DebugSessionAsync(db, accountId, runId, cancellationToken);
        var now = Now();
        var command = new WorkflowVNextDebugCommand(write.Command, write.CommandId, write.DebuggerId, write.NodeId, write.NodeKind, write.HttpMethod,
            write.AttemptState, write.UnsafeTargets, write.AtDurableBoundary, write.InFlight, write.ConfirmSideEffects, write.ConfirmationToken,
            write.EffectStatus, write.ServiceActivation, write.ParallelBranchCount, write.GraphRevision,
            write.Values is null ? null : JsonSerializer.SerializeToElement(write.Values), write.Variables is null ? null : JsonSerializer.SerializeToElement(write.Variables),
            write.Ports is null ? null : JsonSerializer.SerializeToElement(write.Ports), now, write.InteractivePermission, write.RunKind, run.State == "cancelled");
        var applied = WorkflowVNextDebug.Apply(session, command);
        var next = applied.Session;
        if (applied.Decision.Ok && !applied.Decision.Idempotent && command.Kind == WorkflowVNextDebug.Step)
            next = next with { StepControl = new WorkflowVNextDebugStepControl(command.CommandId ?? string.Empty, command.NodeId!, "requested",
                session.LastBoundary is { Status: "held" } held ? held.BoundaryId : null, command.AttemptState, now) };
        if (applied.Decision.Ok && !applied.Decision.Idempotent || next.State != session.State)
        {
            var debugEvent = await StageDebugEventAsync(db, accountId, next, command.Kind, write.Actor ?? write.DebuggerId, now, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            next = next with { HistoryCursor = WorkflowVNextDebug.EncodeCursor(debugEvent.CreatedAt, debugEvent.Id) };
            if (ReleasesHeldBoundary(next))
                await db.WorkflowVNextRuns
                    .Where(row => row.AccountId == accountId && row.Id == runId && row.State == "waiting" && row.FinishedAt == null)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(row => row.State, "queued")
                        .SetProperty(row => row.Revision, row => row.Revision + 1)
                        .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        }
        return DebugSnapshot(next, applied.Decision, now);
    }

    /// <summary>
    /// The debug boundary before a node of a draft-debug run the caller still owns (the graph runner
    /// reaches it on every pass, and a run that was held replays its graph from the start). A node
    /// whose boundary was released on an earlier pass goes on. The node the run is held before is
    /// released once <see cref="ReleasesHeldBoundary"/> says so; a release by a step leaves the step
    /// running, so the next node holds the run. Otherwise a debug-enabled, not cancelled session
    /// holds the run before a breakpoint node or the node after a step: the session goes paused with
    /// this boundary as its last. Each change is kept as a debug event.
    /// </summary>
    public async Task<WorkflowVNextDebugBoundaryResult> ObserveDebugBoundaryAsync(string accountId, string runId, string executionOwner, string nodeId, string nodeKind, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken) is null) throw new WorkflowVNextExecutionLeaseLostException();
        var stored = await db.DomainEvents.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Type == WorkflowVNextDebug.EventType && row.SubjectKind == DebugSubjectKind && row.SubjectId == runId && row.Producer == DebugProducer)
            .OrderBy(row => row.Cursor)
            .Select(row => row.DataJson)
            .ToListAsync(cancellationToken);
        var sessions = stored.Select(StoredDebugSession).ToArray();
        if (sessions.Length == 0) return new WorkflowVNextDebugBoundaryResult(false, "continue", WorkflowVNextDebug.Create(runId, WorkflowVNextDebug.Draft));
        var session = sessions[^1];
        if (sessions.Any(item => item.LastBoundary is { Status: "released" } released && released.NodeId == nodeId))
            return new WorkflowVNextDebugBoundaryResult(false, "passed", session);
        var now = Now();
        WorkflowVNextDebugSession next;
        if (session.LastBoundary is { Status: "held" } held && held.NodeId == nodeId)
        {
            if (!ReleasesHeldBoundary(session)) return new WorkflowVNextDebugBoundaryResult(true, "held", session);
            next = session with
            {
                LastBoundary = held with { Status = "released", ObservedAt = now },
                StepControl = session.StepControl is { Status: "requested" } step && step.BoundaryId == held.BoundaryId
                    ? step with { Status = "stepping", ConsumedAt = now } : session.StepControl,
            };
        }
        else if (session.DebugEnabled && session.State != WorkflowVNextDebug.Cancelled
            && (session.PauseBeforeNodeIds.Contains(nodeId, StringComparer.Ordinal) || session.StepControl is { Status: "stepping" } or { Status: "requested", BoundaryId: null }))
        {
            next = session with
            {
                State = WorkflowVNextDebug.Paused,
                LastBoundary = new WorkflowVNextDebugBoundaryObservation(NewId("wdbgb_"), nodeId, nodeKind, "before", "held", null, now),
                StepControl = session.StepControl is { Status: "stepping" or "requested" } step ? step with { Status = "consumed", ConsumedAt = now } : session.StepControl,
            };
        }
        else
        {
            return new WorkflowVNextDebugBoundaryResult(false, "continue", session);
        }
        var debugEvent = await StageDebugEventAsync(db, accountId, next, "boundary", null, now, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        return new WorkflowVNextDebugBoundaryResult(next.LastBoundary!.Status == "held", next.LastBoundary.Status,
            next with { HistoryCursor = WorkflowVNextDebug.EncodeCursor(debugEvent.CreatedAt, debugEvent.Id) }, debugEvent.Id);
    }

    /// <summary>
    /// Whether the session lets go of the node its run is held before: a step asked for at that
    /// node, or a session no longer paused by its debugger (resume, detach, cancel-debug, clearing
    /// the last breakpoint). A paused, timed-out or disconnected session keeps the run held.
    /// </summary>
    private static bool ReleasesHeldBoundary(WorkflowVNextDebugSession session) =>
        session.LastBoundary is { Status: "held" } held
        && (session.State is WorkflowVNextDebug.Attached or WorkflowVNextDebug.Detached or WorkflowVNextDebug.Cancelled
            || session.StepControl is { Status: "requested" } step && step.BoundaryId == held.BoundaryId);

    private static WorkflowVNextDebugSession StoredDebugSession(string dataJson)
    {
        using var data = JsonDocument.Parse(dataJson);
        return data.RootElement.GetProperty("session").Deserialize<WorkflowVNextDebugSession>(RecordJson)!;
    }

    /// <summary>The run's node attempts as the debugger shows them, oldest first, outputs and errors redacted.</summary>
    public async Task<IReadOnlyList<WorkflowVNextDebugNodeSnapshot>> GetDebugNodeSnapshotsAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var graph = (await ResolveExecutionSourceAsync(db, run, cancellationToken)).Graph;
        var kinds = (graph["nodes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(node => node["id"] is JsonValue)
            .GroupBy(node => node["id"]!.GetValue<string>())
            .ToDictionary(group => group.Key, group => group.First()["kind"]?.GetValue<string>() ?? string.Empty);
        var attempts = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId)
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.AttemptNumber).ToListAsync(cancellationToken);
        return attempts.Select(row =>
        {
            var output = WorkflowVNextDebug.RedactRuntimeValue(OptionalElement(row.OutputJson));
            var error = WorkflowVNextDebug.RedactRuntimeValue(OptionalElement(row.ErrorJson));
            return new WorkflowVNextDebugNodeSnapshot(row.NodeId, kinds.GetValueOrDefault(row.NodeId, string.Empty), checked((int)row.AttemptNumber),
                row.FinishedAt is null ? "before" : "after", row.Outcome ?? row.State, row.State, row.State, null, output.Value, error.Value,
                output.Redaction == "none-required" ? error.Redaction : output.Redaction, row.FinishedAt ?? row.CreatedAt);
        }).ToArray();
    }

    /// <summary>
    /// The definition's draft debug runs, newest first, a page of at most <paramref name="limit"/>
    /// after the cursor of the previous page; a cursor that does not decode throws <see cref="ArgumentException"/>.
    /// </summary>
    public async Task<WorkflowVNextDraftDebugRunPage> ListDraftDebugRunsAsync(string accountId, string definitionId, int limit, string? cursor, CancellationToken cancellationToken)
    {
        long afterCreatedAt = long.MaxValue;
        var afterId = string.Empty;
        if (cursor is not null && !WorkflowVNextLogs.TryDecodeCursor(cursor, out afterCreatedAt, out afterId))
            throw new ArgumentException("draft_debug_cursor_invalid", nameof(cursor));
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await (
            from run in db.WorkflowVNextRuns.AsNoTracking()
            join source in db.WorkflowVNextDraftExecutionSources.AsNoTracking()
                on new { run.AccountId, Id = run.DraftExecutionSourceId } equals new { source.AccountId, Id = (string?)source.Id }
            where run.AccountId == accountId && source.DefinitionId == definitionId && run.TriggerKind == "draft-debug"
                && (cursor == null || run.CreatedAt < afterCreatedAt || run.CreatedAt == afterCreatedAt && string.Compare(run.Id, afterId) < 0)
            orderby run.CreatedAt descending, run.Id descending
            select new { Run = run, Source = source })
            .Take(limit + 1)
            .ToListAsync(cancellationToken);
        var page = rows.Take(limit).Select(row => new WorkflowVNextDraftDebugRunItem(DraftRunSummary(row.Run), DraftSourceSummary(row.Source))).ToArray();
        var last = rows.Count > limit ? rows[limit - 1].Run : null;
        return new WorkflowVNextDraftDebugRunPage(page, last is null ? null : WorkflowVNextLogs.EncodeCursor(last.CreatedAt, last.Id));
    }

    /// <summary>
    /// The draft a debug run executes, as it was admitted: its graph, runtime and permissions, with
    /// the run and the definition it came from. A run that is not a draft debug run reads as missing.
    /// </summary>
    public async Task<WorkflowVNextDraftDebugSourceDocument> GetDraftDebugSourceDocumentAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId && row.ExecutionSourceKind == "draft-snapshot", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var source = (await ResolveExecutionSourceAsync(db, run, cancellationToken)).DraftSource!;
        return new WorkflowVNextDraftDebugSourceDocument(source.DefinitionId, source.ProjectId, source.WorkspaceId, DraftRunSummary(run), DraftSourceSummary(source),
            Element(source.GraphJson), OptionalElement(source.RuntimeJson), Element(source.PermissionsJson));
    }

    /// <summary>
    /// The run with its debug session: the session of its latest debug event (with the event as its
    /// history cursor), or the reducer's fresh session of the run's kind and graph revision.
    /// </summary>
    private async Task<(CellWorkflowVNextRun Run, WorkflowVNextDebugSession Session)> DebugSessionAsync(CellDbContext db, string accountId, string runId, CancellationToken cancellationToken)
    {
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var latest = await db.DomainEvents.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Type == WorkflowVNextDebug.EventType && row.SubjectKind == DebugSubjectKind && row.SubjectId == runId && row.Producer == DebugProducer)
            .OrderByDescending(row => row.Cursor)
            .FirstOrDefaultAsync(cancellationToken);
        if (latest is not null)
        {
            return (run, StoredDebugSession(latest.DataJson) with { HistoryCursor = WorkflowVNextDebug.EncodeCursor(latest.CreatedAt, latest.Id) });
        }
        var source = await ResolveExecutionSourceAsync(db, run, cancellationToken);
        return (run, WorkflowVNextDebug.Create(run.Id, run.ExecutionSourceKind == "draft-snapshot" ? WorkflowVNextDebug.Draft : WorkflowVNextDebug.Production,
            source.GraphRevision, run.InstanceId, run.WorkspaceId));
    }

    private static Task<CellDomainEvent> StageDebugEventAsync(CellDbContext db, string accountId, WorkflowVNextDebugSession session, string command, string? actor, long now, CancellationToken cancellationToken) =>
        DomainEventStore.StageAsync(db, new DomainEventWrite(accountId, WorkflowVNextDebug.EventType, new DomainEventSubject(DebugSubjectKind, session.RunId), DebugProducer,
            new { channel = WorkflowVNextDebug.Channel, command, actor, session = JsonSerializer.SerializeToElement(session with { HistoryCursor = null }, RecordJson) },
            OccurredAt: now), cancellationToken);

    private static WorkflowVNextDebugSnapshot DebugSnapshot(WorkflowVNextDebugSession session, WorkflowVNextDebugDecision decision, long now) => new(
        "workflow-vnext-debug-snapshot", session, decision.Command, decision.Ok, decision.Idempotent, decision.Interactive, decision.Visible,
        decision.ObservationMode, session.PauseBeforeNodeIds,
        decision.Analysis ?? new WorkflowVNextIdempotencyAnalysis("none", false, "No side-effect replay is implied.", WorkflowVNextDebug.ConfirmationToken(session.RunId, null, "none", null), false),
        decision.Inspect ?? WorkflowVNextDebug.InspectRedacted(null, null, null),
        decision.Subscription ?? new WorkflowVNextDebugSubscription(session.HistoryCursor ?? WorkflowVNextDebug.EncodeCursor(now, session.RunId), WorkflowVNextDebug.WakeTopic, true),
        decision.Error, session.LastWarning, session.HistoryCursor, decision.PauseEffect ?? "none", now);

    private static WorkflowVNextDraftRunSummary DraftRunSummary(CellWorkflowVNextRun row) => new(
        WorkflowVNext.Contract, WorkflowVNext.ContractVersion, "run", row.Id, row.InstanceId ?? string.Empty, row.VersionId ?? string.Empty,
        row.ExecutionSourceKind, row.ExecutionSourceId ?? string.Empty, new WorkflowVNextOwner(row.AccountId, row.ProjectId, row.WorkspaceId),
        row.State, row.TriggerKind, row.Cause ?? string.Empty, ETag("run", row.Id, row.Revision), row.CreatedAt, row.UpdatedAt, row.FinishedAt,
        row.Outcome ?? string.Empty, row.RunNumber);

    private static WorkflowVNextDraftDebugSourceSummary DraftSourceSummary(CellWorkflowVNextDraftExecutionSource row) =>
        new(row.Id, "draft-snapshot", row.DraftId, checked((int)row.DraftRevision), row.ContentHash);

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
