/*
 * Moves a claimed command execution from dispatched to running inside one database transaction,
 * storing the caller's at-start cleanup pin as canonical JSON plus a digest. The row is read once
 * and then checked for an already-running replay, a pending cancellation and the start
 * preconditions. Each write is a conditional bulk update whose filter repeats the values just
 * read, so a concurrent writer makes it match zero rows. The row is re-read before a domain event
 * is staged, saved and committed, and the event is published only after commit.
 */
namespace Dramenex.Code.Server;

using System.Data;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.Json;

sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Returns null when the row is absent or fails the command match; otherwise true with the
    /// stored pin when this call, or an earlier call with the same claim and pin, started it, and
    /// false with the mapped row in all other cases.
    /// </summary>
    public async ValueTask<DurableExecutionPinnedStartResult?> TryStartClaimedExecutionAsync(
        string accountId,
        string executionId,
        string claimId,
        Dramenex.Contracts.Execution.ExecutionNativeAtStartCleanupPin pin,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(claimId);
        ArgumentNullException.ThrowIfNull(pin);
        await using Dramenex.Cell.Db.CellDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Both the cancel write and the start write run in this transaction; returning without
        // commit leaves it to roll back on disposal.
        await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp serves every lease check and every written time other than the pinned start
        // time, so they agree within this call.
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        CellCommandExecution? row = await db.CommandExecutions
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null || !MatchesPinnedStartCommand(row, accountId, executionId, claimId, pin))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        // This is a replay of a start that already succeeded for this claim, start time and exact
        // pin, so nothing is written. An expired lease falls through and is refused below, because
        // the state is no longer dispatched.
        if (row.State == "running" &&
            !row.CancelRequested &&
            string.Equals(row.ClaimId, claimId, StringComparison.Ordinal) &&
            row.ClaimLeaseExpiresAt > now &&
            row.StartedAt == pin.StartedAtUnixMilliseconds &&
            TryReadExactStoredPin(row, pin, out ExecutionNativeAtStartCleanupPin? existingPin))
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new DurableExecutionPinnedStartResult(true, Map(row), existingPin);
        }
        // A cancel requested while the row is still dispatched under this claim is settled as
        // cancelled, and the call never reports started.
        if (row.State == "dispatched" &&
            string.Equals(row.ClaimId, claimId, StringComparison.Ordinal) &&
            row.CancelRequested)
        {
            // Matching UpdatedAt against the earlier read makes this a compare-and-set: any
            // intervening write leaves zero rows updated.
            int pinnedCancelled = await db.CommandExecutions
                .Where(item => item.AccountId == accountId &&
                    item.Id == executionId &&
                    item.State == "dispatched" &&
                    item.ClaimId == claimId &&
                    item.ClaimLeaseExpiresAt != null &&
                    item.ClaimLeaseExpiresAt > now &&
                    item.CancelRequested &&
                    item.UpdatedAt == row.UpdatedAt &&
                    item.StartedAt == null &&
                    item.AtStartCleanupPinJson == null &&
                    item.AtStartCleanupPinDigest == null)
                .ExecuteUpdateAsync(set => set
                    .SetProperty(item => item.State, Dramenex.Cell.Db.DurableExecutionStates.Cancelled)
                    .SetProperty(item => item.UpdatedAt, now)
                    .SetProperty(item => item.CompletedAt, now), cancellationToken)
                .ConfigureAwait(false);
            // The cancel lost a race, so the result carries the row as read before the update.
            if (pinnedCancelled != 1)
            {
                return new DurableExecutionPinnedStartResult(false, Map(row), null);
            }
            // ExecuteUpdateAsync bypasses the change tracker, so without clearing it the next
            // query would return the stale tracked entity instead of the cancelled row.
            db.ChangeTracker.Clear();
            row = await db.CommandExecutions
                .SingleAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken)
                .ConfigureAwait(false);
            CellDomainEvent pinnedCancelledEvent = await DomainEventStore
                .StageAsync(db, ExecutionEvent(row), cancellationToken)
                .ConfigureAwait(false);
            _ = await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Publishing after commit keeps listeners from seeing an event for a rolled-back
            // change.
            await PublishCommittedAsync(pinnedCancelledEvent, cancellationToken).ConfigureAwait(false);
            return new DurableExecutionPinnedStartResult(false, Map(row), null);
        }
        // Any state but dispatched, a pending cancel, leftover start data, or a lease that is
        // expired or null refuses the start. A null lease counts as expired because null > now is
        // false.
        if (row.State != "dispatched" ||
            row.CancelRequested ||
            row.StartedAt is not null ||
            row.AtStartCleanupPinJson is not null ||
            row.AtStartCleanupPinDigest is not null ||
            !(row.ClaimLeaseExpiresAt > now))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new DurableExecutionPinnedStartResult(false, Map(row), null);
        }
        string pinJson = ExecutionNativeAtStartCleanupPinProtocol.SerializeCanonical(pin);
        // The limit is 32768 UTF-8 bytes, not characters: 20000 two-byte characters make 40000
        // bytes and are refused before any write.
        if (System.Text.Encoding.UTF8.GetByteCount(pinJson) > 32 * 1024)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return new DurableExecutionPinnedStartResult(false, Map(row), null);
        }
        string pinDigest = ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin);
        // Lease expiry, UpdatedAt and the admission, payload, identity and work-plan columns must
        // still equal the values read above, so a concurrent change leaves matched at 0. StartedAt
        // takes the pin's time, not now.
        int matched = await db.CommandExecutions
            .Where(item => item.AccountId == accountId &&
                item.Id == executionId &&
                item.State == "dispatched" &&
                item.ClaimId == claimId &&
                item.ClaimLeaseExpiresAt == row.ClaimLeaseExpiresAt &&
                item.ClaimLeaseExpiresAt != null &&
                item.ClaimLeaseExpiresAt > now &&
                !item.CancelRequested &&
                item.UpdatedAt == row.UpdatedAt &&
                item.StartedAt == null &&
                item.AtStartCleanupPinJson == null &&
                item.AtStartCleanupPinDigest == null &&
                item.NativeAdmissionLeaseId == row.NativeAdmissionLeaseId &&
                item.NativeAdmissionClaimId == row.NativeAdmissionClaimId &&
                item.PayloadHash == row.PayloadHash &&
                item.WorkIdentityJson == row.WorkIdentityJson &&
                item.InvocationDigest == row.InvocationDigest &&
                item.CanonicalWorkPlanJson == row.CanonicalWorkPlanJson &&
                item.CanonicalWorkPlanDigest == row.CanonicalWorkPlanDigest)
            .ExecuteUpdateAsync(set => set
                .SetProperty(item => item.State, Dramenex.Cell.Db.DurableExecutionStates.Running)
                .SetProperty(item => item.StartedAt, pin.StartedAtUnixMilliseconds)
                .SetProperty(item => item.AtStartCleanupPinJson, pinJson)
                .SetProperty(item => item.AtStartCleanupPinDigest, pinDigest),
                cancellationToken).ConfigureAwait(false);
        // The tracker is cleared so the re-read shows the start write, or whatever a concurrent
        // writer left.
        db.ChangeTracker.Clear();
        row = await db.CommandExecutions
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken)
            .ConfigureAwait(false);
        // If the row disappears between the reads, the result is the same as a missing row at the
        // start.
        if (row is null)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        if (matched == 1)
        {
            // If the stored JSON and digest do not read back as exactly this pin, rolling back
            // undoes the start write.
            if (!TryReadExactStoredPin(row, pin, out ExecutionNativeAtStartCleanupPin? storedPin))
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return new DurableExecutionPinnedStartResult(false, Map(row), null);
            }
            CellDomainEvent committedEvent = await DomainEventStore
                .StageAsync(db, ExecutionEvent(row), cancellationToken)
                .ConfigureAwait(false);
            _ = await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            await PublishCommittedAsync(committedEvent, cancellationToken).ConfigureAwait(false);
            return new DurableExecutionPinnedStartResult(true, Map(row), storedPin);
        }
        // With matched at 0, a concurrent call with the same claim may have started the row first,
        // so the replay test is repeated on the fresh row.
        if (row.State == "running" &&
            !row.CancelRequested &&
            string.Equals(row.ClaimId, claimId, StringComparison.Ordinal) &&
            row.ClaimLeaseExpiresAt > now &&
            row.StartedAt == pin.StartedAtUnixMilliseconds &&
            TryReadExactStoredPin(row, pin, out ExecutionNativeAtStartCleanupPin? currentPin))
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new DurableExecutionPinnedStartResult(true, Map(row), currentPin);
        }
        // Otherwise the start is refused, and the freshly read row is returned.
        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        return new DurableExecutionPinnedStartResult(false, Map(row), null);
    }
}
