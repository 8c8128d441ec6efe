/*
 * Part of a store that keeps versioned project-intelligence records and idempotency receipts in
 * the cell database. Writes funnel into WriteCoreAsync, with a flag separating the public path
 * from a session-completion path that only accepts work items. Reads demand permissions and
 * confirm the project exists before fetching the one current revision of a record. Helpers encode
 * and decode activity paging cursors as URL-safe base64 JSON, load predecessor revisions in a
 * single query built from an OR expression tree, and support claim corrections through request
 * digests, receipt persistence and replay, and a race check run in its own context. Each method
 * that creates a context disposes it in a finally block.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Contexts come from the factory for each operation, so the store keeps no context between
    /// calls.
    /// </summary>
    public ProjectIntelligenceStore(IDbContextFactory<Dramenex.Cell.Db.CellDbContext> contextFactory) => this.contextFactory = contextFactory;

    /// <summary>
    /// Always passes false for trustedSessionCompletion; within this document only
    /// WriteSessionCompletionAsync passes true.
    /// </summary>
    public Task<ProjectIntelligenceWriteResult> WriteAsync(AuthorizedAccountContext actor, ProjectIntelligenceRevisionTransition transition, JsonElement payload, string idempotencyKey, CancellationToken cancellationToken = default, ProjectIntelligenceMaintenanceOperationContext? maintenanceOperation = null, WorkbenchLaunchSnapshot? workbenchLaunchSnapshot = null)
        => WriteCoreAsync(actor, transition, payload, idempotencyKey, cancellationToken, maintenanceOperation, workbenchLaunchSnapshot, trustedSessionCompletion: false);

    /// <summary>
    /// Rejects any record kind other than "work_item" before WriteCoreAsync runs. It returns an
    /// invalid result at the transition's expected revision rather than throwing, and passes no
    /// maintenance operation or workbench snapshot.
    /// </summary>
    internal Task<ProjectIntelligenceWriteResult> WriteSessionCompletionAsync(AuthorizedAccountContext actor, ProjectIntelligenceRevisionTransition transition, JsonElement payload, string idempotencyKey, CancellationToken cancellationToken)
    {
        // Needed before the RecordKind check, which reads transition immediately.
        ArgumentNullException.ThrowIfNull(transition);
        if (transition.RecordKind != "work_item") return Task.FromResult(InvalidResult(transition.ExpectedRevision, [new ProjectIntelligenceValidationIssue("session_completion_work_item_required", "recordKind", "The trusted session-completion path accepts only work-item revisions.")]));
        return WriteCoreAsync(actor, transition, payload, idempotencyKey, cancellationToken, null, null, trustedSessionCompletion: true);
    }

    /// <summary>
    /// Authorization demands run before the blank-id check. Blank ids, an unknown project and a
    /// missing current record all yield null, so callers cannot tell these cases apart.
    /// </summary>
    public async Task<ProjectIntelligenceRecordRevisionView?> GetAsync(AuthorizedAccountContext actor, string projectId, string recordKind, string recordId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // Blank account or project ids return null without opening a context.
        if (string.IsNullOrWhiteSpace(actor.AccountId) || string.IsNullOrWhiteSpace(projectId)) return null;
        CellDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!await ProjectExistsAsync(context, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false)) return null;
            // SingleOrDefaultAsync expects at most one IsCurrent row per account, project, kind
            // and id; a second current row makes it throw instead of choosing one.
            CellProjectIntelligenceRecordRevision? row = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(item => item.AccountId == actor.AccountId && item.ProjectId == projectId && item.RecordKind == recordKind && item.RecordId == recordId && item.IsCurrent, cancellationToken).ConfigureAwait(false);
            return row is null ? null : Map(row);
        }
        finally { await context.DisposeAsync(); }
    }

    /// <summary>
    /// Collects predecessor keys only from rows whose kind passes HasActivityPredecessor and whose
    /// PredecessorRevision is set, then loads them keyed by (kind, id, revision). It returns an
    /// empty map when there is nothing to load and null when the query returns two rows for the
    /// same key.
    /// </summary>
    private async Task<IReadOnlyDictionary<(string RecordKind, string RecordId, long Revision), CellProjectIntelligenceRecordRevision>?> LoadPredecessorRowsAsync(CellDbContext context, IReadOnlyCollection<CellProjectIntelligenceRecordRevision> rows, CancellationToken cancellationToken)
    {
        (string RecordKind, string RecordId, long Revision)[] keys = rows.Where(row => row.PredecessorRevision is not null && HasActivityPredecessor(row.RecordKind)).Select(row => (row.RecordKind, row.RecordId, row.PredecessorRevision!.Value)).Distinct().ToArray();
        // Returning here also keeps rows.First() below from running on an empty collection.
        if (keys.Length == 0) return new Dictionary<(string, string, long), CellProjectIntelligenceRecordRevision>();
        // The composite-key lookup is built as an OR chain of equality tests. For the keys
        // (work_item, a, 3) and (feature, b, 1), the filter becomes false OR (kind=work_item AND
        // id=a AND rev=3) OR (kind=feature AND id=b AND rev=1).
        ParameterExpression parameter = Expression.Parameter(typeof(CellProjectIntelligenceRecordRevision), "row");
        // false is the neutral seed for OrElse, so the first key adds no extra condition.
        Expression predicate = Expression.Constant(false);
        foreach ((string RecordKind, string RecordId, long Revision) key in keys)
        {
            BinaryExpression recordKind = Expression.Equal(Expression.Property(parameter, nameof(CellProjectIntelligenceRecordRevision.RecordKind)), Expression.Constant(key.RecordKind));
            BinaryExpression recordId = Expression.Equal(Expression.Property(parameter, nameof(CellProjectIntelligenceRecordRevision.RecordId)), Expression.Constant(key.RecordId));
            BinaryExpression revision = Expression.Equal(Expression.Property(parameter, nameof(CellProjectIntelligenceRecordRevision.Revision)), Expression.Constant(key.Revision));
            predicate = Expression.OrElse(predicate, Expression.AndAlso(recordKind, Expression.AndAlso(recordId, revision)));
        }
        Expression<Func<CellProjectIntelligenceRecordRevision, bool>> keyPredicate = Expression.Lambda<Func<CellProjectIntelligenceRecordRevision, bool>>(predicate, parameter);
        // Account and project come from the first row, so every row passed in is assumed to belong
        // to the same project.
        List<CellProjectIntelligenceRecordRevision> predecessors = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(row => row.AccountId == rows.First().AccountId && row.ProjectId == rows.First().ProjectId).Where(keyPredicate).ToListAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<(string RecordKind, string RecordId, long Revision), CellProjectIntelligenceRecordRevision> result = new();
        foreach (CellProjectIntelligenceRecordRevision predecessor in predecessors)
            if (!result.TryAdd((predecessor.RecordKind, predecessor.RecordId, predecessor.Revision), predecessor)) return null;
        return result;
    }

    /// <summary>
    /// Returns true with a null cursor when none was given, which means the first page, and false
    /// when the cursor is malformed. Length and the URL-safe character set are checked before any
    /// decoding.
    /// </summary>
    private static bool TryDecodeCursor(string? encoded, out ActivityCursor? cursor)
    {
        cursor = null;
        if (string.IsNullOrEmpty(encoded)) return true;
        if (encoded.Length > MaxActivityCursorLength || encoded.Any(character => !(char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))) return false;
        try
        {
            // Reverses the URL-safe alphabet and restores padding. A 10-character string gets (4 -
            // 2) % 4 = 2 '=' characters, and a 12-character string gets none.
            string base64 = encoded.Replace('-', '+').Replace('_', '/');
            base64 += new string('=', (4 - base64.Length % 4) % 4);
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            cursor = JsonSerializer.Deserialize<ActivityCursor>(json, ActivityJsonOptions);
            // A null deserialization, a negative CreatedAt, or an ActivityId that is empty or
            // longer than 200 characters all reject the cursor.
            return cursor is { CreatedAt: >= 0, ActivityId.Length: > 0 and <= 200 };
        }
        catch (Exception exception) when (exception is FormatException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Inverse of TryDecodeCursor: it drops the '=' padding and maps '+' and '/' to '-' and '_', so
    /// the output passes the decoder's character check.
    /// </summary>
    private static string EncodeCursor(long createdAt, string activityId)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new ActivityCursor(createdAt, activityId), ActivityJsonOptions);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Falls back to Status when ExecutionStatus is null.
    /// </summary>
    private static string WorkExecutionStatus(ProjectIntelligenceWorkItemRevision item) => item.ExecutionStatus ?? item.Status;

    /// <summary>
    /// Only these six record kinds take part in predecessor loading in LoadPredecessorRowsAsync.
    /// </summary>
    private static bool HasActivityPredecessor(string recordKind)
        => recordKind is "work_item" or "workbench_plan" or "feature" or "project_metadata" or "release" or "release_relation";

    /// <summary>
    /// The stored scope must equal the requested scope, and the requested scope's account and
    /// project must also match the row's own columns.
    /// </summary>
    private static bool RevisionHasScope(CellProjectIntelligenceRecordRevision row, ProjectIntelligenceScope scope)
        => JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, ActivityJsonOptions) == scope && scope.AccountId == row.AccountId && scope.ProjectId == row.ProjectId;

    /// <summary>
    /// The result never exceeds maxLength characters. For example, a 10-character title with a
    /// limit of 8 becomes 7 characters plus "…".
    /// </summary>
    private static string LimitTitle(string title, int maxLength)
        => title.Length > maxLength ? title.Substring(0, maxLength - 1) + "…" : title;

    /// <summary>
    /// The digest covers the project, the claim and the request fields, but not the idempotency
    /// key. Reusing a key with a different body therefore produces a different digest, which
    /// ResolveCorrectionRaceAsync reports as idempotency_key_reused. The output is 64 lowercase hex
    /// characters.
    /// </summary>
    private static string DigestCorrection(string projectId, string claimId, ProjectIntelligenceClaimCorrectionRequest request)
    {
        string json = JsonSerializer.Serialize(new { projectId, claimId, request.ExpectedRevision, request.Predicate, request.Value, request.UserMessageId, request.UserMessage }, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    private static string CorrectionEventKey(string commandKey, string recordKind, string recordId)
    {
        // Newline separators keep adjacent fields from running together, so ("ab","c") and
        // ("a","bc") hash differently.
        byte[] bytes = Encoding.UTF8.GetBytes($"{commandKey}\n{recordKind}\n{recordId}");
        return "pi-correct-" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Always builds the new row with IsCurrent set to true and a fresh "pirev_" id; it does not
    /// change the previously current row.
    /// </summary>
    private static CellProjectIntelligenceRecordRevision CorrectionRevisionRow<T>(AuthorizedAccountContext actor, string projectId, string recordKind, string recordId, long revision, long? predecessorRevision, string scopeJson, T payload, string idempotencyKey, DateTimeOffset now)
        => new()
        {
            Id = "pirev_" + Guid.NewGuid().ToString("N"),
            AccountId = actor.AccountId,
            ProjectId = projectId,
            RecordKind = recordKind,
            RecordId = recordId,
            Revision = revision,
            PredecessorRevision = predecessorRevision,
            IsCurrent = true,
            ScopeJson = scopeJson,
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions),
            CreatedAt = now.ToUnixTimeMilliseconds(),
            CreatedBy = actor.PrincipalId,
            IdempotencyKey = idempotencyKey,
        };

    /// <summary>
    /// Negative revisions are clamped to zero, so an expected revision of -1 is reported as 0.
    /// </summary>
    private static ProjectIntelligenceClaimCorrectionResult CorrectionFailure(string code, long revision)
        => new(false, code, Math.Max(0L, revision), false, null, [], null, null, null, null, null, null, null, "client_submitted_unverified", null, null);

    private static ProjectIntelligenceClaimCorrectionResult CorrectionInvalid(long revision, IReadOnlyList<ProjectIntelligenceValidationIssue> issues)
        => new(false, "validation_failed", Math.Max(0L, revision), false, null, [], null, null, null, null, null, null, null, "client_submitted_unverified", null, issues);

    /// <summary>
    /// Stores the result with Replayed false and Record null, so a replay re-reads the record from
    /// the revisions table. Results over 65536 UTF-8 bytes throw, and SaveChangesAsync also commits
    /// any other pending changes tracked by this context.
    /// </summary>
    private static async Task SaveCorrectionReceiptAsync(CellDbContext context, string accountId, string projectId, string idempotencyKey, string requestDigest, ProjectIntelligenceClaimCorrectionResult result, CancellationToken cancellationToken)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string resultJson = JsonSerializer.Serialize(result with { Replayed = false, Record = null }, JsonOptions);
        if (Encoding.UTF8.GetByteCount(resultJson) > 65536) throw new InvalidDataException("The correction idempotency result exceeds the receipt storage limit.");
        context.ProjectIntelligenceIdempotencyReceipts.Add(new CellProjectIntelligenceIdempotencyReceipt { Id = "piop_" + Guid.NewGuid().ToString("N"), AccountId = accountId, ProjectId = projectId, IdempotencyKey = idempotencyKey, RequestDigest = requestDigest, Status = result.Code, ResultJson = resultJson, CreatedAt = now, UpdatedAt = now });
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For an accepted receipt, the successor claim revision must exist with the saved claim id,
    /// the saved revision and the receipt's idempotency key; otherwise the receipt is treated as
    /// corrupt and throws.
    /// </summary>
    private async Task<ProjectIntelligenceClaimCorrectionResult> ReplayCorrectionAsync(CellDbContext context, CellProjectIntelligenceIdempotencyReceipt receipt, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(receipt.ResultJson)) throw new InvalidDataException("Project intelligence correction receipt has no result.");
        ProjectIntelligenceClaimCorrectionResult saved = JsonSerializer.Deserialize<ProjectIntelligenceClaimCorrectionResult>(receipt.ResultJson, JsonOptions) ?? throw new InvalidDataException("Project intelligence correction result is invalid.");
        ProjectIntelligenceRecordRevisionView? record = null;
        if (saved.Ok)
        {
            if (string.IsNullOrWhiteSpace(saved.SuccessorClaimId)) throw new InvalidDataException("Accepted correction receipt has no successor claim identity.");
            CellProjectIntelligenceRecordRevision successor = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(revision => revision.AccountId == receipt.AccountId && revision.ProjectId == receipt.ProjectId && revision.RecordKind == "claim" && revision.RecordId == saved.SuccessorClaimId && revision.Revision == saved.Revision && revision.IdempotencyKey == receipt.IdempotencyKey, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("Accepted correction receipt has no matching successor claim revision.");
            record = Map(successor);
        }
        return saved with { Replayed = true, Record = record };
    }

    /// <summary>
    /// Runs in a fresh context. An existing receipt with a matching digest is replayed. A receipt
    /// with a different digest yields idempotency_key_reused at the current revision, or 0 when the
    /// claim is gone.
    /// </summary>
    private async Task<ProjectIntelligenceClaimCorrectionResult?> ResolveCorrectionRaceAsync(string accountId, string projectId, string claimId, ProjectIntelligenceClaimCorrectionRequest request, string requestDigest, CancellationToken cancellationToken)
    {
        CellDbContext checkContext = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CellProjectIntelligenceIdempotencyReceipt? receipt = await checkContext.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(item => item.AccountId == accountId && item.ProjectId == projectId && item.IdempotencyKey == request.IdempotencyKey, cancellationToken).ConfigureAwait(false);
            if (receipt is not null)
                return string.Equals(receipt.RequestDigest, requestDigest, StringComparison.Ordinal)
                    ? await ReplayCorrectionAsync(checkContext, receipt, cancellationToken).ConfigureAwait(false)
                    : CorrectionFailure("idempotency_key_reused", (await CurrentClaimRevisionAsync(checkContext, accountId, projectId, claimId, cancellationToken).ConfigureAwait(false)).GetValueOrDefault());
            long? currentRevision = await CurrentClaimRevisionAsync(checkContext, accountId, projectId, claimId, cancellationToken).ConfigureAwait(false);
            // With no receipt, a moved revision becomes revision_conflict. Null means nothing
            // explains the race: either the claim is missing or it is still at the expected
            // revision.
            return currentRevision.HasValue && currentRevision.Value != request.ExpectedRevision ? CorrectionFailure("revision_conflict", currentRevision.Value) : null;
        }
        finally { await checkContext.DisposeAsync(); }
    }

    /// <summary>
    /// Database errors during the check and an inconclusive check both end as
    /// concurrent_write_retry at the expected revision.
    /// </summary>
    private async Task<ProjectIntelligenceClaimCorrectionResult> ResolveCorrectionRaceOrRetryAsync(string accountId, string projectId, string claimId, ProjectIntelligenceClaimCorrectionRequest request, string requestDigest, CancellationToken cancellationToken)
    {
        try
        {
            ProjectIntelligenceClaimCorrectionResult? resolved = await ResolveCorrectionRaceAsync(accountId, projectId, claimId, request, requestDigest, cancellationToken).ConfigureAwait(false);
            if (resolved is not null) return resolved;
        }
        catch (DbUpdateException) { }
        catch (DbException) { }
        return CorrectionFailure("concurrent_write_retry", request.ExpectedRevision);
    }

    /// <summary>
    /// Unlike the other queries here, this one is tracked, so changes to the returned row are saved
    /// by the same context.
    /// </summary>
    private static async Task<CellProjectIntelligenceRecordRevision?> CurrentClaimRowAsync(CellDbContext context, string accountId, string projectId, string claimId, CancellationToken cancellationToken)
        => await context.ProjectIntelligenceRevisions.SingleOrDefaultAsync(row => row.AccountId == accountId && row.ProjectId == projectId && row.RecordKind == "claim" && row.RecordId == claimId && row.IsCurrent, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Projects only the revision number and returns null when the claim has no current row.
    /// </summary>
    private static async Task<long?> CurrentClaimRevisionAsync(CellDbContext context, string accountId, string projectId, string claimId, CancellationToken cancellationToken)
        => await context.ProjectIntelligenceRevisions.AsNoTracking().Where(row => row.AccountId == accountId && row.ProjectId == projectId && row.RecordKind == "claim" && row.RecordId == claimId && row.IsCurrent).Select(row => (long?)row.Revision).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
}
