/*
 * Decides whether the current workflow node invocation may hand its result to a native durable
 * execution, and returns a consumer pairing that execution's id with the approved intents, or
 * null. Each stage narrows the match: the invocation's published source, the approved intents, the
 * run's live lease, the single running attempt, the single command execution keyed by that
 * attempt, and finally the current result work plan. Any mismatch, absence or duplicate yields
 * null, with no exception. Overflow in the checked attempt-number cast is the exception. All
 * database reads are untracked.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    private async Task<NativeResultConsumer?> ResolveNativeResultConsumerAsync(
        WorkflowVNextSdkExecutionAuthority authority,
        CancellationToken cancellationToken)
    {
        // With either optional dependency absent, native consumption is switched off, and null is
        // returned before any database work.
        if (nativeDispatcher is null || resultWorkPlans is null)
            return null;

        var invocation = authority.Invocation;
        var workflowSource = authority.Source;
        // The invocation must be a first-or-later attempt from a published source, with an
        // immutable version and an active instance. The invocation, source and instance must all
        // name the same version id.
        if (invocation.AttemptNumber < 1 ||
            !string.Equals(workflowSource.Kind, ResultPublishedSourceKind, StringComparison.Ordinal) ||
            !string.Equals(invocation.ExecutionSourceKind, ResultPublishedSourceKind, StringComparison.Ordinal) ||
            workflowSource.PublishedVersion is not { Immutable: true } publishedVersion ||
            workflowSource.Instance is not { LifecycleStatus: "active" } instance ||
            !string.Equals(publishedVersion.Id, invocation.VersionId, StringComparison.Ordinal) ||
            !string.Equals(workflowSource.Id, publishedVersion.Id, StringComparison.Ordinal) ||
            !string.Equals(instance.VersionId, publishedVersion.Id, StringComparison.Ordinal))
            return null;

        var intents = ReadApprovedConsumerIntents(authority);
        // Both a null result and an empty intent list mean there is nothing to consume, so no
        // consumer is built.
        if (intents is null || intents.Count == 0)
            return null;

        var accountId = authority.AccountId;
        var runId = invocation.RunId;
        var nodeId = invocation.NodeId;
        var attemptNumber = invocation.AttemptNumber;

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.Id == runId,
                cancellationToken)
            .ConfigureAwait(false);
        // The lease expiry is compared in Unix milliseconds against the current UTC time. An
        // expiry equal to now already counts as lapsed.
        if (run is null ||
            !string.Equals(run.State, "running", StringComparison.Ordinal) ||
            run.FinishedAt is not null ||
            run.ExecutionLeaseExpiresAt is not { } leaseExpiresAt ||
            leaseExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ||
            !string.Equals(run.ExecutionOwner, invocation.ExecutionOwner, StringComparison.Ordinal) ||
            !string.Equals(run.ExecutionSourceKind, ResultPublishedSourceKind, StringComparison.Ordinal) ||
            !string.Equals(run.ExecutionSourceId, workflowSource.Id, StringComparison.Ordinal) ||
            run.DraftExecutionSourceId is not null ||
            !string.Equals(run.VersionId, publishedVersion.Id, StringComparison.Ordinal) ||
            !string.Equals(run.InstanceId, instance.Id, StringComparison.Ordinal) ||
            !string.Equals(run.WorkspaceId, authority.Workspace.Id, StringComparison.Ordinal) ||
            !string.Equals(run.ProjectId, authority.Workspace.ProjectId, StringComparison.Ordinal))
            return null;

        // Taking two rows is enough to tell a unique running attempt from zero or duplicate rows,
        // and the check below rejects both.
        var attempts = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId &&
                          row.RunId == runId &&
                          row.NodeId == nodeId &&
                          row.AttemptNumber == attemptNumber &&
                          row.State == "running")
            .Take(2)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (attempts.Length != 1 || attempts[0].Outcome is not null || attempts[0].FinishedAt is not null)
            return null;

        var attempt = attempts[0];
        // Attempts are ordered by highest attempt number, with ties broken by the newest creation
        // time. If any later attempt exists for the node, this one is stale and is rejected.
        var latestAttempt = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == runId && row.NodeId == nodeId)
            .OrderByDescending(row => row.AttemptNumber)
            .ThenByDescending(row => row.CreatedAt)
            .Select(row => row.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!string.Equals(latestAttempt, attempt.Id, StringComparison.Ordinal))
            return null;

        // The checked cast throws OverflowException instead of wrapping if the attempt number
        // exceeds the int range.
        var operationKey = WorkflowVNextReceipts.OperationKey(
            run.Id,
            attempt.NodeId,
            checked((int)attempt.AttemptNumber),
            "effect");

        // The execution is found through the same operation key used as its idempotency key,
        // limited to the durable profile.
        var executions = await db.CommandExecutions.AsNoTracking()
            .Where(row => row.AccountId == accountId &&
                          row.ExecutionProfile == ResultDurableProfile &&
                          row.IdempotencyKey == operationKey)
            .Take(2)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (executions.Length != 1)
            return null;

        var execution = executions[0];
        // The execution must be a claimable native work command with no session and no cancel
        // request. It must also belong to the same principal and the original execution owner.
        if (!string.Equals(execution.Command, "dramenex-native-work-v1", StringComparison.Ordinal) ||
            !DurableExecutionStates.Claimable.Contains(execution.State) ||
            execution.FinishedAt is not null ||
            execution.CancelRequested ||
            execution.SessionId is not null ||
            !string.Equals(execution.PrincipalId, authority.PrincipalId, StringComparison.Ordinal) ||
            !string.Equals(execution.OriginalExecutionOwner, invocation.ExecutionOwner, StringComparison.Ordinal))
            return null;

        var plan = await resultWorkPlans.ResolveCurrentAsync(
                accountId,
                execution.Id,
                cancellationToken)
            .ConfigureAwait(false);
        // A consumer is returned only when the resolved plan matches the run, attempt, execution
        // and operation key gathered above.
        return plan is not null &&
               IsSameResultConsumerPlan(
                   plan,
                   authority,
                   run.Id,
                   attempt,
                   execution,
                   operationKey)
            ? new NativeResultConsumer(execution.Id, intents)
            : null;
    }
}
