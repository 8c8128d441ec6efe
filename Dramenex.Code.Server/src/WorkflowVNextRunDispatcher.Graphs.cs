using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// General graph side of the run dispatcher: claims one queued published run whose graph is not a
/// provider job graph (those stay with the provider dispatcher), or a draft-debug run of its draft
/// snapshot, under the same timed lease, runs it through the graph runner with each node kind
/// routed to its node executor, records each node's own attempt and the run's terminal state on
/// its "$graph" attempt. A
/// draft-debug run passes its debug boundary before each node and waits while its debugger holds it.
/// </summary>
internal sealed partial class WorkflowVNextRunDispatcher
{
    private const long GraphLeaseMilliseconds = 7L * 60L * 1000L;

    // The "workflow-vnext:" prefix lets the provider dispatcher's recovery fail a lapsed claim.
    private readonly string owner = $"workflow-vnext:{Environment.MachineName}:{Guid.NewGuid():N}";

    /// <summary>Returns 1 when a run was claimed (and run), 0 when none was.</summary>
    public async Task<int> DispatchGraphOnceAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var candidates = await WorkflowVNextProviderDispatcher.EligibleQueuedRuns(context).AsNoTracking()
            .OrderBy(run => run.CreatedAt).Take(16).ToListAsync(cancellationToken);
        foreach (var run in candidates)
        {
            // A published run executes its version's graph, a draft-debug run its admitted draft snapshot's.
            string? graphJson;
            if (run.ExecutionSourceKind == "draft-snapshot")
            {
                var draftSourceId = WorkflowVNextDraftExecutionIdentity.Require(run).DraftExecutionSourceId;
                graphJson = await context.WorkflowVNextDraftExecutionSources.AsNoTracking()
                    .Where(row => row.AccountId == run.AccountId && row.Id == draftSourceId)
                    .Select(row => row.GraphJson).SingleOrDefaultAsync(cancellationToken);
            }
            else
            {
                graphJson = await context.WorkflowVNextPublishedVersions.AsNoTracking()
                    .Where(row => row.AccountId == run.AccountId && row.Id == run.VersionId)
                    .Select(row => row.GraphJson).SingleOrDefaultAsync(cancellationToken);
            }
            if (graphJson is null || WorkflowVNextDispatchRouting.CanDispatchProvider(run.TriggerKind, graphJson)) continue;
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            var claimed = await WorkflowVNextProviderDispatcher.EligibleQueuedRuns(context)
                .Where(row => row.AccountId == run.AccountId && row.Id == run.Id && row.Revision == run.Revision)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(row => row.State, "running")
                    .SetProperty(row => row.ExecutionOwner, owner)
                    .SetProperty(row => row.ExecutionLeaseExpiresAt, now + GraphLeaseMilliseconds)
                    .SetProperty(row => row.Revision, row => row.Revision + 1)
                    .SetProperty(row => row.UpdatedAt, now), cancellationToken);
            if (claimed != 1) return 0;
            var attempt = new CellWorkflowVNextNodeAttempt
            {
                Id = $"wattempt_{Guid.NewGuid():N}", AccountId = run.AccountId, RunId = run.Id,
                NodeId = "$graph", State = "running", CreatedAt = now
            };
            // A run resumed after a wait gets its next "$graph" attempt.
            attempt.AttemptNumber = await context.WorkflowVNextNodeAttempts.CountAsync(row =>
                row.AccountId == run.AccountId && row.RunId == run.Id && row.NodeId == "$graph", cancellationToken) + 1;
            context.WorkflowVNextNodeAttempts.Add(attempt);
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            await RunClaimedGraphAsync(run, graphJson, attempt.Id, cancellationToken);
            return 1;
        }
        return 0;
    }

    private async Task RunClaimedGraphAsync(CellWorkflowVNextRun run, string graphJson, string attemptId, CancellationToken cancellationToken)
    {
        WorkflowVNextMafRunOutcome outcome;
        var suspended = false;
        try
        {
            if (run.TriggerKind == "event" && (publisherEvents is null
                || !await store.IsAuthorizedEventRunAsync(run.AccountId, run.Id, publisherEvents, cancellationToken)))
                throw new InvalidOperationException("event_subscription_not_authorized");
            using var graph = JsonDocument.Parse(graphJson);
            var request = new WorkflowVNextMafRunRequest(run.AccountId, run.Id, run.VersionId!, owner, graph.RootElement.Clone(),
                JsonNode.Parse(WorkflowVNextProviderDispatcher.MergeInputs(run.InstanceInputsSnapshotJson, run.InputSnapshotJson)),
                InstanceInput: ParseObject(run.InstanceInputsSnapshotJson), TriggerInput: ParseObject(run.InputSnapshotJson),
                ExecutionSourceKind: run.ExecutionSourceKind, ExecutionSourceId: run.ExecutionSourceId);
            outcome = await runner.ExecuteInitializedRunAsync(request, async (invocation, token) =>
            {
                // A draft-debug run held at the node's debug boundary (a breakpoint, or the node
                // after a step) stops here and waits; resume or step queues it again.
                if (run.TriggerKind == "draft-debug" && (await store.ObserveDebugBoundaryAsync(invocation.AccountId, invocation.RunId,
                    invocation.ExecutionOwner, invocation.NodeId, Kind(invocation.Node), token)).Hold)
                {
                    suspended = true;
                    throw new WorkflowVNextRunHeldException("workflow_run_debug_paused");
                }
                var nodeAttemptId = await BeginNodeAttemptAsync(invocation, token);
                JsonNode? output;
                try { output = await ExecuteNodeAsync(invocation, token); }
                catch (Exception ex)
                {
                    await FinishNodeAttemptAsync(invocation.AccountId, nodeAttemptId, FailureOutcome(ex), null, ExecutionError(ex));
                    throw;
                }
                suspended |= invocation.ScheduledGraphWaitId is not null;
                await FinishNodeAttemptAsync(invocation.AccountId, nodeAttemptId, invocation.ScheduledGraphWaitId is null ? invocation.CompletedOutcome ?? "success" : null,
                    output, invocation.CompletedError);
                return output;
            }, cancellationToken, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not WorkflowVNextExecutionLeaseLostException)
        {
            outcome = new(FailureOutcome(ex) == "outcome-unknown" ? "outcome-unknown" : "failed", null, ExecutionError(ex));
        }
        // A run suspended on a human task, a signal wait or a debug boundary gives up its claim and
        // waits; answering the task, signalling the wait or the debugger's resume or step queues it again.
        if (suspended)
        {
            logger.LogInformation("VNext run {RunId} is suspended on a human task, a wait or a debug boundary.", run.Id);
            await store.SuspendOwnedExecutionAsync(run.AccountId, run.Id, attemptId, owner, CancellationToken.None);
            return;
        }
        await store.CompleteOwnedExecutionAsync(run.AccountId, run.Id, attemptId, owner, outcome.State,
            outcome.State == "succeeded" ? "success" : outcome.State, outcome.Output, outcome.Error, CancellationToken.None);
    }

    /// <summary>
    /// The node handler: side-effect-free kinds are replayed here, branch and parallel nodes pass
    /// their input on (the runner selects the port), and every other kind goes to its executor.
    /// </summary>
    private async ValueTask<JsonNode?> ExecuteNodeAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        await store.RenewOwnedExecutionLeaseAsync(invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, cancellationToken);
        var kind = Kind(invocation.Node);
        switch (kind)
        {
            case "log":
                // The node's levels are stored under the log's names: info as information, warn as warning.
                var level = invocation.Node.GetProperty("level").GetString() switch { "info" => "information", "warn" => "warning", var other => other! };
                await store.AppendLogAsync(invocation.AccountId, invocation.RunId, new WorkflowVNextLogWrite(
                    level, invocation.Node.GetProperty("message").GetString()!, NodeId: invocation.NodeId,
                    AttemptNumber: invocation.AttemptNumber, Source: "log-node", EventKind: "log-node"), cancellationToken);
                return invocation.Input?.DeepClone();
            case "map":
                return ReplaySupportedNode(invocation.Node, invocation.Input);
            case "business-validation":
                using (var value = JsonDocument.Parse(invocation.Input?.ToJsonString() ?? "null"))
                    return WorkflowVNextInputs.ExecuteBusinessValidation(invocation.Node, value.RootElement) is { } valid
                        ? JsonNode.Parse(valid.GetRawText())
                        : throw new InvalidOperationException("business_validation_failed");
            case "condition" or "switch" or "parallel":
                return invocation.Input?.DeepClone();
            case "emit-event" when events is not null:
                return await events.ExecuteAsync(invocation, cancellationToken);
            case "human-approval" or "human-choice" when humanTasks is not null:
                var task = await humanTasks.ExecuteAsync(invocation, cancellationToken);
                invocation.SelectedPort = task.SelectedPort;
                if (task.Suspended && task.SelectedPort is null) invocation.ScheduledGraphWaitId = task.TaskId;
                return task.Output;
            case "wait" when invocation.Node.TryGetProperty("wait", out var waitRule) && waitRule.ValueKind == JsonValueKind.Object
                && waitRule.TryGetProperty("kind", out var waitKind) && waitKind.ValueKind == JsonValueKind.String && waitKind.GetString() == "signal":
                // A signal wait parks the run until the wait is signalled; the replay after the
                // signal passes the node's input on.
                var wait = await store.OpenOwnedSignalWaitAsync(invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, invocation.NodeId,
                    waitRule.TryGetProperty("signal", out var signal) && signal.ValueKind == JsonValueKind.String ? signal.GetString() : null, cancellationToken);
                if (wait.ResumedAt is null)
                {
                    invocation.ScheduledGraphWaitId = wait.Id;
                    return null;
                }
                return invocation.Input?.DeepClone();
            case "wait" when invocation.Node.TryGetProperty("wait", out var timerRule) && timerRule.ValueKind == JsonValueKind.Object:
                // A duration or timestamp wait parks the run until ReleaseDueWaitsAsync finds it due.
                var timer = await store.OpenOwnedTimerWaitAsync(invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, invocation.NodeId,
                    WorkflowVNextWaits.ResolveDue(timerRule, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), cancellationToken);
                if (timer.ResumedAt is null)
                {
                    invocation.ScheduledGraphWaitId = timer.Id;
                    return null;
                }
                return invocation.Input?.DeepClone();
            case "agent" when llm is not null:
                return (await llm.ExecuteAsync(invocation, () => { }, cancellationToken)).Output;
            case "sub-workflow" when subworkflows is not null:
                return await subworkflows.ExecuteAsync(invocation, ExecuteNodeAsync, cancellationToken);
            case "workflow-extension-node" when extensions is not null:
                return await ExecuteExtensionNodeAsync(invocation, cancellationToken);
            case "sdk-action" or "mcp-tool" or "filesystem" or "target-command" or "command" or "notify" or "http-request" when sdkActions is not null:
                return await sdkActions.ExecuteAsync(invocation, cancellationToken);
        }
        if (control is null || !WorkflowVNextControlNodeExecutor.Supports(kind))
            throw new InvalidOperationException("node_not_supported_by_vnext_executor");
        var result = await control.ExecuteAsync(invocation, invocation.AttemptNumber, cancellationToken);
        invocation.SelectedPort = result.SelectedPort;
        invocation.CompletedOutcome = result.Outcome;
        invocation.CompletedError = result.Error;
        return result.Output;
    }

    /// <summary>
    /// Records the attempt of a node the graph runs, as the provider dispatcher records its node's:
    /// running while it runs (a node replayed after a wait runs its row again), then its end.
    /// </summary>
    private async Task<string> BeginNodeAttemptAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var attempt = await context.WorkflowVNextNodeAttempts.SingleOrDefaultAsync(row => row.AccountId == invocation.AccountId
            && row.RunId == invocation.RunId && row.NodeId == invocation.NodeId && row.AttemptNumber == invocation.AttemptNumber, cancellationToken);
        if (attempt is null)
            context.WorkflowVNextNodeAttempts.Add(attempt = new CellWorkflowVNextNodeAttempt
            {
                Id = $"wattempt_{Guid.NewGuid():N}", AccountId = invocation.AccountId, RunId = invocation.RunId, NodeId = invocation.NodeId,
                AttemptNumber = invocation.AttemptNumber, CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        (attempt.State, attempt.Outcome, attempt.OutputJson, attempt.ErrorJson, attempt.FinishedAt) = ("running", null, null, null, null);
        await context.SaveChangesAsync(cancellationToken);
        return attempt.Id;
    }

    /// <summary>A node's end: its outcome (none while it waits) with its output or error.</summary>
    private async Task FinishNodeAttemptAsync(string accountId, string attemptId, string? outcome, JsonNode? output, JsonNode? error)
    {
        var (state, outputJson, errorJson, now) = (outcome == null ? "waiting" : outcome == "success" ? "succeeded" : outcome,
            output?.ToJsonString(), error?.ToJsonString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await using var context = await contextFactory.CreateDbContextAsync();
        await context.WorkflowVNextNodeAttempts.Where(row => row.AccountId == accountId && row.Id == attemptId).ExecuteUpdateAsync(setters => setters
            .SetProperty(row => row.State, state).SetProperty(row => row.Outcome, outcome).SetProperty(row => row.OutputJson, outputJson)
            .SetProperty(row => row.ErrorJson, errorJson).SetProperty(row => row.FinishedAt, now));
    }

    private static JsonObject? ParseObject(string? json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject;
}
