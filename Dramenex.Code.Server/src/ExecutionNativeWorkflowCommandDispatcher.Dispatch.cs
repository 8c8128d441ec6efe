using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Dispatch: the attempt's source is prepared on the target, the command is planned and submitted
/// as a queued durable-v1 execution, its work plan is bound, and the run's native-work grant is
/// issued for it; the command is handed to the target's daemon, whose native worker claims and runs it, and the dispatcher waits for
/// the durable record to reach a terminal state. Attach joins the attempt's existing execution.
/// </summary>
internal sealed partial class ExecutionNativeWorkflowCommandDispatcher
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan CompletionGrace = TimeSpan.FromMinutes(2);

    public async Task<DurableExecutionSnapshot> DispatchAsync(
        WorkflowVNextMafNodeInvocation invocation,
        AuthorizedAccountContext workflowCaller,
        string workspaceId,
        string workspaceRoot,
        ExecutionTargetDescriptor target,
        IReadOnlyList<string> arguments,
        string cwd,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentNullException.ThrowIfNull(workflowCaller);
        ArgumentNullException.ThrowIfNull(target);
        var existing = await FindAttemptExecutionAsync(invocation, workflowCaller.AccountId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
            return await WaitTerminalAsync(existing, timeoutMs, cancellationToken).ConfigureAwait(false);
        await _sourcePreparation.PrepareAsync(workflowCaller, invocation, workspaceId, workspaceRoot, target, cancellationToken)
            .ConfigureAwait(false);
        var prepared = await _planner.PrepareAsync(invocation, workflowCaller.AccountId, workflowCaller.PrincipalId, workspaceId,
            target.TargetId, "exec_" + Guid.NewGuid().ToString("N"), arguments, [], [], cwd, timeoutMs, cancellationToken)
            .ConfigureAwait(false);
        var submitted = await _executions.SubmitAsync(prepared.Submit, cancellationToken).ConfigureAwait(false);
        // A submit that lost to an earlier one with the same operation key joins that execution.
        if (submitted.Id != prepared.Submit.ExecutionId)
            return await WaitTerminalAsync(submitted, timeoutMs, cancellationToken).ConfigureAwait(false);
        await _plans.BindQueuedPlanAsync(workflowCaller.AccountId, submitted.Id, prepared.Invocation, prepared.ProcessDescriptor,
            cancellationToken).ConfigureAwait(false);
        IssueWorkflowRunNativeWorkExecutionGrantResponse grant;
        try
        {
            grant = await _grants.IssueWorkflowRunNativeWorkAsync(workflowCaller, new WorkflowRunNativeWorkCapabilityIssueRequest(submitted.Id),
                cancellationToken).ConfigureAwait(false);
        }
        catch (ExecutionGrantException error)
        {
            throw new ExecutionNativeWorkflowDispatchException(error.Code);
        }
        var handed = await SubmitToDaemonAsync(workflowCaller, workspaceId, workspaceRoot, target, prepared, submitted.Id, grant, cancellationToken)
            .ConfigureAwait(false);
        if (!handed.Accepted)
            throw new ExecutionNativeWorkflowDispatchException(handed.UnavailableReason ?? "native_work_rejected");
        return await WaitTerminalAsync(submitted, timeoutMs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Joins the attempt's existing native execution; none is a dispatch refusal.</summary>
    public async Task<DurableExecutionSnapshot> AttachAsync(
        WorkflowVNextMafNodeInvocation invocation,
        AuthorizedAccountContext workflowCaller,
        string workspaceId,
        ExecutionTargetDescriptor target,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentNullException.ThrowIfNull(workflowCaller);
        var existing = await FindAttemptExecutionAsync(invocation, workflowCaller.AccountId, cancellationToken).ConfigureAwait(false);
        if (existing is null || existing.TargetId != target.TargetId)
            throw new ExecutionNativeWorkflowDispatchException("native_execution_not_found");
        return await WaitTerminalAsync(existing, null, cancellationToken).ConfigureAwait(false);
    }

    private Task<DurableExecutionSnapshot?> FindAttemptExecutionAsync(
        WorkflowVNextMafNodeInvocation invocation, string accountId, CancellationToken cancellationToken) =>
        _executions.GetByIdempotencyAsync(accountId,
            WorkflowVNextReceipts.OperationKey(invocation.RunId, invocation.NodeId, invocation.AttemptNumber, "effect"),
            cancellationToken);

    /// <summary>
    /// Polls the durable record until it is terminal. Past the command's timeout plus a grace the
    /// outcome is unknown (the record may still finish later).
    /// </summary>
    private async Task<DurableExecutionSnapshot> WaitTerminalAsync(
        DurableExecutionSnapshot snapshot, int? timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = timeoutMs is { } limit ? DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(limit) + CompletionGrace : (DateTimeOffset?)null;
        while (!DurableExecutionStates.Terminal.Contains(snapshot.State))
        {
            if (deadline is { } end && DateTimeOffset.UtcNow >= end)
                throw new ExecutionNativeWorkflowOutcomeUnknownException(snapshot.Id);
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            snapshot = await _executions.GetAsync(snapshot.AccountId, snapshot.Id, cancellationToken).ConfigureAwait(false)
                ?? throw new ExecutionNativeWorkflowOutcomeUnknownException(snapshot.Id);
        }
        return snapshot;
    }
}
