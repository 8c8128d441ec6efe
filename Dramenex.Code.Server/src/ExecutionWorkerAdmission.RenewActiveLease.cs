/*
 * Renews an existing worker admission lease by rebuilding its request, re-resolving the retained
 * candidate's evidence and confirming the identity still matches. Inside a serialized write
 * section and a Serializable transaction, it loads the occupancy rows held by the lease. It then
 * checks that the capability snapshot is fresh and that the rows still match and are unexpired.
 * Every row's expiry moves to now plus the lease duration, and the same lease comes back with the
 * new expiry, or a denial reason if any step fails.
 */
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionWorkerAdmission
{
    /// <summary>
    /// Proves one active renewal without replacing identity or launch lineage.
    /// </summary>
    public async Task<ExecutionWorkerLeaseRenewalResult> RenewActiveLeaseAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerWorkRequirements expectedRequirements,
        ExecutionNativeWorkPlanBinding retainedCandidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(expectedRequirements);
        ArgumentNullException.ThrowIfNull(retainedCandidate);

        // The request is derived from the lease itself, so the resolution and identity checks
        // below compare against the values the lease was granted with.
        var request = RequestFromLease(lease);
        var resolution = await ResolveEligibleRetainedAsync(
                lease,
                request,
                expectedRequirements,
                retainedCandidate,
                cancellationToken)
            .ConfigureAwait(false);
        // A non-null second item is a denial from resolution and is returned as is; otherwise the
        // first item holds the evidence.
        if (resolution.Item2 is { } identityDenial)
            return ExecutionWorkerLeaseRenewalResult.Denied(identityDenial);

        var evidence = resolution.Item1;
        if (!IdentityStillMatches(lease, request, evidence))
            return ExecutionWorkerLeaseRenewalResult.Denied(
                ExecutionWorkerAdmissionQueueReason.Unauthorized);

        await using var database =
            await _contextFactory.CreateDbContextAsync(cancellationToken)
                .ConfigureAwait(false);
        // The coordinator is entered on the connection before the transaction opens, so the row
        // read and the expiry write both run inside that serialized section.
        using var serializedRenewal = await SqliteDatabaseWriteCoordinator.EnterAsync(
                database.Database.GetDbConnection(),
                cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = await database.Database.BeginTransactionAsync(
                System.Data.IsolationLevel.Serializable,
                cancellationToken)
            .ConfigureAwait(false);

        var currentRows = await database.ExecutionResourceOccupancies
            .Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // One timestamp feeds the freshness check, the row match and the new expiry, so all three
        // agree on the same instant.
        var observedAt = _timeProvider.GetUtcNow();
        if (!IsSnapshotFresh(evidence.Capabilities, observedAt))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerLeaseRenewalResult.Denied(
                ExecutionWorkerAdmissionQueueReason.Offline);
        }
        if (!LeaseRowsMatch(lease, currentRows, observedAt, evidence, requireUnexpired: true))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerLeaseRenewalResult.Denied(
                ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        // For example, with observedAt at 12:00:00 and a 30-second duration, every row gets
        // 12:00:30 stored as Unix milliseconds, and the returned lease carries the same instant.
        var expiresAt = observedAt + _leaseDuration;
        foreach (var row in currentRows)
            row.ExpiresAt = expiresAt.ToUnixTimeMilliseconds();
        try
        {
            await database.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return ExecutionWorkerLeaseRenewalResult.Denied(
                ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        // Only ExpiresAt changes, so the lease id and launch lineage carry over untouched.
        return ExecutionWorkerLeaseRenewalResult.Granted(lease with
        {
            ExpiresAt = expiresAt,
        });
    }
}
