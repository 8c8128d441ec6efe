/*
 * Extends a worker lease. It first resolves the worker's live evidence from the lease and checks
 * requirements and identity against it. Then, under the SQLite write coordinator and a
 * serializable transaction, it sets the expiry of each occupancy row held by the lease to now plus
 * the lease duration. The checks shown return a denial with a queue reason instead of throwing.
 */
using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionWorkerAdmission
{
    /// <summary>
    /// Renews a previously accepted worker lease after proving that its
    /// current live evidence still matches the original request and admission.
    /// </summary>
    private async Task<ExecutionWorkerLeaseRenewalResult> RenewLeaseAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerWorkRequirements? expectedRequirements,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var request = RequestFromLease(lease);
        // A non-null reason becomes the denial; otherwise evidence is treated as set by the
        // null-forgiving uses below.
        var (evidence, reason) = await ResolveEligibleAsync(request, cancellationToken).ConfigureAwait(false);
        if (reason is not null)
            return ExecutionWorkerLeaseRenewalResult.Denied(reason.Value);
        // Requirements are compared only when the caller supplies them, and a mismatch reports
        // Incompatible rather than Unauthorized.
        if (expectedRequirements is not null && !WorkRequirementsMatch(evidence!.Requirements, expectedRequirements))
            return ExecutionWorkerLeaseRenewalResult.Denied(ExecutionWorkerAdmissionQueueReason.Incompatible);
        if (!IdentityStillMatches(lease, request, evidence!))
            return ExecutionWorkerLeaseRenewalResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);

        await using var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Using declarations dispose in reverse order, so this coordinator is held until after the
        // transaction is disposed.
        using var writeLease = await SqliteDatabaseWriteCoordinator.EnterAsync(
            dbContext.Database.GetDbConnection(),
            cancellationToken).ConfigureAwait(false);
        await using var transaction = await dbContext.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken)
            .ConfigureAwait(false);

        var rows = await dbContext.ExecutionResourceOccupancies
            .Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // One instant serves the freshness check, the row check and the new expiry.
        var now = _timeProvider.GetUtcNow();
        if (!IsSnapshotFresh(evidence!.Capabilities, now))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerLeaseRenewalResult.Denied(ExecutionWorkerAdmissionQueueReason.Offline);
        }
        if (!LeaseRowsMatch(lease, rows, now, evidence))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerLeaseRenewalResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        // For example, a now of 1,000,000 ms and a 30-second duration give each row an ExpiresAt
        // of 1,030,000.
        var expiresAt = now + _leaseDuration;
        foreach (var row in rows)
            row.ExpiresAt = expiresAt.ToUnixTimeMilliseconds();
        try
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // EF Core throws this when the save affects a different row count than expected, and
            // the renewal is denied as Unauthorized.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerLeaseRenewalResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        // The with-expression yields a lease that differs only in ExpiresAt.
        return ExecutionWorkerLeaseRenewalResult.Granted(lease with { ExpiresAt = expiresAt });
    }
}
