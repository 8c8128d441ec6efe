using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Refreshes only a matching, unexpired dispatched/running lease. The
    /// filtered bulk write is the whole check-and-set.
    /// </summary>
    public async Task<bool> RenewClaimAsync(string accountId, string executionId, string claimId, TimeSpan? lease = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimId);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long leaseExpiresAt = now + Math.Max(1L, (long)(lease ?? DefaultClaimLease).TotalMilliseconds);
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This is a single filtered update with no explicit transaction. An expired lease is never
        // revived, so the holder must claim again. The new expiry is now plus the lease, which
        // means a shorter lease can bring it forward.
        int affected = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId && item.ClaimId == claimId
                && (item.State == "dispatched" || item.State == "running")
                && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt > now)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.ClaimLeaseExpiresAt, leaseExpiresAt)
                .SetProperty(item => item.UpdatedAt, now),
                cancellationToken).ConfigureAwait(false);
        // False when the claim was lost or expired, or the row left dispatched/running.
        return affected == 1;
    }

    /// <param name="stream">"stdout" or "stderr".</param>
    public async Task<bool> AppendOutputFencedAsync(string accountId, string executionId, string claimId, string stream, string? text, bool truncated = false, CancellationToken cancellationToken = default)
    {
        // The stream name is checked before any database work.
        if (stream is not ("stdout" or "stderr")) { throw new ArgumentOutOfRangeException(nameof(stream), "invalid_execution_stream"); }
        ArgumentException.ThrowIfNullOrWhiteSpace(claimId);
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The atomic compare-and-update on the running claim is the append fence.
        int gate = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId && item.ClaimId == claimId
                && item.State == "running" && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt > now)
            .ExecuteUpdateAsync(setters => setters.SetProperty(item => item.UpdatedAt, now), cancellationToken).ConfigureAwait(false);
        // Only a running row with this claim and a live lease passes the gate. Otherwise false is
        // returned and the transaction is disposed uncommitted.
        if (gate != 1) { return false; }

        context.ChangeTracker.Clear();
        CellCommandExecution? row = await context.CommandExecutions.SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        if (row is null) { return false; }
        List<CellCommandExecutionOutput> existing = await context.CommandExecutionOutputs.Where(
            chunk => chunk.AccountId == accountId && chunk.ExecutionId == executionId).ToListAsync(cancellationToken).ConfigureAwait(false);
        // The sequence continues after the highest chunk across both streams. For example, chunks
        // 0..4 give 5, and with no chunks it starts at 0.
        int sequence = existing.Select(chunk => chunk.Sequence).DefaultIfEmpty(-1).Max() + 1;
        if (!string.IsNullOrEmpty(text))
        {
            // OR-assignment makes truncation sticky: a later append never clears it.
            row.OutputTruncated |= AppendChunks(context, row, stream, text, now, ref sequence);
        }
        // Null or empty text still records the caller's truncation flag, bumps UpdatedAt and emits
        // an event.
        row.OutputTruncated |= truncated;
        row.UpdatedAt = now;
        CellDomainEvent committed = await DomainEventStore.StageAsync(
            context, ExecutionEvent(row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(committed, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
