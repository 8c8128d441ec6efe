using Dramenex.Cell.Db;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Decides whether a machine may continue or maintain a retained native execution (one whose
/// process outlived its controller): the machine's binding generation must still be the current
/// one, and the execution's retained-continuation plan must name this identity, its fence and a
/// retained claim. Maintenance also needs the command still running under that claim.
/// AddExecutionFoundation registers it; no caller in the first commit calls it yet.
/// </summary>
internal sealed class ExecutionNativeRetainedMaintenanceCoordinator(
    IDbContextFactory<CellDbContext> contextFactory,
    IExecutionNativeWorkPlanResolver plans,
    IExecutionNativeMachineBindingQualificationResolver bindings) : IExecutionNativeRetainedMaintenanceCoordinator
{
    public async Task<bool> TryAuthorizeContinuationAsync(
        ExecutionNativeMachineAuthenticatedScope scope,
        DurableNativeExecutionIdentity identity,
        string bindingGeneration,
        CancellationToken cancellationToken) =>
        await ResolveRetainedAsync(scope, identity, bindingGeneration, cancellationToken).ConfigureAwait(false) is not null;

    public async Task<bool> TryMaintainAsync(
        ExecutionNativeMachineAuthenticatedScope scope,
        DurableNativeExecutionIdentity identity,
        string bindingGeneration,
        CancellationToken cancellationToken)
    {
        var plan = await ResolveRetainedAsync(scope, identity, bindingGeneration, cancellationToken).ConfigureAwait(false);
        if (plan is null) return false;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.CommandExecutions.AsNoTracking().AnyAsync(row =>
                row.AccountId == identity.AccountId
                && row.Id == identity.ExecutionId
                && row.State == "running"
                && row.ClaimId == plan.RetainedClaimId
                && row.NativeAdmissionClaimId == plan.RetainedClaimId, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ExecutionNativeWorkPlanBinding?> ResolveRetainedAsync(
        ExecutionNativeMachineAuthenticatedScope scope,
        DurableNativeExecutionIdentity identity,
        string bindingGeneration,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(identity);
        if (string.IsNullOrWhiteSpace(bindingGeneration)
            || scope.AccountId != identity.AccountId || scope.MachineId != identity.MachineId || scope.TargetId != identity.TargetId)
            return null;
        var binding = await bindings.ResolveMaintenanceAsync(scope, bindingGeneration, cancellationToken).ConfigureAwait(false);
        if (!binding.Ready) return null;
        var plan = await plans.ResolveRetainedContinuationCandidateAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false);
        return plan is not null
               && plan.AccountId == identity.AccountId
               && plan.ExecutionId == identity.ExecutionId
               && plan.Identity.WorkerMachineId == identity.MachineId
               && plan.Identity.WorkerTargetId == identity.TargetId
               && plan.Identity.RunId == identity.RunId
               && plan.Identity.AttemptId == identity.AttemptId
               && plan.Identity.OperationKey == identity.OperationId
               && plan.RetainedClaimId is not null
               && plan.RetainedFence == identity.Fence
            ? plan
            : null;
    }
}
