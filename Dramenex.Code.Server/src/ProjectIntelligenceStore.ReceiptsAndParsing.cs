/*
 * Reads the current revision rows of project intelligence records, turns them into views, stores
 * idempotency receipts, and sorts out writes that collided with another writer. Incoming payloads
 * are rewritten as canonical JSON and hashed, together with the transition header, into a request
 * digest; a receipt keyed by account, project and idempotency key stores that digest with the
 * write result. ResolveConcurrentWriteAsync rolls back the caller's transaction, then rereads the
 * receipt and the current revision to choose between replay, key reuse, revision conflict or no
 * conflict. ParseRevision picks a contract type by record kind, deserializes and validates the
 * payload, and reports failures as validation issues instead of exceptions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Tracked lookup of the one row flagged IsCurrent for this account, project, kind and record
    /// id, so the caller can change it and save. SingleOrDefaultAsync throws if more than one
    /// current row matches, so this depends on at most one current row per key.
    /// </summary>
    private static async Task<CellProjectIntelligenceRecordRevision?> CurrentRowAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string recordKind,
        string recordId,
        CancellationToken cancellationToken) =>
        await context.ProjectIntelligenceRevisions.SingleOrDefaultAsync(
            row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.RecordKind == recordKind
                && row.RecordId == recordId
                && row.IsCurrent,
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Same query as CurrentRowAsync but untracked. ResolveConcurrentWriteAsync uses it after
    /// clearing the change tracker, so the row it returns is never saved by a later SaveChanges.
    /// </summary>
    private static async Task<CellProjectIntelligenceRecordRevision?> CurrentRevisionAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string recordKind,
        string recordId,
        CancellationToken cancellationToken) =>
        await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.RecordKind == recordKind
                && row.RecordId == recordId
                && row.IsCurrent,
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The project must belong to the given account; a matching id under another account gives
    /// false.
    /// </summary>
    private static async Task<bool> ProjectExistsAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        CancellationToken cancellationToken) =>
        await context.Projects.AsNoTracking().AnyAsync(
            project => project.AccountId == accountId && project.Id == projectId,
            cancellationToken).ConfigureAwait(false);

    private static ProjectIntelligenceRecordRevisionView Map(CellProjectIntelligenceRecordRevision row)
    {
        // A stored ScopeJson of "null" deserializes to null and is turned into an
        // InvalidDataException rather than a view with no scope.
        var scope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions)
            ?? throw new InvalidDataException("Stored project intelligence scope is empty.");
        using var document = JsonDocument.Parse(row.PayloadJson);
        // The payload is cloned because the JsonDocument is disposed when the method returns, and
        // an uncloned RootElement would stop being valid. CreatedAt is stored as Unix milliseconds
        // and converted back here.
        return new ProjectIntelligenceRecordRevisionView(
            row.AccountId,
            row.ProjectId,
            row.RecordKind,
            row.RecordId,
            row.Revision,
            row.PredecessorRevision,
            scope,
            document.RootElement.Clone(),
            row.IsCurrent,
            DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt),
            row.CreatedBy);
    }

    /// <summary>
    /// The receipt id is "piop_" followed by the GUID as 32 hex digits without hyphens. ResultJson
    /// drops the record body and stores Replayed as false, whatever the live result held.
    /// </summary>
    private static CellProjectIntelligenceIdempotencyReceipt CreateReceipt(
        string accountId,
        string projectId,
        string idempotencyKey,
        string digest,
        ProjectIntelligenceWriteResult result,
        long now) => new()
    {
        Id = "piop_" + Guid.NewGuid().ToString("N"),
        AccountId = accountId,
        ProjectId = projectId,
        IdempotencyKey = idempotencyKey,
        RequestDigest = digest,
        Status = result.Code,
        ResultJson = JsonSerializer.Serialize(result with { Record = null, Replayed = false }, JsonOptions),
        CreatedAt = now,
        UpdatedAt = now
    };

    private static async Task SaveReceiptAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string idempotencyKey,
        string requestDigest,
        ProjectIntelligenceWriteResult result,
        CancellationToken cancellationToken)
    {
        // Unix milliseconds, the same unit Map converts CreatedAt back from.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        context.ProjectIntelligenceIdempotencyReceipts.Add(CreateReceipt(
            accountId,
            projectId,
            idempotencyKey,
            requestDigest,
            result,
            now));
        // Saves every pending change on the context, not only the receipt just added.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ProjectIntelligenceWriteResult?> ResolveConcurrentWriteAsync(
        CellDbContext context,
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction,
        string accountId,
        string projectId,
        ProjectIntelligenceRevisionTransition transition,
        string idempotencyKey,
        string requestDigest,
        CancellationToken cancellationToken)
    {
        // The transaction is rolled back and disposed before any query runs, so the reads below
        // see committed state outside it.
        await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        await transaction.DisposeAsync().ConfigureAwait(false);
        // Detaches every tracked entity, so leftovers from the failed write are not sent again by
        // a later SaveChanges.
        context.ChangeTracker.Clear();

        var receipt = await context.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(
            item => item.AccountId == accountId
                && item.ProjectId == projectId
                && item.IdempotencyKey == idempotencyKey,
            cancellationToken).ConfigureAwait(false);
        var current = await CurrentRevisionAsync(
            context,
            accountId,
            projectId,
            transition.RecordKind,
            transition.RecordId,
            cancellationToken).ConfigureAwait(false);
        // A record with no current row counts as revision 0.
        var actualRevision = current?.Revision ?? 0;
        if (receipt is not null)
        {
            // With the same key and the same digest, the stored result is replayed. With the same
            // key but a different digest, the result is idempotency_key_reused carrying the
            // current revision.
            return string.Equals(receipt.RequestDigest, requestDigest, StringComparison.Ordinal)
                ? await ReplayAsync(context, receipt, cancellationToken).ConfigureAwait(false)
                : new ProjectIntelligenceWriteResult(
                    false,
                    "idempotency_key_reused",
                    actualRevision,
                    (string?)null,
                    false);
        }

        // With no receipt, null means the current revision still equals ExpectedRevision. For
        // example, expected 3 and current 3 gives null, while current 4 gives revision_conflict
        // with 4. Expected 0 with no current row also gives null.
        return actualRevision == transition.ExpectedRevision
            ? null
            : new ProjectIntelligenceWriteResult(false, "revision_conflict", actualRevision, (string?)null, false);
    }

    private static string DigestRequest(
        ProjectIntelligenceRevisionTransition transition,
        string canonicalPayload)
    {
        // The transition header is serialized with JsonOptions, so its property order comes from
        // the serializer, while the payload part is already key-sorted. The newline separates the
        // two parts before hashing.
        var header = JsonSerializer.Serialize(transition, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(header + "\n" + canonicalPayload);
        // SHA-256 as lowercase hex, always 64 characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Utf8JsonWriter's default options write compact output without indentation, so whitespace in
    /// the original payload does not change the result.
    /// </summary>
    private static string CanonicalJson(JsonElement element)
    {
        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);
        WriteCanonical(element, writer);
        // ToArray is read before the writer is disposed, so without Flush, buffered bytes could be
        // missing from the string.
        writer.Flush();
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static void WriteCanonical(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var properties = element.EnumerateObject().ToArray();
                // JsonElement keeps repeated names, so {"a":1,"a":2} would reach this point as two
                // properties. It is rejected with a JsonException rather than written twice in
                // sorted output.
                if (properties.Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length)
                    throw new JsonException("JSON objects with duplicate property names are not accepted.");
                // Ordinal sorting compares UTF-16 code units, so "B" sorts before "a". Key order
                // in the input therefore never changes the canonical text.
                foreach (var property in properties.OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(property.Value, writer);
                }
                writer.WriteEndObject();
                break;
            // Array order is meaningful and is kept; only the elements are canonicalized,
            // recursively.
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteCanonical(item, writer);
                writer.WriteEndArray();
                break;
            default:
                // Strings, numbers, booleans and null are written through JsonElement.WriteTo.
                // Number text is not normalized, so 1 and 1.0 give different canonical JSON and
                // different digests.
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Returns null after adding at least one issue when the kind is unknown or the payload cannot
    /// be read. Kinds mapped to the single-argument Parse carry no validation issues of their own.
    /// </summary>
    private static ParsedRevision? ParseRevision(
        string recordKind,
        JsonElement payload,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        try
        {
            return recordKind switch
            {
                "workbench_spend" => Parse<ProjectIntelligenceWorkbenchSpendRevision>(
                    payload,
                    ProjectIntelligenceWorkbenchValidation.Validate),
                "workbench_plan" => Parse<ProjectIntelligenceWorkbenchPlanRevision>(
                    payload,
                    ProjectIntelligenceWorkbenchValidation.Validate),
                "source" => Parse<ProjectIntelligenceSourceRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "evidence" => Parse<ProjectIntelligenceEvidenceRevision>(payload),
                "claim" => Parse<ProjectIntelligenceClaimRevision>(payload),
                "decision" => Parse<ProjectIntelligenceDecisionRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "rule" => Parse<ProjectIntelligenceRuleRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "work_item" => Parse<ProjectIntelligenceWorkItemRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "work_step" => Parse<ProjectIntelligenceWorkStepRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "area" => Parse<ProjectIntelligenceAreaRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "feature" => Parse<ProjectIntelligenceFeatureRevision>(payload),
                "project_metadata" => Parse<ProjectIntelligenceProjectMetadata>(
                    payload,
                    ProjectIntelligenceProjectStateValidation.Validate),
                "release" => Parse<ProjectIntelligenceRelease>(
                    payload,
                    ProjectIntelligenceProjectStateValidation.Validate),
                "release_relation" => Parse<ProjectIntelligenceReleaseRelation>(
                    payload,
                    ProjectIntelligenceProjectStateValidation.Validate),
                "mapping_run" => Parse<ProjectIntelligenceMappingRunRevision>(payload),
                "mapping_stage" => Parse<ProjectIntelligenceMappingStageRevision>(payload),
                "mapping_coverage" => Parse<ProjectIntelligenceMappingCoverageRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "clarification" => Parse<ProjectIntelligenceClarificationRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "clarification_answer" => Parse<ProjectIntelligenceClarificationAnswerRevision>(payload),
                "review_finding" => Parse<ProjectIntelligenceReviewFindingRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                "mapping_draft" => Parse<ProjectIntelligenceBaselineDraftRevision>(
                    payload,
                    ProjectIntelligenceValidation.Validate),
                _ => Unsupported(recordKind, issues)
            };
        }
        catch (JsonException)
        {
            // Covers deserialization failures, including a payload of literal null, which Parse
            // turns into a JsonException.
            AddIssue(issues, "invalid_record_payload", "payload", $"The payload does not match the '{recordKind}' record contract.");
            return null;
        }
        catch (NullReferenceException)
        {
            // A NullReferenceException raised while reading or validating a payload with absent
            // nested values is reported as an issue instead of escaping.
            AddIssue(issues, "invalid_record_payload", "payload", $"The '{recordKind}' payload contains a missing nested value.");
            return null;
        }
    }

    private static ParsedRevision? Parse<T>(
        JsonElement payload,
        Func<T, ProjectIntelligenceValidationResult> validate)
    {
        // The element is round-tripped through its raw text so the typed deserializer uses
        // JsonOptions. A null result, for example from a "null" payload, is thrown as a
        // JsonException for ParseRevision to catch.
        var record = JsonSerializer.Deserialize<T>(payload.GetRawText(), JsonOptions)
            ?? throw new JsonException("Payload is empty.");
        // Record id, revision, predecessor and scope are taken from the typed record, not from the
        // request envelope.
        var identity = Identity(record!);
        return new ParsedRevision(
            identity.RecordId,
            identity.Revision,
            identity.Predecessor,
            identity.Scope,
            record,
            validate(record).Issues);
    }

    /// <summary>
    /// Variant for kinds with no validator: the parsed revision always carries an empty issue list.
    /// </summary>
    private static ParsedRevision? Parse<T>(JsonElement payload)
    {
        var record = JsonSerializer.Deserialize<T>(payload.GetRawText(), JsonOptions)
            ?? throw new JsonException("Payload is empty.");
        var identity = Identity(record!);
        return new ParsedRevision(
            identity.RecordId,
            identity.Revision,
            identity.Predecessor,
            identity.Scope,
            record,
            []);
    }

    private static ParsedRevision? Unsupported(
        string recordKind,
        ICollection<ProjectIntelligenceValidationIssue> issues)
    {
        // Reported on the recordKind field. Returning null gives the caller the same shape as a
        // parse failure: null plus issues.
        AddIssue(issues, "unsupported_record_kind", "recordKind", $"Record kind '{recordKind}' is not supported by this contract version.");
        return null;
    }
}
