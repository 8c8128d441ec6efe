using Dramenex.Cell.Db;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Binds a native claim to the worker admission that reserved it: the command must name the claim as
/// its admission claim, and its admission lease must still hold unreleased reservations.
/// </summary>
internal sealed class ExecutionNativeAdmissionLeaseBinding(IDbContextFactory<CellDbContext> contextFactory)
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
}
