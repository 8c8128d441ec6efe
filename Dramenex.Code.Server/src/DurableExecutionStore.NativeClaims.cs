using Dramenex.Analytics.Db;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Leases one named execution of the machine: a queued row, or a dispatched row whose lease
    /// has lapsed, moves to dispatched under a new claim id. Null when the row is not claimable or
    /// another claimer won the fence.
    /// </summary>
    public async Task<DurableExecutionClaim?> ClaimExecutionFencedAsync(string accountId, string machineId, string executionId, TimeSpan? lease = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The lease is at least 1 ms. Without a lease, DefaultClaimLease applies.
        long leaseExpiresAt = now + Math.Max(1L, (long)(lease ?? DefaultClaimLease).TotalMilliseconds);
        // A version-7 GUID in "N" form is 32 hex characters; the first 24 keep its timestamp and
        // random bits.
        string claimId = Guid.CreateVersion7().ToString("N")[..24];
        // The filtered update is the claim fence: only one caller sees one affected row.
        int affected = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId && item.MachineId == machineId
                && (item.State == "queued"
                    || (item.State == "dispatched" && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt <= now)))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.State, "dispatched")
                .SetProperty(item => item.ClaimId, claimId)
                .SetProperty(item => item.ClaimLeaseExpiresAt, leaseExpiresAt)
                .SetProperty(item => item.DispatchedAt, item => item.DispatchedAt ?? now)
                .SetProperty(item => item.UpdatedAt, now),
                cancellationToken).ConfigureAwait(false);
        if (affected != 1)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        // ExecuteUpdateAsync bypasses the change tracker, so the row is reloaded for the event.
        context.ChangeTracker.Clear();
        CellCommandExecution row = await context.CommandExecutions.SingleAsync(
            item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        CellDomainEvent committedClaim = await DomainEventStore.StageAsync(context, ExecutionEvent(row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(committedClaim, cancellationToken).ConfigureAwait(false);
        return new DurableExecutionClaim(Map(row), claimId);
    }

    public async Task<DurableExecutionStartResult?> TryBeginAsync(string accountId, string executionId, string claimId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimId);
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // No transparent retry around native process launch/settlement statements.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only a dispatched row with this claim, an unexpired lease and no pending cancel moves to
        // running. StartedAt keeps its first value, so a retried start does not move the start
        // time.
        int changed = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId
                && item.State == "dispatched" && item.ClaimId == claimId && item.ClaimLeaseExpiresAt != null
                && item.ClaimLeaseExpiresAt > now
                && !item.CancelRequested)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.State, "running")
                .SetProperty(item => item.StartedAt, item => item.StartedAt ?? now)
                .SetProperty(item => item.UpdatedAt, now),
                cancellationToken).ConfigureAwait(false);

        // Reload after clearing, because the bulk update bypassed tracked state.
        context.ChangeTracker.Clear();
        CellCommandExecution? row = await context.CommandExecutions.SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        if (row is null) { return null; }
        // Zero changes on this claim with CancelRequested set means the cancel arrived before
        // start. The row goes straight to cancelled and its claim is released without any launch.
        if (changed == 0 && row.State == "dispatched" && row.ClaimId == claimId && row.CancelRequested)
        {
            // Atomic no-launch terminal handoff. A second node cannot start
            // this command after CancelRequested, and no child is spawned
            // merely to observe that cancellation arrived while queued.
            changed = await context.CommandExecutions.Where(item => item.AccountId == accountId && item.Id == executionId
                && item.State == "dispatched" && item.ClaimId == claimId && item.ClaimLeaseExpiresAt != null
                && item.ClaimLeaseExpiresAt > now && item.CancelRequested)
                .ExecuteUpdateAsync(setters => setters.SetProperty(item => item.State, "cancelled")
                    .SetProperty(item => item.ErrorCode, "cancelled_before_start")
                    .SetProperty(item => item.ClaimId, (string?)null)
                    .SetProperty(item => item.ClaimLeaseExpiresAt, (long?)null)
                    .SetProperty(item => item.UpdatedAt, now)
                    .SetProperty(item => item.FinishedAt, (long?)now), cancellationToken)
                .ConfigureAwait(false);
            if (changed == 1)
            {
                context.ChangeTracker.Clear();
                row = await context.CommandExecutions.SingleAsync(
                    item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
                CellDomainEvent committedTerminal = await DomainEventStore.StageAsync(
                    context, ExecutionEvent(row), cancellationToken).ConfigureAwait(false);
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                await PublishCommittedAsync(committedTerminal, cancellationToken).ConfigureAwait(false);
                return new DurableExecutionStartResult(Map(row), false);
            }
        }
        // No transition happened, so no event is staged. Started is false and the caller must not
        // launch.
        if (changed == 0)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new DurableExecutionStartResult(Map(row), false);
        }

        CellDomainEvent committed = await DomainEventStore.StageAsync(
            context, ExecutionEvent(row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(committed, cancellationToken).ConfigureAwait(false);
        // Started is true only when this call moved the row to running.
        return new DurableExecutionStartResult(Map(row), true);
    }
}
