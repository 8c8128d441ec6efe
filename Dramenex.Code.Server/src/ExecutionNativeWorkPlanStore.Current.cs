using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionNativeWorkPlanStore
{
    /// <summary>
    /// Reads everything one build needs from server rows only: the command row, the run named by
    /// its workflow principal ("workflow-vnext:{instance|draft}:{run}:{source}"), the one attempt
    /// of that run that owns the row's operation key, the run's current source and workspace, the
    /// row's target and the project's current writer lease. Binding (requireQueued) also needs a
    /// queued row under a running run with a live controller lease and a running attempt. Anything
    /// missing or moved gives null.
    /// </summary>
    private async Task<CurrentWorkflow?> LoadCurrentWorkflowAsync(
        string accountId,
        string executionId,
        bool requireQueued,
        CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == executionId,
            cancellationToken).ConfigureAwait(false);
        var segments = row?.PrincipalId?.Split(':');
        if (row is null || (requireQueued && row.State != "queued")
            || segments is not { Length: 4 } || segments[0] != "workflow-vnext")
            return null;
        var nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var run = await context.WorkflowVNextRuns.AsNoTracking().SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == segments[2],
            cancellationToken).ConfigureAwait(false);
        if (run is null
            || (requireQueued && (run.State != "running"
                || string.IsNullOrWhiteSpace(run.ExecutionOwner)
                || run.ExecutionLeaseExpiresAt is not { } expiresAt || expiresAt <= nowUnixMs)))
            return null;
        var attempts = (await context.WorkflowVNextNodeAttempts.AsNoTracking()
                .Where(item => item.AccountId == accountId && item.RunId == run.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => (!requireQueued || item.State == "running")
                && string.Equals(
                    WorkflowVNextReceipts.OperationKey(run.Id, item.NodeId, checked((int)item.AttemptNumber), "effect"),
                    row.IdempotencyKey,
                    StringComparison.Ordinal))
            .ToArray();
        if (attempts.Length != 1) return null;
        WorkflowVNextExecutionSource source;
        try
        {
            source = await new WorkflowVNextStore(_contextFactory)
                .ResolveExecutionSourceAsync(context, run, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WorkflowVNextNotFoundException or InvalidOperationException)
        {
            return null;
        }
        if (!string.Equals(run.ExecutionSourceId, source.Id, StringComparison.Ordinal)
            || !string.Equals(segments[3], source.Id, StringComparison.Ordinal))
            return null;
        var workspace = await context.Workspaces.AsNoTracking().SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == run.WorkspaceId,
            cancellationToken).ConfigureAwait(false);
        if (workspace is null || workspace.ProjectId != run.ProjectId
            || workspace.ExecutionEnvironmentId != row.TargetId)
            return null;
        var target = await _targets.TryResolveAsync(accountId, row.TargetId, cancellationToken)
            .ConfigureAwait(false);
        if (target is null || !string.Equals(target.MachineId, row.MachineId, StringComparison.Ordinal))
            return null;
        var writer = _coordination.CurrentWriterLease(accountId, run.ProjectId);
        if (writer is null || writer.ExpiresAt <= nowUnixMs || writer.FencingToken <= 0
            || writer.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId)
            return null;
        return new CurrentWorkflow(row, run, attempts[0], source, workspace, target, writer.FencingToken);
    }

    /// <summary>
    /// Resolves the plan stored on the row for one use. The stored bytes must match their digest
    /// and the current history; the invocation is re-read from the plan and must give the stored
    /// invocation binding. Every use the qualification authority serves rebuilds the plan from
    /// the current workflow and must reproduce the stored bytes; sealed evidence, which no
    /// qualification serves, needs the retained start pin instead, and cancellation the started
    /// isolation proof. Any mismatch gives null.
    /// </summary>
    private async Task<ExecutionNativeWorkPlanBinding?> ResolvePlanAsync(
        string accountId,
        string executionId,
        ExecutionNativeWorkPlanUse use,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        try
        {
            var current = await LoadCurrentWorkflowAsync(accountId, executionId, requireQueued: false, cancellationToken)
                .ConfigureAwait(false);
            var row = current?.Row;
            if (current is null || row!.CanonicalWorkPlanJson is not { } planJson
                || row.CanonicalWorkPlanDigest is not { } planDigest
                || row.CanonicalInvocationJson is null
                || string.IsNullOrEmpty(row.PayloadHash)
                || !string.Equals(
                    ExecutionNativeWorkPlanner.ComputePlanDigest(Encoding.UTF8.GetBytes(planJson)),
                    planDigest,
                    StringComparison.Ordinal))
                return null;
            var plan = ExecutionNativeWorkPlanner.Deserialize(planJson);
            if (!StoredPlanMatchesCurrentHistory(plan, row, current)
                || (IsCancellationPurpose(use) && !MatchesCancellationStartedProof(row, plan))
                || (use == ExecutionNativeWorkPlanUse.SealedEvidence
                    && !MatchesRetainedStartPin(row, plan, current.Attempt)))
                return null;
            var invocation = ExecutionInvocationSnapshot.Deserialize(
                plan.InvocationSnapshotJson,
                new HashSet<string>(plan.AllowedEnvironmentNames, StringComparer.Ordinal));
            var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
            var process = ExecutionNativeWorkPlanner.ToProcessDescriptor(plan, invocation, row.PayloadHash);
            if (!ExecutionNativeWorkPlanner.SameIdentity(invocation.Identity, identity)
                || !string.Equals(invocation.InvocationDigest, row.InvocationDigest, StringComparison.Ordinal)
                || !string.Equals(
                    ExecutionNativeWorkPlanner.SerializeInvocationBinding(invocation, process),
                    row.CanonicalInvocationJson,
                    StringComparison.Ordinal))
                return null;
            if (use != ExecutionNativeWorkPlanUse.SealedEvidence)
            {
                var built = await BuildCurrentPlanAsync(current, invocation, process, cancellationToken, use)
                    .ConfigureAwait(false);
                if (!string.Equals(Encoding.UTF8.GetString(built.PlanBytes), planJson, StringComparison.Ordinal))
                    return null;
                return ToBinding(built, current, executionId, planDigest, use);
            }
            return ToBinding(plan, identity, invocation, process, current, executionId, planDigest, use);
        }
        catch (Exception exception)
            when (exception is ExecutionNativeWorkPlanException
                or ExecutionIdentityValidationException
                or JsonException
                or ArgumentException)
        {
            return null;
        }
    }
}
