/*
 * Keeps one claim row per account, workspace, session and candidate, so that only one caller at a
 * time holds the right to perform a digest candidate's memory write, and reconciles those claims
 * against memory write receipts. TryClaimAsync inserts a claim, or re-arms a DefinitelyFailed one,
 * inside a transaction and compares request digests to tell a replay from a conflicting payload.
 * TryResolveAsync and ReconcileOneAsync later move the claim to an outcome status. Every status
 * change after the insert is a conditional UPDATE keyed on Id plus the current status or the
 * Attempt counter, so a stale caller changes zero rows instead of overwriting a newer attempt.
 * Each public method creates and disposes its own context from the factory.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;

namespace Dramenex.Code.Server;

internal sealed class SessionDigestCandidateClaimStore
{
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    /// <summary>
    /// Five minutes, or 300000 ms. During reconciliation, a Claimed row with no receipt, or an
    /// unowned pending receipt, left untouched this long is treated as having an unknown outcome.
    /// </summary>
    private static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(5);
    private const int ClaimBatchSize = 100;

    public SessionDigestCandidateClaimStore(
        IDbContextFactory<CellDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    /// <summary>
    /// Returns Claimed when this caller now holds the claim, either as a new row or as a re-armed
    /// DefinitelyFailed row. It returns SafeReplay when another caller's row carries the same
    /// digest, PayloadMismatch when the digest differs, and Rejected for any other existing status.
    /// The digest comparison is ordinal, so a difference in case counts as a mismatch.
    /// </summary>
    public async Task<SessionDigestClaimResult> TryClaimAsync(
        string accountId,
        string workspaceId,
        string sessionId,
        string candidateId,
        string requestDigest,
        string claimedBy,
        CancellationToken ct,
        string? memoryWriteOperationId = null)
    {
        await using var context = await contextFactory
            .CreateDbContextAsync(ct).ConfigureAwait(false);
        // On SQLite, a locked database makes this connection wait up to 5000 ms before failing
        // with a busy error, instead of failing at once when claimers contend.
        if (context.Database.IsSqlite())
        {
            await context.Database.ExecuteSqlRawAsync(
                "PRAGMA busy_timeout=5000;", ct)
                .ConfigureAwait(false);
        }
        await using var transaction = await context.Database
            .BeginTransactionAsync(ct).ConfigureAwait(false);
        // The four keys together identify one candidate. SingleOrDefault throws if more than one
        // row matches.
        var existing = await context.SessionDigestCandidateClaims
            .SingleOrDefaultAsync(row =>
                row.AccountId == accountId &&
                row.WorkspaceId == workspaceId &&
                row.SessionId == sessionId &&
                row.CandidateId == candidateId, ct)
            .ConfigureAwait(false);
        if (existing is null)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var row = new CellSessionDigestCandidateClaim
            {
                Id = "sdcc_" + Guid.NewGuid().ToString("N"),
                AccountId = accountId,
                WorkspaceId = workspaceId,
                SessionId = sessionId,
                CandidateId = candidateId,
                Status = "Claimed",
                RequestDigest = requestDigest,
                MemoryWriteOperationId = memoryWriteOperationId,
                Attempt = 1,
                ClaimedBy = claimedBy,
                ClaimedAt = now,
                UpdatedAt = now
            };
            context.SessionDigestCandidateClaims.Add(row);
            try
            {
                await context.SaveChangesAsync(ct).ConfigureAwait(false);
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return new SessionDigestClaimResult(
                    SessionDigestClaimOutcome.Claimed, row);
            }
            catch (DbUpdateException)
            {
                // A failed insert is treated as a lost race for the same key. The row that exists
                // afterwards decides between SafeReplay and PayloadMismatch.
                var winner = await ResolveAfterRaceAsync(
                    context, transaction, accountId, workspaceId,
                    sessionId, candidateId, ct).ConfigureAwait(false);
                return new SessionDigestClaimResult(
                    string.Equals(
                        winner.RequestDigest, requestDigest,
                        StringComparison.Ordinal)
                        ? SessionDigestClaimOutcome.SafeReplay
                        : SessionDigestClaimOutcome.PayloadMismatch,
                    winner);
            }
        }

        // The digest is checked before the status, so a conflicting payload is never re-armed,
        // even from DefinitelyFailed.
        if (!string.Equals(
                existing.RequestDigest, requestDigest,
                StringComparison.Ordinal))
        {
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            return new SessionDigestClaimResult(
                SessionDigestClaimOutcome.PayloadMismatch, existing);
        }

        // Only DefinitelyFailed may be claimed again. Attempt is bumped, so 1 becomes 2 on the
        // first retry, and Error and ProviderEventId are cleared, so resolvers still holding the
        // old attempt number no longer match.
        if (string.Equals(
            existing.Status, "DefinitelyFailed",
            StringComparison.Ordinal))
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The WHERE clause re-checks Status, so if another claimer re-armed the row first,
            // this update affects zero rows instead of bumping Attempt a second time.
            var updated = await context.Database.ExecuteSqlInterpolatedAsync($"""
                UPDATE session_digest_candidate_claims
                SET "Status" = {"Claimed"},
                    "Attempt" = "Attempt" + 1,
                    "UpdatedAt" = {now},
                    "Error" = NULL,
                    "ProviderEventId" = NULL,
                    "MemoryWriteOperationId" = {memoryWriteOperationId},
                    "ClaimedBy" = {claimedBy},
                    "ClaimedAt" = {now}
                WHERE "Id" = {existing.Id} AND "Status" = {"DefinitelyFailed"}
                """, ct).ConfigureAwait(false);
            if (updated == 1)
            {
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                // Clearing drops the tracked copy of existing, which still shows DefinitelyFailed
                // and the old Attempt. The re-read then returns the values the update wrote.
                context.ChangeTracker.Clear();
                var claimed = await context.SessionDigestCandidateClaims
                    .AsNoTracking()
                    .SingleOrDefaultAsync(row => row.Id == existing.Id, ct)
                    .ConfigureAwait(false);
                return new SessionDigestClaimResult(
                    SessionDigestClaimOutcome.Claimed, claimed);
            }
            // Zero rows updated means the status changed after the read, so the current row is
            // returned as Rejected.
            var winner = await ResolveAfterRaceAsync(
                context, transaction, accountId, workspaceId,
                sessionId, candidateId, ct).ConfigureAwait(false);
            return new SessionDigestClaimResult(
                SessionDigestClaimOutcome.Rejected, winner);
        }

        // Any status other than DefinitelyFailed, such as Claimed or ProviderIndexed, is rejected
        // without any change to the row.
        await transaction.RollbackAsync(ct).ConfigureAwait(false);
        return new SessionDigestClaimResult(
            SessionDigestClaimOutcome.Rejected, existing);
    }

    /// <summary>
    /// Moves a claim to newStatus only while it is Claimed or OutcomeUnknown and its Attempt still
    /// equals the caller's attempt. It returns false when zero rows match, for example when the
    /// claim was re-armed to attempt 2 while this caller holds attempt 1, or when it has already
    /// left those statuses.
    /// </summary>
    public async Task<bool> TryResolveAsync(
        string claimId,
        int attempt,
        string newStatus,
        string? provider,
        string? providerEventId,
        string? error,
        CancellationToken ct)
    {
        await using var context = await contextFactory
            .CreateDbContextAsync(ct).ConfigureAwait(false);
        if (context.Database.IsSqlite())
        {
            await context.Database.ExecuteSqlRawAsync(
                "PRAGMA busy_timeout=5000;", ct)
                .ConfigureAwait(false);
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var updated = await context.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE session_digest_candidate_claims
            SET "Status" = {newStatus},
                "Provider" = {provider},
                "ProviderEventId" = {providerEventId},
                "Error" = {error},
                "UpdatedAt" = {now}
            WHERE "Id" = {claimId} AND "Attempt" = {attempt}
                AND "Status" IN ({"Claimed"}, {"OutcomeUnknown"})
            """, ct).ConfigureAwait(false);
        return updated == 1;
    }

    /// <summary>
    /// Read-only lookup by the four-part key, returning null when no claim exists.
    /// </summary>
    public async Task<CellSessionDigestCandidateClaim?> FindAsync(
        string accountId, string workspaceId, string sessionId,
        string candidateId, CancellationToken ct)
    {
        await using var context = await contextFactory
            .CreateDbContextAsync(ct).ConfigureAwait(false);
        return await context.SessionDigestCandidateClaims
            .AsNoTracking()
            .SingleOrDefaultAsync(row =>
                row.AccountId == accountId && row.WorkspaceId == workspaceId &&
                row.SessionId == sessionId && row.CandidateId == candidateId, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Brings one claim in line with its memory write receipt and returns the claim as stored
    /// afterwards, or null when claimId is unknown.
    /// </summary>
    public async Task<CellSessionDigestCandidateClaim?> ReconcileOneAsync(
        string claimId, CancellationToken ct)
    {
        await using var context = await contextFactory
            .CreateDbContextAsync(ct).ConfigureAwait(false);
        var claim = await context.SessionDigestCandidateClaims
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == claimId, ct)
            .ConfigureAwait(false);
        if (claim is null)
        {
            return null;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A blank MemoryWriteOperationId means there is no receipt to look up. Otherwise the
        // receipt is matched by account and operation id.
        var receipt = string.IsNullOrWhiteSpace(claim.MemoryWriteOperationId)
            ? null
            : await context.MemoryWriteReceipts
                .AsNoTracking()
                .SingleOrDefaultAsync(row =>
                    row.AccountId == claim.AccountId &&
                    row.OperationId == claim.MemoryWriteOperationId, ct)
                .ConfigureAwait(false);
        var resolution = GetReceiptResolution(receipt, now);
        // Writes only when the receipt implies values different from those the claim already
        // stores, so reconciling twice does not move UpdatedAt again.
        if (resolution is not null && !IsResolutionReflected(claim, resolution))
        {
            await ApplyResolutionAsync(
                context, claim, resolution, now, ct).ConfigureAwait(false);
        }
        else if (receipt is null &&
                 claim.Status == "Claimed" &&
                 claim.ClaimedAt <= now - (long)RecoveryWindow.TotalMilliseconds)
        {
            // The timeout path applies only when there is no receipt at all: a Claimed row whose
            // ClaimedAt is at least 300000 ms before now becomes OutcomeUnknown. A receipt that
            // yields no resolution, such as a pending one with a live lease, leaves the claim
            // unchanged.
            await ApplyResolutionAsync(
                context,
                claim,
                new ClaimReceiptResolution(
                    "OutcomeUnknown",
                    null,
                    null,
                    "The claim expired without a durable provider receipt; the write will not be repeated."),
                now,
                ct).ConfigureAwait(false);
        }
        // The row is re-read because ApplyResolutionAsync is conditional and may have changed zero
        // rows. The caller gets the stored state either way.
        return await context.SessionDigestCandidateClaims
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == claimId, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a receipt status to the claim status it implies, or returns null when the receipt is
    /// missing, has any other status, or is pending and not yet expired. Case order matters: a
    /// pending receipt with a ProviderEventId is confirmed before the expiry test is reached.
    /// </summary>
    private static ClaimReceiptResolution? GetReceiptResolution(
        CellMemoryWriteReceipt? receipt,
        long now)
    {
        if (receipt is null)
        {
            return null;
        }
        switch (receipt.Status)
        {
            case "indexed":
                // For indexed, failed and confirmed receipts, the claim's ProviderEventId takes
                // ProviderMemoryId when present and otherwise the receipt's event id.
                return new ClaimReceiptResolution(
                    "ProviderIndexed",
                    receipt.Provider,
                    receipt.ProviderMemoryId ?? receipt.ProviderEventId,
                    null);
            case "failed":
                return new ClaimReceiptResolution(
                    "DefinitelyFailed",
                    receipt.Provider,
                    receipt.ProviderMemoryId ?? receipt.ProviderEventId,
                    receipt.LastError);
            case "outcome_unknown":
                return new ClaimReceiptResolution(
                    "OutcomeUnknown",
                    receipt.Provider,
                    null,
                    receipt.LastError);
            case "pending" when !string.IsNullOrWhiteSpace(receipt.ProviderEventId):
                return new ClaimReceiptResolution(
                    "ProviderConfirmed",
                    receipt.Provider,
                    receipt.ProviderMemoryId ?? receipt.ProviderEventId,
                    null);
            // An owned pending receipt expires when its lease end is missing or not later than
            // now. An unowned one expires when UpdatedAt is at least 300000 ms old; for example,
            // an UpdatedAt of exactly now minus 300000 qualifies.
            case "pending" when receipt.ClaimOwner is not null
                ? receipt.ClaimLeaseExpiresAt is null ||
                  receipt.ClaimLeaseExpiresAt <= now
                : receipt.UpdatedAt <= now - (long)RecoveryWindow.TotalMilliseconds:
                return new ClaimReceiptResolution(
                    "OutcomeUnknown",
                    receipt.Provider,
                    null,
                    "The provider receipt expired without a trackable event ID; the write will not be repeated.");
            default:
                return null;
        }
    }

    /// <summary>
    /// Changes the row only while Attempt equals the loaded claim's and Status is still Claimed,
    /// OutcomeUnknown or ProviderConfirmed. ProviderIndexed and DefinitelyFailed are therefore
    /// never overwritten here, and a re-armed attempt is left alone. Returns the number of affected
    /// rows.
    /// </summary>
    private static Task<int> ApplyResolutionAsync(
        CellDbContext context,
        CellSessionDigestCandidateClaim claim,
        ClaimReceiptResolution resolution,
        long now,
        CancellationToken ct)
    {
        return context.SessionDigestCandidateClaims
            .Where(row =>
                row.Id == claim.Id &&
                row.Attempt == claim.Attempt &&
                (row.Status == "Claimed" ||
                 row.Status == "OutcomeUnknown" ||
                 row.Status == "ProviderConfirmed"))
            .ExecuteUpdateAsync(updates => updates
                .SetProperty(row => row.Status, resolution.Status)
                .SetProperty(row => row.Provider, resolution.Provider)
                .SetProperty(row => row.ProviderEventId, resolution.ProviderEventId)
                .SetProperty(row => row.Error, resolution.Error)
                .SetProperty(row => row.UpdatedAt, now), ct);
    }

    /// <summary>
    /// Compares all four fields ordinally. Two nulls count as equal, so a resolution with no
    /// Provider matches a claim that has none.
    /// </summary>
    private static bool IsResolutionReflected(
        CellSessionDigestCandidateClaim claim,
        ClaimReceiptResolution resolution)
    {
        return string.Equals(claim.Status, resolution.Status, StringComparison.Ordinal) &&
               string.Equals(claim.Provider, resolution.Provider, StringComparison.Ordinal) &&
               string.Equals(claim.ProviderEventId, resolution.ProviderEventId, StringComparison.Ordinal) &&
               string.Equals(claim.Error, resolution.Error, StringComparison.Ordinal);
    }

    /// <summary>
    /// Target values for a claim's Status, Provider, ProviderEventId and Error.
    /// </summary>
    private sealed record ClaimReceiptResolution(
        string Status,
        string? Provider,
        string? ProviderEventId,
        string? Error);

    /// <summary>
    /// Ends the failed transaction, then returns the row that now exists for the key. It throws
    /// InvalidOperationException when no such row exists.
    /// </summary>
    private static async Task<CellSessionDigestCandidateClaim> ResolveAfterRaceAsync(
        CellDbContext context,
        IDbContextTransaction transaction,
        string accountId,
        string workspaceId,
        string sessionId,
        string candidateId,
        CancellationToken ct)
    {
        // Rollback and dispose come first so the read runs outside the failed transaction.
        // Clearing the tracker drops any entity the failed write left tracked.
        await transaction.RollbackAsync(ct).ConfigureAwait(false);
        await transaction.DisposeAsync().ConfigureAwait(false);
        context.ChangeTracker.Clear();
        return await context.SessionDigestCandidateClaims
            .AsNoTracking()
            .SingleOrDefaultAsync(row =>
                row.AccountId == accountId && row.WorkspaceId == workspaceId &&
                row.SessionId == sessionId && row.CandidateId == candidateId, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "session_digest_candidate_claim_race_without_winner: the losing write's row disappeared after rollback.");
    }
}
