/*
 * Stores artifact-collection receipts in the cell database through EF Core and later consumes them
 * or links them to a sealed result, opening a fresh context from the injected factory on every
 * call. IssueAsync validates a receipt and inserts a copy. ConsumeAsync stamps exactly one fresh,
 * fully matching receipt as consumed. The two ResolveSelected methods only read receipts by id,
 * returning them in request order. LinkSelectedToVerifiedResultAsync checks a batch inside one
 * transaction, then stamps every row with the consumption time and the sealed result id and
 * manifest digest, all or nothing. Bad input yields null or false, except IssueAsync, which throws
 * ArgumentException.
 */
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace Dramenex.Cell.Db;

/// <summary>Issues/consumes exact artifact-collection receipts and links them to the sealed Result.</summary>
public sealed class CellExecutionArtifactCollectionReceiptRepository(IDbContextFactory<CellDbContext> contextFactory)
{
    /// <summary>Persists a collector-facing receipt after DB-enforced run-specific binding.</summary>
    public async Task<CellExecutionArtifactCollectionReceipt> IssueAsync(CellExecutionArtifactCollectionReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Validation throws before any context is opened, so an invalid receipt never reaches the
        // database.
        ValidateReceipt(receipt);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A clone is added so the context tracks its own instance rather than the caller's object;
        // a failing SaveChangesAsync propagates its exception.
        context.Set<CellExecutionArtifactCollectionReceipt>().Add(Clone(receipt));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // A second clone is returned, so later edits by the caller cannot reach the instance that
        // was handed to the context.
        return Clone(receipt);
    }

    /// <summary>Atomically consumes one matching fresh receipt; replay and expectation misses return null.</summary>
    public async Task<CellExecutionArtifactCollectionReceipt?> ConsumeAsync(ExecutionArtifactCollectionReceiptExpectation expected, long nowUnixMilliseconds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Only a null expectation throws; a negative clock or an expectation that fails
        // IsValidExpectation is treated as a miss and returns null.
        if (nowUnixMilliseconds < 0 || !IsValidExpectation(expected))
        {
            return null;
        }
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Every identity, digest, size and evidence field must match, the row must be unconsumed,
        // and now must lie in the inclusive window from issue to expiry. A null ReceiptId matches
        // any id. Two rows are fetched so that ambiguity can be detected: two matching fresh
        // receipts yield null instead of the earliest one.
        var rows = await context.Set<CellExecutionArtifactCollectionReceipt>().Where(receipt => receipt.AccountId == expected.AccountId && receipt.ExecutionId == expected.ExecutionId && (expected.ReceiptId == null || receipt.Id == expected.ReceiptId) && receipt.MachineId == expected.MachineId && receipt.TargetId == expected.TargetId && receipt.ClaimId == expected.ClaimId && receipt.WorkId == expected.WorkId && receipt.RunId == expected.RunId && receipt.NodeId == expected.NodeId && receipt.AttemptId == expected.AttemptId && receipt.AttemptNumber == expected.AttemptNumber && receipt.OperationKey == expected.OperationKey && receipt.WorkIdentityDigest == expected.WorkIdentityDigest && receipt.InvocationDigest == expected.InvocationDigest && receipt.GrantId == expected.GrantId && receipt.GrantGeneration == expected.GrantGeneration && receipt.WriterFencingToken == expected.WriterFencingToken && receipt.NativeFence == expected.NativeFence && receipt.RelativePath == expected.RelativePath && receipt.Kind == expected.Kind && receipt.MediaType == expected.MediaType && receipt.InputDigest == expected.InputDigest && receipt.InputSizeBytes == expected.InputSizeBytes && receipt.ContentDigest == expected.ContentDigest && receipt.ContentSizeBytes == expected.ContentSizeBytes && receipt.Disposition == expected.Disposition && receipt.NativeIsolationEvidenceJson == expected.NativeIsolationEvidenceJson && receipt.ConsumedAtUnixMilliseconds == null && receipt.IssuedAtUnixMilliseconds <= nowUnixMilliseconds && receipt.ExpiresAtUnixMilliseconds >= nowUnixMilliseconds).OrderBy(receipt => receipt.IssuedAtUnixMilliseconds).Take(2).AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Zero rows means no fresh match or a replay; two rows means the expectation is ambiguous.
        // Both return null.
        if (rows.Length != 1)
        {
            return null;
        }
        var candidate = rows[0];
        // The read and the update do not share a transaction, so the update repeats the full
        // predicate plus the candidate id. If another caller consumed the row in between,
        // ConsumedAtUnixMilliseconds is no longer null, zero rows change, and the receipt stays
        // single-use.
        var updated = await context.Set<CellExecutionArtifactCollectionReceipt>().Where(receipt => receipt.Id == candidate.Id && receipt.AccountId == expected.AccountId && receipt.ExecutionId == expected.ExecutionId && (expected.ReceiptId == null || receipt.Id == expected.ReceiptId) && receipt.MachineId == expected.MachineId && receipt.TargetId == expected.TargetId && receipt.ClaimId == expected.ClaimId && receipt.WorkId == expected.WorkId && receipt.RunId == expected.RunId && receipt.NodeId == expected.NodeId && receipt.AttemptId == expected.AttemptId && receipt.AttemptNumber == expected.AttemptNumber && receipt.OperationKey == expected.OperationKey && receipt.WorkIdentityDigest == expected.WorkIdentityDigest && receipt.InvocationDigest == expected.InvocationDigest && receipt.GrantId == expected.GrantId && receipt.GrantGeneration == expected.GrantGeneration && receipt.WriterFencingToken == expected.WriterFencingToken && receipt.NativeFence == expected.NativeFence && receipt.RelativePath == expected.RelativePath && receipt.Kind == expected.Kind && receipt.MediaType == expected.MediaType && receipt.InputDigest == expected.InputDigest && receipt.InputSizeBytes == expected.InputSizeBytes && receipt.ContentDigest == expected.ContentDigest && receipt.ContentSizeBytes == expected.ContentSizeBytes && receipt.Disposition == expected.Disposition && receipt.NativeIsolationEvidenceJson == expected.NativeIsolationEvidenceJson && receipt.ConsumedAtUnixMilliseconds == null && receipt.IssuedAtUnixMilliseconds <= nowUnixMilliseconds && receipt.ExpiresAtUnixMilliseconds >= nowUnixMilliseconds)
            .ExecuteUpdateAsync(setters => setters.SetProperty(receipt => receipt.ConsumedAtUnixMilliseconds, nowUnixMilliseconds), cancellationToken).ConfigureAwait(false);
        if (updated != 1)
        {
            return null;
        }
        // The candidate was read before the update, so the consumption time is set locally to
        // match what was just stored.
        candidate.ConsumedAtUnixMilliseconds = nowUnixMilliseconds;
        return candidate;
    }

    /// <summary>Resolves a selected immutable subset without consuming or substituting it.</summary>
    public async Task<IReadOnlyList<CellExecutionArtifactCollectionReceipt>?> ResolveSelectedAsync(string accountId, string executionId, IReadOnlyList<string> receiptIds, long nowUnixMilliseconds, CancellationToken cancellationToken = default)
    {
        // Needs one to 256 ordinal-distinct ids, each a safe token of at most 128 characters, and
        // a strictly positive clock. Account and execution ids go straight to the policy check
        // without the 128-character cap applied elsewhere.
        if (!ExecutionResultManifestPolicy.IsSafeToken(accountId) || !ExecutionResultManifestPolicy.IsSafeToken(executionId) || receiptIds is null || receiptIds.Count is > 256 or 0 || receiptIds.Any(id => !IsSafeToken(id, 128)) || receiptIds.Distinct(StringComparer.Ordinal).Count() != receiptIds.Count || nowUnixMilliseconds <= 0)
        {
            return null;
        }
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only unconsumed receipts inside their issue-to-expiry window are read, and nothing is
        // written.
        var rows = await context.Set<CellExecutionArtifactCollectionReceipt>().Where(receipt => receipt.AccountId == accountId && receipt.ExecutionId == executionId && receiptIds.Contains(receipt.Id) && receipt.ConsumedAtUnixMilliseconds == null && receipt.IssuedAtUnixMilliseconds <= nowUnixMilliseconds && receipt.ExpiresAtUnixMilliseconds >= nowUnixMilliseconds).AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // All or nothing: any missing, consumed or expired id makes the count fall short and
        // returns null. Rows come back in request order, so ids ["b","a"] return b then a.
        return rows.Length == receiptIds.Count ? rows.OrderBy(row => Array.IndexOf(receiptIds.ToArray(), row.Id)).Select(Clone).ToArray() : null;
    }

    /// <summary>
    /// Resolves selected immutable receipts either independently fresh or already and exactly covered
    /// by this verified Result. Does not consume independent receipts.
    /// </summary>
    public async Task<IReadOnlyList<CellExecutionArtifactCollectionReceipt>?> ResolveSelectedForVerifiedResultAsync(string accountId, string executionId, IReadOnlyList<string> receiptIds, ExecutionResultReceipt verifiedResult, long verifiedSealedAtUnixMilliseconds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(verifiedResult);
        // Unlike ResolveSelectedAsync, an empty id list is allowed here, and the verified result
        // must pass IsValidVerifiedResult for this account and execution.
        if (!IsValidVerifiedResult(accountId, executionId, verifiedResult) || receiptIds is null || receiptIds.Count > 256 || verifiedSealedAtUnixMilliseconds <= 0 || receiptIds.Any(id => !IsSafeToken(id, 128)) || receiptIds.Distinct(StringComparer.Ordinal).Count() != receiptIds.Count)
        {
            return null;
        }
        // An empty selection returns an empty array without touching the database.
        if (receiptIds.Count == 0)
        {
            return Array.Empty<CellExecutionArtifactCollectionReceipt>();
        }
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // No freshness or consumption filter is applied in the query; each row is judged below.
        var rows = await context.Set<CellExecutionArtifactCollectionReceipt>().Where(receipt => receipt.AccountId == accountId && receipt.ExecutionId == executionId && receiptIds.Contains(receipt.Id)).AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // An unconsumed row passes only if issued after zero and no later than the seal time;
        // expiry is not checked. A consumed row passes only if its stored result id and manifest
        // digest equal the verified result's, so a receipt consumed by ConsumeAsync, which leaves
        // SealedResultId null, is rejected.
        if (rows.Length != receiptIds.Count || rows.Any(row => row.ConsumedAtUnixMilliseconds is null ? row.IssuedAtUnixMilliseconds <= 0 || row.IssuedAtUnixMilliseconds > verifiedSealedAtUnixMilliseconds : row.SealedResultId != verifiedResult.ResultId || row.SealedManifestDigest != verifiedResult.ManifestDigest))
        {
            return null;
        }
        return rows.OrderBy(row => Array.IndexOf(receiptIds.ToArray(), row.Id)).Select(Clone).ToArray();
    }

    /// <summary>
    /// Atomically associates only selected fresh unconsumed rows with the exact verified sealed
    /// Result and primary attempt.
    /// </summary>
    public async Task<bool> LinkSelectedToVerifiedResultAsync(string accountId, string executionId, IReadOnlyList<ExecutionArtifactCollectionReceiptExpectation> expected, ExecutionResultReceipt verifiedResult, long verifiedSealedAtUnixMilliseconds, long nowUnixMilliseconds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(verifiedResult);
        // Each expectation must be valid, belong to this account and execution, name the result's
        // producer attempt and carry a receipt id, with ids distinct. An empty list passes; it
        // then reads nothing, updates zero rows, matches the zero count and commits, returning
        // true.
        if (!IsValidVerifiedResult(accountId, executionId, verifiedResult) || nowUnixMilliseconds < 0 || verifiedSealedAtUnixMilliseconds <= 0 || expected.Count > 256 || expected.Any(item => !IsValidExpectation(item) || item.AccountId != accountId || item.ExecutionId != executionId || item.AttemptId != verifiedResult.ProducerAttemptId || item.ReceiptId is null) || expected.Select(item => item.ReceiptId!).Distinct(StringComparer.Ordinal).Count() != expected.Count)
        {
            return false;
        }
        var receiptIds = expected.Select(item => item.ReceiptId!).ToArray();
        // Indexing the expectations by receipt id lets each fetched row be compared with its own
        // expectation.
        var expectedById = expected.ToDictionary(item => item.ReceiptId!, StringComparer.Ordinal);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The read, the checks and the update run in one repeatable-read transaction, and every
        // failing path rolls back before returning false.
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken).ConfigureAwait(false);
        var rows = await context.Set<CellExecutionArtifactCollectionReceipt>().Where(current => current.AccountId == accountId && current.ExecutionId == executionId && receiptIds.Contains(current.Id)).AsNoTracking().ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // A missing id or any row that is already consumed fails the whole batch.
        if (rows.Length != receiptIds.Length || !rows.All(row => row.ConsumedAtUnixMilliseconds is null))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
        foreach (var row in rows)
        {
            // Each row must match its expectation field for field, have been issued no later than
            // both now and the seal time, and not have expired at now.
            if (!expectedById.TryGetValue(row.Id, out var item) || !MatchesExpectation(row, item) || row.IssuedAtUnixMilliseconds > nowUnixMilliseconds || row.IssuedAtUnixMilliseconds > verifiedSealedAtUnixMilliseconds || row.ExpiresAtUnixMilliseconds < nowUnixMilliseconds)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }
        }
        // One conditional update stamps the consumption time, result id and manifest digest,
        // repeating the attempt, unconsumed and freshness conditions so that a row changed since
        // the read is left out.
        var updated = await context.Set<CellExecutionArtifactCollectionReceipt>().Where(current => current.AccountId == accountId && current.ExecutionId == executionId && current.AttemptId == verifiedResult.ProducerAttemptId && receiptIds.Contains(current.Id) && current.ConsumedAtUnixMilliseconds == null && current.IssuedAtUnixMilliseconds <= nowUnixMilliseconds && current.ExpiresAtUnixMilliseconds >= nowUnixMilliseconds).ExecuteUpdateAsync(setters => setters.SetProperty(current => current.ConsumedAtUnixMilliseconds, nowUnixMilliseconds).SetProperty(current => current.SealedResultId, verifiedResult.ResultId).SetProperty(current => current.SealedManifestDigest, verifiedResult.ManifestDigest), cancellationToken).ConfigureAwait(false);
        // A short count means some row no longer qualified, so the transaction is rolled back and
        // no row is partly linked.
        if (updated != receiptIds.Length)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Only the commit makes the consumption and the seal link durable.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Account, execution, result, producer attempt and storage identity must be safe tokens of at
    /// most 128 characters, the result's account must equal accountId, the manifest digest must be
    /// a sha256 digest, and the manifest size must be from 1 to 33,554,432 bytes (32 × 1024 ×
    /// 1024).
    /// </summary>
    private static bool IsValidVerifiedResult(string accountId, string executionId, ExecutionResultReceipt receipt) => IsSafeToken(accountId, 128) && IsSafeToken(executionId, 128) && receipt.AccountId == accountId && receipt.ResultId is { Length: > 0 and <= 128 } && IsSafeToken(receipt.ResultId, 128) && IsSafeToken(receipt.ProducerAttemptId, 128) && IsDigest(receipt.ManifestDigest) && receipt.ManifestSizeBytes is > 0 and <= 33_554_432 && IsSafeToken(receipt.StorageIdentity, 128);

    /// <summary>
    /// Compares in memory the same fields the query predicates use, with C# ordinal string
    /// equality; ReceiptId must equal the row id exactly, and a null evidence string matches only
    /// null.
    /// </summary>
    private static bool MatchesExpectation(CellExecutionArtifactCollectionReceipt row, ExecutionArtifactCollectionReceiptExpectation expected) =>
        row.Id == expected.ReceiptId && row.AccountId == expected.AccountId && row.ExecutionId == expected.ExecutionId && row.MachineId == expected.MachineId && row.TargetId == expected.TargetId && row.ClaimId == expected.ClaimId && row.WorkId == expected.WorkId && row.RunId == expected.RunId && row.NodeId == expected.NodeId && row.AttemptId == expected.AttemptId && row.AttemptNumber == expected.AttemptNumber && row.OperationKey == expected.OperationKey && row.WorkIdentityDigest == expected.WorkIdentityDigest && row.InvocationDigest == expected.InvocationDigest && row.GrantId == expected.GrantId && row.GrantGeneration == expected.GrantGeneration && row.WriterFencingToken == expected.WriterFencingToken && row.NativeFence == expected.NativeFence && row.RelativePath == expected.RelativePath && row.Kind == expected.Kind && row.MediaType == expected.MediaType && row.InputDigest == expected.InputDigest && row.InputSizeBytes == expected.InputSizeBytes && row.ContentDigest == expected.ContentDigest && row.ContentSizeBytes == expected.ContentSizeBytes && row.Disposition == expected.Disposition && row.NativeIsolationEvidenceJson == expected.NativeIsolationEvidenceJson;

    /// <summary>
    /// NativeFence must be rebuilt exactly from the other fields: token 42 and generation G must
    /// give "native-v1:42:G", with the token formatted in the invariant culture. Both sizes must be
    /// from 1 to 33,554,432 bytes, Disposition must be one of the three literals, and ReceiptId may
    /// be null.
    /// </summary>
    private static bool IsValidExpectation(ExecutionArtifactCollectionReceiptExpectation expected) =>
        !string.IsNullOrWhiteSpace(expected.AccountId) && !string.IsNullOrWhiteSpace(expected.ExecutionId) && !string.IsNullOrWhiteSpace(expected.MachineId) && !string.IsNullOrWhiteSpace(expected.TargetId) && !string.IsNullOrWhiteSpace(expected.ClaimId) && !string.IsNullOrWhiteSpace(expected.WorkId) && !string.IsNullOrWhiteSpace(expected.RunId) && !string.IsNullOrWhiteSpace(expected.NodeId) && !string.IsNullOrWhiteSpace(expected.AttemptId) && expected.AttemptNumber > 0 && !string.IsNullOrWhiteSpace(expected.OperationKey) && IsDigest(expected.WorkIdentityDigest) && IsDigest(expected.InvocationDigest) && IsSafeToken(expected.GrantId, 200) && IsGeneration(expected.GrantGeneration) && expected.WriterFencingToken > 0 && string.Equals(expected.NativeFence, "native-v1:" + expected.WriterFencingToken.ToString(CultureInfo.InvariantCulture) + ':' + expected.GrantGeneration, StringComparison.Ordinal) && IsDigest(expected.InputDigest) && expected.InputSizeBytes is > 0 and <= 33_554_432 && IsDigest(expected.ContentDigest) && expected.ContentSizeBytes is > 0 and <= 33_554_432 && IsSafeArtifactPath(expected.RelativePath) && IsSafeToken(expected.Kind, 64) && IsMediaType(expected.MediaType) && expected.Disposition is "clean" or "redacted" or "unscanned_no_declared_secret_inputs" && IsValidNativeIsolationEvidenceJson(expected.NativeIsolationEvidenceJson) && (expected.ReceiptId is null || IsSafeToken(expected.ReceiptId, 128));

    private static void ValidateReceipt(CellExecutionArtifactCollectionReceipt receipt)
    {
        // The receipt is recast as an expectation so that issuing applies the same field rules as
        // consuming; ReceiptId is passed as null because the row id is checked separately.
        var expected = new ExecutionArtifactCollectionReceiptExpectation(receipt.AccountId, receipt.ExecutionId, receipt.MachineId, receipt.TargetId, receipt.ClaimId, receipt.WorkId, receipt.RunId, receipt.NodeId, receipt.AttemptId, receipt.AttemptNumber, receipt.OperationKey, receipt.WorkIdentityDigest, receipt.InvocationDigest, receipt.GrantId, receipt.GrantGeneration, receipt.WriterFencingToken, receipt.NativeFence, receipt.RelativePath, receipt.Kind, receipt.MediaType, receipt.InputDigest, receipt.InputSizeBytes, receipt.ContentDigest, receipt.ContentSizeBytes, receipt.Disposition, null, receipt.NativeIsolationEvidenceJson);
        // The principal and collector ids must be safe tokens, and expiry must be strictly after
        // issue, so a zero-length validity window is rejected.
        if (!IsSafeToken(receipt.Id, 128) || !IsValidExpectation(expected) || !IsSafeToken(receipt.AuthenticatedPrincipalId, 128) || !IsSafeToken(receipt.CollectorId, 128) || !IsSafeToken(receipt.CollectorVersion, 64) || receipt.IssuedAtUnixMilliseconds <= 0 || receipt.ExpiresAtUnixMilliseconds <= receipt.IssuedAtUnixMilliseconds)
        {
            throw new ArgumentException("Artifact collection receipt is invalid.", nameof(receipt));
        }
        // A receipt supplied already consumed cannot show a consumption time earlier than its
        // issue time.
        if (receipt.ConsumedAtUnixMilliseconds is { } consumed && consumed < receipt.IssuedAtUnixMilliseconds)
        {
            throw new ArgumentException("Artifact collection receipt is invalid.", nameof(receipt));
        }
        // The result id and manifest digest must be both set or both null, and a seal link needs a
        // valid id and digest plus a consumption time; for example, a SealedResultId without
        // ConsumedAtUnixMilliseconds throws.
        if ((receipt.SealedResultId is null) != (receipt.SealedManifestDigest is null) || receipt.SealedResultId is not null && (!IsSafeToken(receipt.SealedResultId, 128) || !IsDigest(receipt.SealedManifestDigest) || receipt.ConsumedAtUnixMilliseconds is null))
        {
            throw new ArgumentException("Artifact collection seal link is invalid.", nameof(receipt));
        }
    }

    /// <summary>
    /// Accepts only "sha256:" followed by 64 lowercase hex characters, 71 in all; uppercase hex
    /// fails.
    /// </summary>
    private static bool IsDigest(string? value) => value is { Length: 71 } && value.StartsWith("sha256:", StringComparison.Ordinal) && value["sha256:".Length..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Null evidence is allowed. Otherwise the JSON must survive a parse and canonical
    /// serialization unchanged, so any non-canonical spelling is rejected. Only the protocol
    /// exception maps to false; other exceptions propagate.
    /// </summary>
    private static bool IsValidNativeIsolationEvidenceJson(string? value)
    {
        if (value is null)
        {
            return true;
        }
        try
        {
            return string.Equals(ExecutionNativeStartedIsolationEvidencePolicy.SerializeCanonical(ExecutionNativeStartedIsolationEvidencePolicy.ParseCanonical(value)), value, StringComparison.Ordinal);
        }
        catch (ExecutionNativeStartedIsolationProofProtocolException)
        {
            return false;
        }
    }

    /// <summary>
    /// Generations use the same lowercase sha256 digest format as IsDigest.
    /// </summary>
    private static bool IsGeneration(string? value) => value is { Length: 71 } && value.StartsWith("sha256:", StringComparison.Ordinal) && value["sha256:".Length..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Checks that the value is non-empty and within maximumLength before the shared policy check
    /// is applied.
    /// </summary>
    private static bool IsSafeToken(string? value, int maximumLength) => value is { Length: > 0 } && value.Length <= maximumLength && ExecutionResultManifestPolicy.IsSafeToken(value);

    /// <summary>
    /// Requires 3 to 128 characters with exactly one slash, using only ASCII letters and digits
    /// plus '+', '.', '-' and '/'. "text/plain" passes; "text/plain; charset=utf-8" fails on the
    /// semicolon, space and equals sign.
    /// </summary>
    private static bool IsMediaType(string? value) => value is { Length: > 2 and <= 128 } && value.Count(character => character == '/') == 1 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '+' or '.' or '-' or '/');

    /// <summary>
    /// Turns the policy's throwing validator into a boolean: null or an ArgumentException gives
    /// false, while other exceptions propagate.
    /// </summary>
    private static bool IsSafeArtifactPath(string? value)
    {
        if (value is null)
        {
            return false;
        }
        try
        {
            ExecutionResultManifestPolicy.ValidateRelativePath(value);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies every property field by field into a new entity, so returned objects are separate
    /// instances from any the context tracked; the strings themselves are shared.
    /// </summary>
    private static CellExecutionArtifactCollectionReceipt Clone(CellExecutionArtifactCollectionReceipt item) => new()
    {
        Id = item.Id,
        AccountId = item.AccountId,
        AuthenticatedPrincipalId = item.AuthenticatedPrincipalId,
        ExecutionId = item.ExecutionId,
        MachineId = item.MachineId,
        TargetId = item.TargetId,
        ClaimId = item.ClaimId,
        WorkId = item.WorkId,
        RunId = item.RunId,
        NodeId = item.NodeId,
        AttemptId = item.AttemptId,
        AttemptNumber = item.AttemptNumber,
        OperationKey = item.OperationKey,
        WorkIdentityDigest = item.WorkIdentityDigest,
        InvocationDigest = item.InvocationDigest,
        GrantId = item.GrantId,
        GrantGeneration = item.GrantGeneration,
        WriterFencingToken = item.WriterFencingToken,
        NativeFence = item.NativeFence,
        RelativePath = item.RelativePath,
        Kind = item.Kind,
        MediaType = item.MediaType,
        InputDigest = item.InputDigest,
        InputSizeBytes = item.InputSizeBytes,
        ContentDigest = item.ContentDigest,
        ContentSizeBytes = item.ContentSizeBytes,
        CollectorId = item.CollectorId,
        CollectorVersion = item.CollectorVersion,
        NativeIsolationEvidenceJson = item.NativeIsolationEvidenceJson,
        Disposition = item.Disposition,
        IssuedAtUnixMilliseconds = item.IssuedAtUnixMilliseconds,
        ExpiresAtUnixMilliseconds = item.ExpiresAtUnixMilliseconds,
        ConsumedAtUnixMilliseconds = item.ConsumedAtUnixMilliseconds,
        SealedResultId = item.SealedResultId,
        SealedManifestDigest = item.SealedManifestDigest
    };
}
