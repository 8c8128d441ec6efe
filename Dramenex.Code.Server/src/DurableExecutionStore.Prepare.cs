/*
 * Claims a queued command execution for an account, or marks it cancelled if cancellation was
 * requested before any claim, all inside one database transaction. A conditional bulk update acts
 * as the claim, and the row is then reread to decide the outcome. When a write happened, a domain
 * event is staged, saved with it, and published only after commit. The result is null for an
 * unknown execution; otherwise it carries the mapped execution and whether this call won the
 * claim.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore(IDbContextFactory<CellDbContext> dbFactory)
{
    public async Task<DurableExecutionStartResult?> PrepareAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        await using CellDbContext db =
            await dbFactory.CreateDbContextAsync(cancellationToken);
        await using IDbContextTransaction transaction =
            await db.Database.BeginTransactionAsync(cancellationToken);

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The filter works as a compare-and-set: only an unclaimed, uncancelled queued row without
        // profile or work identity matches, so two concurrent callers cannot both get 1. The lease
        // ends at now + LeaseDurationMilliseconds, and Attempt goes from, say, 0 to 1.
        int updated = await db.CommandExecutions
            .Where(item => item.AccountId == accountId
                && item.Id == executionId
                && item.State == "queued"
                && item.ExecutionProfile == null
                && item.WorkIdentityJson == null
                && item.ClaimId == null
                && item.ClaimLeaseExpiresAt == null
                && !item.CancelRequested)
            .ExecuteUpdateAsync(settings => settings
                .SetProperty(
                    item => item.ClaimId,
                    Guid.NewGuid().ToString("N"))
                .SetProperty(
                    item => item.ClaimLeaseExpiresAt,
                    now + ClientExecutionControl.LeaseDurationMilliseconds)
                .SetProperty(item => item.Attempt, item => item.Attempt + 1)
                .SetProperty(item => item.StartedAt, now), cancellationToken);
        // ExecuteUpdateAsync bypasses the change tracker, so clearing it makes the next query read
        // the row as the database now holds it.
        db.ChangeTracker.Clear();

        CellCommandExecution? execution = await db.CommandExecutions
            .SingleOrDefaultAsync(
                item => item.AccountId == accountId && item.Id == executionId,
                cancellationToken);
        if (execution is null) return null;

        // Only the caller whose update matched one row owns the claim and reports true.
        if (updated == 1)
        {
            CellDomainEvent changed = await DomainEventStore.StageAsync(
                db,
                ExecutionEvent(execution),
                cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            await PublishCommittedAsync(changed, cancellationToken);
            return new DurableExecutionStartResult(Map(execution), true);
        }

        // A queued row that is cancelled before any claim is finished here instead of being
        // started.
        if (execution is
            {
                State: "queued",
                CancelRequested: true,
                WorkIdentityJson: null,
                ClaimId: null,
                ClaimLeaseExpiresAt: null
            })
        {
            // The guard is repeated in SQL, so a change made after the read above matches nothing
            // and falls through with 0.
            int canceled = await db.CommandExecutions
                .Where(item => item.AccountId == accountId
                    && item.Id == executionId
                    && item.State == "queued"
                    && item.WorkIdentityJson == null
                    && item.ClaimId == null
                    && item.ClaimLeaseExpiresAt == null
                    && item.CancelRequested)
                .ExecuteUpdateAsync(settings => settings
                    .SetProperty(item => item.State, "cancelled")
                    .SetProperty(item => item.CompletedAt, now), cancellationToken);
            if (canceled == 1)
            {
                // Reloaded so the event and result carry the cancelled state and CompletedAt.
                db.ChangeTracker.Clear();
                execution = await db.CommandExecutions.SingleAsync(
                    item => item.AccountId == accountId && item.Id == executionId,
                    cancellationToken);
                CellDomainEvent changed = await DomainEventStore.StageAsync(
                    db,
                    ExecutionEvent(execution),
                    cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                await PublishCommittedAsync(changed, cancellationToken);
                return new DurableExecutionStartResult(Map(execution), false);
            }
        }

        // Nothing was written, so the commit only ends the transaction; the caller sees the
        // current state with false.
        await transaction.CommitAsync(cancellationToken);
        return new DurableExecutionStartResult(Map(execution), false);
    }
}
