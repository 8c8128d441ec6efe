/*
 * Works out whether a stored command execution or a workflow action can run, as a sorted list of
 * missing-prerequisite codes. Both public entry points first get workflow readiness from the
 * workflow authority, then pass it to ComposeAsync. ComposeAsync adds codes from the current
 * worker report, the source hosting and the result authority. The record counts as ready only when
 * that list is empty.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed record ExecutionFoundationReadiness(
    string OperationKey,
    bool CurrentWorkflow,
    bool WorkerReportCurrent,
    IReadOnlyList<string> MissingPrerequisites)
{
    /// <summary>
    /// True only when no prerequisite code remains.
    /// </summary>
    public bool Ready => MissingPrerequisites.Count == 0;
}

internal sealed class ExecutionFoundationRuntime(
    IDbContextFactory<CellDbContext> contextFactory,
    ExecutionFoundationWorkflowAuthority workflows,
    ExecutionEnvironmentWorkerReportStore reports,
    ExecutionFoundationResultAuthority results,
    ExecutionFoundationSourceHosting sources)
{
    public async Task<ExecutionFoundationReadiness> InspectExecutionAsync(string accountId, string executionId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Reads only the fields ComposeAsync needs, untracked, matching both account and execution
        // id so one account cannot inspect another's execution.
        var execution = await context.CommandExecutions.AsNoTracking()
            .Where(command => command.AccountId == accountId && command.Id == executionId)
            .Select(command => new { command.MachineId, command.TargetId, command.IdempotencyKey, command.CanonicalInvocationJson })
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // No matching execution yields null despite the non-nullable return type, so callers must
        // check for it.
        if (execution is null) return null!;
        var workflow = await workflows.InspectCommandAsync(accountId, executionId, cancellationToken).ConfigureAwait(false);
        return await ComposeAsync(workflow, accountId, execution.MachineId, execution.TargetId, execution.IdempotencyKey, !string.IsNullOrWhiteSpace(execution.CanonicalInvocationJson), cancellationToken).ConfigureAwait(false);
    }

    public async Task<ExecutionFoundationReadiness> InspectWorkflowActionAsync(WorkflowVNextMafNodeInvocation invocation, string accountId, string principalId, string workspaceId, string machineId, string targetId, CancellationToken cancellationToken = default)
    {
        var workflow = await workflows.InspectWorkflowActionAsync(invocation, accountId, principalId, workspaceId, machineId, targetId, cancellationToken).ConfigureAwait(false);
        // Workflow actions have no persisted invocation, so the snapshot flag is false; the key
        // combines run id, node id, attempt number and "effect".
        return await ComposeAsync(workflow, accountId, machineId, targetId, Contracts.Workflow.WorkflowVNextReceipts.OperationKey(invocation.RunId, invocation.NodeId, invocation.AttemptNumber, "effect"), false, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ExecutionFoundationReadiness> ComposeAsync(ExecutionFoundationWorkflowReadiness workflow, string accountId, string machineId, string targetId, string operationKey, bool invocationSnapshotPresent, CancellationToken cancellationToken)
    {
        // Ordinal set: workflow codes and the codes added below each appear once, even if several
        // sources report the same code.
        var missing = new HashSet<string>(workflow.MissingPrerequisites, StringComparer.Ordinal);
        var report = await reports.GetCurrentAsync(accountId, machineId, targetId, cancellationToken).ConfigureAwait(false);
        // Every condition must hold; for example, a connected, healthy, enabled worker that is
        // draining or has zero slot capacity is not current.
        var workerCurrent = report is not null
            && report.Connectivity == ExecutionWorkerConnectivity.Connected
            && report.Health == ExecutionWorkerHealth.Healthy
            && report.Enabled
            && !report.Draining
            && report.WorkerSlotCapacity > 0
            && report.Capabilities.Contains("process");
        if (!workerCurrent) missing.Add("authenticated_current_worker_report_unavailable");
        // Exactly one invocation code is always added; which one depends on whether a canonical
        // invocation snapshot exists.
        missing.Add(invocationSnapshotPresent
            ? "persisted_invocation_requires_current_authority"
            : "canonical_invocation_binding_unavailable");
        // Passes the hosting code through only when it is the authority-unavailable code; any
        // other value maps to the per-request qualification code.
        missing.Add(sources.ReadinessCode == "source_transport_authority_unavailable"
            ? sources.ReadinessCode
            : "source_transport_per_request_qualification_unavailable");
        missing.Add("worker_slot_and_resource_lease_dispatch_binding_unavailable");
        missing.UnionWith(results.GetReadiness().MissingPrerequisites);
        missing.Add("authenticated_native_reverse_store_and_grant_channel_unavailable");
        // Ordinal sorting gives the same code order for the same set, whatever order the codes
        // were added.
        return new ExecutionFoundationReadiness(operationKey, workflow.CurrentWorkflow, workerCurrent,
            missing.Order(StringComparer.Ordinal).ToArray());
    }
}
