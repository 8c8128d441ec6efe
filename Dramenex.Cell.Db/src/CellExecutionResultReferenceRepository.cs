/*
 * Stores and reads execution result references through Entity Framework, creating and disposing a
 * context from the injected factory on every call, so no context is shared between operations.
 * Writes are validated in full before any context is opened. Reads return untracked entities.
 * Revocation is a single guarded update that touches only a matching, unrevoked row. The private
 * helpers form the validation chain behind AddAsync.
 */
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed class CellExecutionResultReferenceRepository
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    public CellExecutionResultReferenceRepository(IDbContextFactory<CellDbContext> contextFactory)
        => _contextFactory = contextFactory;

    /// <summary>
    /// Validates the reference, then inserts a copy so the caller's object is not attached to the
    /// context. The returned value is a second copy, so later edits to the caller's object and to
    /// the returned one stay independent.
    /// </summary>
    public async Task<CellExecutionResultReference> AddAsync(
        CellExecutionResultReference reference,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Validation throws ArgumentException before a context is created, so an invalid reference
        // never reaches the database.
        ValidateReference(reference);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        context.Set<CellExecutionResultReference>().Add(Clone(reference));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Clone(reference);
    }

    /// <summary>
    /// Blank account or result ids return an empty list without opening a context. Otherwise the
    /// matching rows come back untracked, ordered by CreatedAtUnixMilliseconds with the oldest
    /// first.
    /// </summary>
    public async Task<IReadOnlyList<CellExecutionResultReference>> ReadForResultAsync(
        string accountId,
        string resultId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(resultId))
            return [];
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.Set<CellExecutionResultReference>()
            .AsNoTracking()
            .Where(reference => reference.AccountId == accountId && reference.ResultId == resultId)
            .OrderBy(reference => reference.CreatedAtUnixMilliseconds)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without touching the database when any id is blank, the digest is malformed,
    /// the fencing token is zero or negative, or the revocation timestamp is negative.
    /// </summary>
    public async Task<bool> RevokeAsync(
        string accountId,
        string referenceId,
        string consumerWorkIdentityDigest,
        string consumerGrantId,
        string operationKey,
        long consumerWriterFencingToken,
        long revokedAtUnixMilliseconds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(referenceId)
            || string.IsNullOrWhiteSpace(consumerGrantId) || string.IsNullOrWhiteSpace(operationKey)
            || !IsDigest(consumerWorkIdentityDigest) || consumerWriterFencingToken <= 0
            || revokedAtUnixMilliseconds < 0)
            return false;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The filter requires every consumer field to match, no ReferenceIntentId and no earlier
        // revocation. A repeated call for the same row therefore updates nothing and returns
        // false, and references carrying intent provenance are never revoked here.
        // ExecuteUpdateAsync issues one UPDATE without loading entities.
        var updated = await context.Set<CellExecutionResultReference>()
            .Where(reference => reference.AccountId == accountId
                && reference.ReferenceId == referenceId
                && reference.ConsumerWorkIdentityDigest == consumerWorkIdentityDigest
                && reference.ConsumerGrantId == consumerGrantId
                && reference.ConsumerOperationKey == operationKey
                && reference.ConsumerWriterFencingToken == consumerWriterFencingToken
                && reference.ReferenceIntentId == null
                && reference.RevokedAtUnixMilliseconds == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(reference => reference.RevokedAtUnixMilliseconds, revokedAtUnixMilliseconds)
                .SetProperty(reference => reference.RevokedByOperationKey, operationKey),
                cancellationToken).ConfigureAwait(false);
        // Any count other than one, including zero when nothing matched, is reported as false.
        return updated == 1;
    }

    private static void ValidateReference(CellExecutionResultReference reference)
    {
        // Id limits are 128 or 200 characters, and the revoking operation key is limited to 500.
        // ReferenceKind must be exactly "dependency" or "pin". A null RevokedAtUnixMilliseconds
        // makes the lifted less-than comparison false, so unrevoked references pass the time
        // check. The check after it requires the revoked time and the revoking operation key to be
        // both set or both null.
        if (!IsSafeToken(reference.ReferenceId, 128)
            || !IsSafeToken(reference.AccountId, 128)
            || !IsSafeToken(reference.ResultId, 128)
            || !IsSafeToken(reference.ProducerAttemptId, 128)
            || !IsDigest(reference.ProducerManifestDigest)
            || !IsSafeToken(reference.ConsumerRunId, 200)
            || !IsSafeToken(reference.ConsumerNodeId, 200)
            || !IsSafeToken(reference.ConsumerAttemptId, 128)
            || !IsDigest(reference.ConsumerWorkIdentityDigest)
            || !IsDigest(reference.ConsumerInvocationDigest)
            || !IsSafeToken(reference.ConsumerOperationKey, 200)
            || !IsSafeToken(reference.ConsumerGrantId, 128)
            || reference.ReferenceKind is not ("dependency" or "pin")
            || reference.ConsumerWriterFencingToken <= 0
            || reference.CreatedAtUnixMilliseconds <= 0
            || reference.RevokedAtUnixMilliseconds < reference.CreatedAtUnixMilliseconds
            || reference.RevokedAtUnixMilliseconds is null != (reference.RevokedByOperationKey is null)
            || reference.RevokedByOperationKey is not null && !IsSafeToken(reference.RevokedByOperationKey, 500)
            || !IsValidReferenceProvenance(reference)
            || !IsValidRevocationAudit(reference))
        {
            throw new ArgumentException("Execution result reference is invalid.", nameof(reference));
        }
    }

    /// <summary>
    /// The five provenance fields are all-or-nothing: all null is valid, while any one set requires
    /// all five to be well-formed. For example, a ProducerIntentId without a PublishedVersionId
    /// fails.
    /// </summary>
    private static bool IsValidReferenceProvenance(CellExecutionResultReference reference)
    {
        if (reference.ReferenceIntentId is null
            && reference.ProducerIntentId is null
            && reference.PublishedVersionId is null
            && reference.PublishedPermissionsDigest is null
            && reference.ConsumerGrantGeneration is null)
        {
            return true;
        }
        return IsSafeToken(reference.ReferenceIntentId, 200)
            && IsSafeToken(reference.ProducerIntentId, 200)
            && IsSafeToken(reference.PublishedVersionId, 200)
            && IsDigest(reference.PublishedPermissionsDigest)
            && IsDigest(reference.ConsumerGrantGeneration);
    }

    /// <summary>
    /// The three revoking fields are likewise all-or-nothing. When present, they require full
    /// provenance, a revoking operation key and a revoked time at or after creation. A null revoked
    /// time makes that comparison false and fails the reference.
    /// </summary>
    private static bool IsValidRevocationAudit(CellExecutionResultReference reference)
    {
        if (reference.RevokedByGrantId is null
            && reference.RevokedByGrantGeneration is null
            && reference.RevokedByIntentId is null)
        {
            return true;
        }
        return IsSafeToken(reference.RevokedByGrantId, 200)
            && IsDigest(reference.RevokedByGrantGeneration)
            && IsSafeToken(reference.RevokedByIntentId, 200)
            && reference.ReferenceIntentId is not null
            && reference.ProducerIntentId is not null
            && reference.PublishedVersionId is not null
            && reference.PublishedPermissionsDigest is not null
            && reference.ConsumerGrantGeneration is not null
            && IsValidReferenceProvenance(reference)
            && reference.RevokedAtUnixMilliseconds >= reference.CreatedAtUnixMilliseconds
            && IsSafeToken(reference.RevokedByOperationKey, 500);
    }

    /// <summary>
    /// Null, empty and over-length values are rejected before the shared policy check; for example,
    /// a 129-character ReferenceId fails the 128 limit.
    /// </summary>
    private static bool IsSafeToken(string? value, int maximumLength) =>
        value is not null && value.Length is > 0 && value.Length <= maximumLength
        && ExecutionResultManifestPolicy.IsSafeToken(value);

    /// <summary>
    /// Copies every property by hand, so a property added to the entity but not here is dropped
    /// from both the stored and the returned copies.
    /// </summary>
    private static CellExecutionResultReference Clone(CellExecutionResultReference item) => new()
    {
        ReferenceId = item.ReferenceId,
        AccountId = item.AccountId,
        ResultId = item.ResultId,
        ProducerAttemptId = item.ProducerAttemptId,
        ProducerManifestDigest = item.ProducerManifestDigest,
        ConsumerRunId = item.ConsumerRunId,
        ConsumerNodeId = item.ConsumerNodeId,
        ConsumerAttemptId = item.ConsumerAttemptId,
        ConsumerWorkIdentityDigest = item.ConsumerWorkIdentityDigest,
        ConsumerInvocationDigest = item.ConsumerInvocationDigest,
        ConsumerOperationKey = item.ConsumerOperationKey,
        ConsumerGrantId = item.ConsumerGrantId,
        ConsumerGrantGeneration = item.ConsumerGrantGeneration,
        ReferenceKind = item.ReferenceKind,
        ReferenceIntentId = item.ReferenceIntentId,
        ProducerIntentId = item.ProducerIntentId,
        PublishedVersionId = item.PublishedVersionId,
        PublishedPermissionsDigest = item.PublishedPermissionsDigest,
        ConsumerWriterFencingToken = item.ConsumerWriterFencingToken,
        CreatedAtUnixMilliseconds = item.CreatedAtUnixMilliseconds,
        RevokedAtUnixMilliseconds = item.RevokedAtUnixMilliseconds,
        RevokedByOperationKey = item.RevokedByOperationKey,
        RevokedByGrantId = item.RevokedByGrantId,
        RevokedByGrantGeneration = item.RevokedByGrantGeneration,
        RevokedByIntentId = item.RevokedByIntentId
    };

    /// <summary>
    /// A digest is "sha256:" followed by exactly 64 lowercase hex characters, 7 + 64 = 71 in total,
    /// so uppercase hex fails.
    /// </summary>
    private static bool IsDigest(string? value) => value is not null && value.Length == 71
        && value.StartsWith("sha256:", StringComparison.Ordinal)
        && value.AsSpan(7).ToString()
            .All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
