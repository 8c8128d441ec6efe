/*
 * Releases a worker admission lease by clearing the holder on each occupancy row recorded under
 * the lease id. It returns false for an undefined disposition, a lease with no reservations, an
 * authority refusal, rows that fail the lease check, or a save concurrency conflict. The rows are
 * read, checked and updated under a write coordinator lock and a serializable transaction.
 */
namespace Dramenex.Code.Server;

using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

internal sealed partial class ExecutionWorkerAdmission
{
    public async Task<bool> ReleaseAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerReleaseDisposition disposition,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // Rejects numeric casts that name no declared member.
        if (!Enum.IsDefined(disposition))
            return false;

        if (lease.Reservations.Count == 0)
            return false;
        if (!await _authority.CanReleaseAsync(
            lease,
            disposition,
            cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        // The write lock is taken before the transaction begins, so the whole transaction runs
        // while it is held.
        using var writeLock = await SqliteDatabaseWriteCoordinator.EnterAsync(
            context.Database.GetDbConnection(),
            cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            cancellationToken).ConfigureAwait(false);

        var rows = await context.ExecutionResourceOccupancies
            .Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (!LeaseRowsMatch(
            lease,
            rows,
            _timeProvider.GetUtcNow()))
        {
            // Nothing has been changed yet, so rolling back only ends the transaction.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }

        // One timestamp is stamped on every cleared row.
        var releasedAtUnixMs = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        foreach (var row in rows)
            ClearHolder(row, releasedAtUnixMs);

        try
        {
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DbUpdateConcurrencyException)
        {
            // A conflicting update is reported as false, not thrown.
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
    }
}
