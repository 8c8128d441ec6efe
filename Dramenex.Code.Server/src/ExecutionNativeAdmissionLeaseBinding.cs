using Dramenex.Cell.Db;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Binds a native claim to the worker admission that reserved it: the command must name the claim as
/// its admission claim, and its admission lease must still hold unreleased reservations. Admit
/// reserves the command's work on its target (its current plan's requirements and resources) and
/// records the lease and the claim on the claimed, not yet started command, with its start time.
/// </summary>
internal sealed class ExecutionNativeAdmissionLeaseBinding(
    IDbContextFactory<CellDbContext> contextFactory,
    ExecutionWorkerAdmission admission,
    IExecutionNativeWorkPlanResolver plans)
{
    public async Task<bool> IsBoundAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (string.IsNullOrWhiteSpace(claimId)) return false;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == identity.AccountId && item.Id == identity.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null || row.MachineId != identity.MachineId || row.TargetId != identity.TargetId
            || row.NativeAdmissionClaimId != claimId || row.NativeAdmissionLeaseId is not { Length: > 0 } leaseId)
            return false;
        return await context.ExecutionResourceOccupancies.AsNoTracking()
            .AnyAsync(item => item.HolderLeaseId == leaseId && item.HolderAccountId == identity.AccountId
                && item.HolderTargetId == identity.TargetId && item.ReleasedAt == null, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Admits the claimed command and binds the lease to it; false when admission queues it or the
    /// command moved meanwhile (the lease is then released). An already bound claim is admitted.
    /// </summary>
    public async Task<bool> AdmitAsync(DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (string.IsNullOrWhiteSpace(claimId)) return false;
        if (await IsBoundAsync(identity, claimId, cancellationToken).ConfigureAwait(false)) return true;
        var plan = await plans.ResolveCurrentAsync(identity, cancellationToken).ConfigureAwait(false);
        if (plan is null) return false;
        var result = await admission.TryAcquireAsync(
            new ExecutionWorkerAdmissionRequest(identity.AccountId, plan.Identity.WorkId, plan.Identity.AttemptId, identity.TargetId, plan.ResourceDemands),
            plan.WorkerRequirements, cancellationToken).ConfigureAwait(false);
        if (result.Lease is not { } lease) return false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var bound = await context.CommandExecutions
            .Where(item => item.AccountId == identity.AccountId && item.Id == identity.ExecutionId && item.MachineId == identity.MachineId
                && item.TargetId == identity.TargetId && item.State == "dispatched" && item.ClaimId == claimId
                && item.ClaimLeaseExpiresAt > now && !item.CancelRequested && item.StartedAt == null
                && item.NativeAdmissionLeaseId == null && item.AtStartCleanupPinJson == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.NativeAdmissionLeaseId, lease.LeaseId)
                .SetProperty(item => item.NativeAdmissionClaimId, claimId)
                .SetProperty(item => item.StartedAt, now)
                .SetProperty(item => item.RootPrincipalId, item => item.PrincipalId)
                .SetProperty(item => item.StartResourceDisposition, Dramenex.Cell.Db.Entities.StartResourceDisposition.Held)
                .SetProperty(item => item.StartResourceDispositionVersion, item => item.StartResourceDispositionVersion + 1)
                .SetProperty(item => item.StartResourceTransitionAt, now)
                .SetProperty(item => item.UpdatedAt, now), cancellationToken).ConfigureAwait(false);
        if (bound == 1) return true;
        await admission.ReleaseAsync(lease, ExecutionWorkerReleaseDisposition.Cancelled, cancellationToken).ConfigureAwait(false);
        return false;
    }
}
