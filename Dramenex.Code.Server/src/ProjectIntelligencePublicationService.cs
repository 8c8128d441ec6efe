/*
 * Publishes project-intelligence manifests as revisioned rows, returns the current manifest, and
 * prepares and re-renders a Markdown knowledge artifact built from claim revisions. PublishAsync
 * runs structural checks first, then serializes and hashes the manifest. Inside one database
 * transaction it checks the idempotency receipt, the optimistic revision chain and the stored
 * record inventory, then retires the old manifest head, inserts the new one, stages a domain event
 * and writes a receipt. ResolvePublicationRaceAsync rereads committed state on a fresh context
 * when the lock call or the save fails, turning the outcome into a replay, a key-reuse answer or a
 * revision conflict. PrepareSetAsync and GetArtifactAsync share RenderPublicationClaims and
 * ArtifactDigest, so an artifact is returned only when its re-rendered text hashes to the digest
 * pinned in the stored manifest.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.CodeAgent.Security;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligencePublicationService
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads) are shared by every serialize and
    /// deserialize call here. The request digest, the stored scope text and the rendered artifact
    /// all come from this serializer, so changing these options changes the digests produced for
    /// identical input.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web);
    /// <summary>
    /// Each operation creates and disposes its own context from this factory. Race resolution opens
    /// a second context, which reads outside the failed transaction.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _factory;

    /// <summary>
    /// RecordKind value that marks manifest rows in the same revision table that holds claims,
    /// decisions and rules; the inventory queries exclude rows by this value.
    /// </summary>
    private const string ManifestRecordKind = "publication_manifest";
    private const string PublicationEventType =
        "dramenex.project.intelligence.publication.published";
    private const string Producer = "dramenex.code.server";
    /// <summary>
    /// Cap on non-manifest revision rows loaded for validation; a project above it is refused
    /// rather than partially checked.
    /// </summary>
    private const int MaxInventoryRows = 20000;
    /// <summary>
    /// UTF-8 byte cap applied both to the serialized request manifest and to the rendered Markdown
    /// artifact.
    /// </summary>
    private const int MaxManifestBytes = 60000;

    public ProjectIntelligencePublicationService(
        IDbContextFactory<CellDbContext> contextFactory)
    {
        _factory = contextFactory;
    }

    /// <summary>
    /// Validation, conflict and idempotency outcomes come back as a result value. Cheap checks run
    /// before any database access, then project existence, then the transaction, lock, receipt
    /// lookup, revision check and inventory validation. All writes happen at the end, so a
    /// rejection before the commit leaves nothing committed.
    /// </summary>
    public async Task<ProjectIntelligencePublicationResult> PublishAsync(
        AuthorizedAccountContext actor,
        ProjectIntelligencePublicationManifest manifest,
        string idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(manifest);
        // When Scope is null, the project resource is demanded with an empty project id; the
        // missing scope is also reported below as scope_required.
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(
            actor.AccountId,
            manifest.Scope?.ProjectId ?? string.Empty));

        // Null collections become empty arrays and null entries are dropped, so the shared
        // validator never sees null references. The dropped entries are reported separately below
        // by checking these raw arrays.
        var records = manifest.Records ?? [];
        var artifacts = manifest.Artifacts ?? [];
        var normalized = manifest with
        {
            Records = records.Where(reference => reference is not null)
                .ToArray(),
            Artifacts = artifacts.Where(artifact => artifact is not null)
                .ToArray()
        };
        // Issues from the shared validator start the list; the service's own checks are appended
        // so one response reports every structural problem.
        var issues = ProjectIntelligenceValidation
            .Validate(normalized).Issues.ToList();
        // Checked on the unfiltered array, because the normalized copy no longer contains the
        // nulls.
        if (records.Any(reference => reference is null))
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "publication_record_reference_required", "records",
                "A publication record reference is required."));
        }
        if (artifacts.Any(artifact => artifact is null))
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "publication_artifact_required", "artifacts",
                "A publication artifact is required."));
        }
        if (manifest.Scope is null)
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "scope_required", "scope",
                "Account and project scope are required."));
        }
        // The account and principal checks run after the resource demand. A blank principal is
        // refused because it becomes CreatedBy on the stored revision.
        if (string.IsNullOrWhiteSpace(actor.AccountId))
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "account_required", "scope/accountId",
                "An authorized account context is required."));
        }
        if (string.IsNullOrWhiteSpace(actor.PrincipalId))
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "principal_required", "createdBy",
                "An authorized principal is required to record publication authorship."));
        }
        // Runs only when Scope exists, so a null scope yields scope_required alone. The ordinal
        // comparison means an account id differing only in letter case is a mismatch.
        if (manifest.Scope is not null &&
            (!string.Equals(manifest.Scope.AccountId, actor.AccountId,
                StringComparison.Ordinal) ||
             string.IsNullOrWhiteSpace(manifest.Scope.ProjectId)))
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "scope_mismatch", "scope",
                "The manifest scope must match the authorized account and name a project."));
        }
        // Length counts UTF-16 chars: 200 passes, 201 fails, and null, empty or whitespace-only
        // keys fail.
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length > 200)
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "invalid_idempotency_key", "idempotencyKey",
                "An idempotency key of 1 to 200 characters is required."));
        }
        // A null ManifestId is not caught by this pattern; only an over-long one is reported here.
        if (manifest.ManifestId is { Length: > 200 })
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "manifest_id_too_long", "manifestId",
                "The manifest ID cannot exceed 200 characters."));
        }
        // Invalid clamps the echoed revision to at least 0.
        if (issues.Count > 0)
            return Invalid(manifest.Revision, issues);

        // The scope_required check above means this throw is not reached; it gives the rest of the
        // method a non-null local.
        var scope = manifest.Scope ??
            throw new InvalidOperationException(
                "Validated publication scope is required.");
        string requestDocument;
        string digest;
        try
        {
            // The original manifest, not the normalized copy, is serialized, so null entries
            // remain in the text. This text is both the stored payload and the digest input, so a
            // replay is compared against the serialized request.
            requestDocument = JsonSerializer.Serialize(manifest, JsonOptions);
            if (Encoding.UTF8.GetByteCount(requestDocument) > MaxManifestBytes)
            {
                return Invalid(manifest.Revision,
                [
                    new ProjectIntelligenceValidationIssue(
                        "publication_manifest_too_large", "manifest",
                        $"The manifest exceeds {MaxManifestBytes} UTF-8 bytes.")
                ]);
            }
            // Lowercase hex SHA-256 of the serialized text, 64 characters. A retry with the same
            // key whose serialization is byte-identical produces the same digest and is replayed.
            digest = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(requestDocument)))
                .ToLowerInvariant();
        }
        catch (JsonException)
        {
            return Invalid(manifest.Revision,
            [
                new ProjectIntelligenceValidationIssue(
                    "invalid_publication_manifest", "manifest",
                    "The manifest could not be serialized as JSON.")
            ]);
        }

        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Existence is checked without tracking and before the transaction opens, so a missing
        // project returns project_not_found without starting a transaction.
        if (!await context.Projects.AsNoTracking().AnyAsync(row =>
            row.AccountId == actor.AccountId && row.Id == scope.ProjectId,
            cancellationToken))
        {
            return new ProjectIntelligencePublicationResult(false,
                "project_not_found", manifest.Revision);
        }
        // From here to the commit everything shares one transaction, so the head change, new row,
        // staged event and receipt are committed or rolled back together.
        await using var transaction = await context.Database
            .BeginTransactionAsync(cancellationToken);
        // Runs inside the transaction before the account lock; any exception it raises propagates
        // out of this method.
        await ProjectIntelligenceWorkflowWriteFence.DemandAsync(context,
            actor, scope.ProjectId, cancellationToken);
        try
        {
            // If the lock call fails with a DbException, a fresh context decides whether a
            // concurrent publish explains it. A matching receipt replays, a mismatched one is
            // idempotency_key_reused, and a broken revision chain is revision_conflict. If none
            // applies, null comes back and the original exception is rethrown.
            await DomainEventOutbox.AcquireAccountLockAsync(
                context, actor.AccountId, cancellationToken);
        }
        catch (DbException)
        {
            var raced = await ResolvePublicationRaceAsync(_factory,
                actor.AccountId, manifest, idempotencyKey, digest,
                true, cancellationToken);
            if (raced is not null)
                return raced;
            throw;
        }

        // Looked up after the account lock call, so a receipt committed by a publish that held the
        // lock first is visible here.
        var existingReceipt = await context.ProjectIntelligenceIdempotencyReceipts
            .AsNoTracking().SingleOrDefaultAsync(row =>
                row.AccountId == actor.AccountId &&
                row.ProjectId == scope.ProjectId &&
                row.IdempotencyKey == idempotencyKey, cancellationToken);
        // Same key with a different digest is refused. Same key and same digest returns the stored
        // result, marked Replayed, without writing anything.
        if (existingReceipt is not null)
        {
            return !string.Equals(existingReceipt.RequestDigest, digest,
                StringComparison.Ordinal)
                ? new ProjectIntelligencePublicationResult(false,
                    "idempotency_key_reused", manifest.Revision)
                : Replay(existingReceipt);
        }

        // The head is the IsCurrent manifest row for this ManifestId; SingleOrDefault throws if
        // more than one row is marked current.
        var manifestHead = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId &&
                row.ProjectId == scope.ProjectId &&
                row.RecordKind == ManifestRecordKind &&
                row.RecordId == manifest.ManifestId &&
                row.IsCurrent)
            .SingleOrDefaultAsync(cancellationToken);
        // Optimistic chain check. With no head, the manifest must be revision 1 with a null
        // predecessor. With the head at 3, it must be revision 4 with predecessor 3. Any other
        // pair returns revision_conflict carrying the current revision.
        var currentRevision = manifestHead?.Revision ?? 0;
        if (manifest.Revision != currentRevision + 1 ||
            manifest.PredecessorRevision !=
                (currentRevision == 0 ? null : currentRevision))
        {
            return new ProjectIntelligencePublicationResult(false,
                "revision_conflict", currentRevision);
        }

        // Counted first, so an oversize inventory is refused before any rows are loaded. The count
        // is also what BuildInventory receives as the inventory's knowledge revision.
        var inventoryCount = await context.ProjectIntelligenceRevisions
            .AsNoTracking().Where(row =>
                row.AccountId == actor.AccountId &&
                row.ProjectId == scope.ProjectId &&
                row.RecordKind != ManifestRecordKind)
            .LongCountAsync(cancellationToken);
        // Exactly 20000 rows still passes; 20001 is refused, reporting the current manifest
        // revision.
        if (inventoryCount > MaxInventoryRows)
        {
            return Invalid(currentRevision,
            [
                new ProjectIntelligenceValidationIssue(
                    "publication_inventory_too_large", "inventory",
                    $"The project inventory exceeds the {MaxInventoryRows} revision limit.")
            ]);
        }
        // Ordering by kind, then id, then revision gives each row a fixed index, used in issue
        // paths such as inventory/revisions/5. Take(limit + 1) bounds the load even if rows were
        // added after the count.
        var inventoryRows = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId &&
                row.ProjectId == scope.ProjectId &&
                row.RecordKind != ManifestRecordKind)
            .OrderBy(row => row.RecordKind).ThenBy(row => row.RecordId)
            .ThenBy(row => row.Revision)
            .Take(MaxInventoryRows + 1)
            .ToListAsync(cancellationToken);
        // Inventory problems, manifest-against-inventory issues and publishability checks all go
        // into one list, so a single response reports all of them.
        var inventory = BuildInventory(inventoryRows,
            inventoryCount, issues);
        issues.AddRange(ProjectIntelligenceValidation
            .Validate(manifest, inventory).Issues);
        ValidatePublishableRecords(manifest, inventoryRows, issues);
        if (issues.Count > 0)
        {
            // A stale-record or snapshot-mismatch issue anywhere in the list turns the whole
            // answer into revision_conflict with every issue attached; otherwise the answer is
            // validation_failed.
            return issues.Any(issue =>
                    issue.Code is "publication_record_stale"
                        or "publication_inventory_snapshot_mismatch")
                ? new ProjectIntelligencePublicationResult(false,
                    "revision_conflict", currentRevision, null, false,
                    null, issues)
                : Invalid(currentRevision, issues);
        }

        // One millisecond timestamp is reused for the manifest row, the event's OccurredAt and the
        // receipt, so all three carry the same time.
        var now = DateTimeOffset.UtcNow;
        var updatedAt = now.ToUnixTimeMilliseconds();
        // The previous head is loaded with tracking, cleared and saved before the new current row
        // is added, so no save sees two current rows for this manifest. The save stays inside the
        // open transaction.
        if (manifestHead is not null)
        {
            var predecessor = await context.ProjectIntelligenceRevisions
                .SingleAsync(row => row.Id == manifestHead.Id,
                    cancellationToken);
            predecessor.IsCurrent = false;
            await context.SaveChangesAsync(cancellationToken);
        }
        // New head row. PayloadJson is the exact serialized request whose digest goes into the
        // receipt, and the idempotency key is kept on the row as well.
        context.ProjectIntelligenceRevisions.Add(new CellProjectIntelligenceRecordRevision
        {
            Id = "pirev_" + Guid.NewGuid().ToString("N"),
            AccountId = actor.AccountId,
            ProjectId = scope.ProjectId,
            RecordKind = ManifestRecordKind,
            RecordId = manifest.ManifestId,
            Revision = manifest.Revision,
            PredecessorRevision = manifest.PredecessorRevision,
            IsCurrent = true,
            ScopeJson = JsonSerializer.Serialize(scope, JsonOptions),
            PayloadJson = requestDocument,
            CreatedAt = updatedAt,
            CreatedBy = actor.PrincipalId,
            IdempotencyKey = idempotencyKey
        });
        // Staged through the same context inside the open transaction. The event payload carries
        // only identifiers and revisions, not records or artifacts.
        var domainEvent = await DomainEventOutbox.StageAsync(context,
            new DomainEventStageRequest(actor.AccountId,
                PublicationEventType, ManifestRecordKind,
                manifest.ManifestId, Producer,
                JsonSerializer.Serialize(new
                {
                    projectId = manifest.Scope.ProjectId,
                    manifestId = manifest.ManifestId,
                    revision = manifest.Revision,
                    predecessorRevision = manifest.PredecessorRevision,
                    knowledgeRevision = manifest.KnowledgeRevision
                }, JsonOptions),
                IdempotencyKey: idempotencyKey,
                OccurredAt: updatedAt), cancellationToken);
        // The accepted result embeds the full manifest and the event id; this object is what later
        // replays deserialize and return.
        var result = new ProjectIntelligencePublicationResult(true,
            "accepted", manifest.Revision, domainEvent.Id, false, manifest);
        var resultDocument = JsonSerializer.Serialize(result, JsonOptions);
        // 65,536 UTF-8 bytes is the receipt storage limit named in the message. The check runs
        // before the receipt is added, and returning here leaves the transaction uncommitted.
        if (Encoding.UTF8.GetByteCount(resultDocument) > 65_536)
        {
            return Invalid(currentRevision,
            [
                new ProjectIntelligenceValidationIssue(
                    "publication_receipt_too_large", "manifest",
                    "The publication result exceeds the idempotency receipt storage limit.")
            ]);
        }
        context.ProjectIntelligenceIdempotencyReceipts.Add(new CellProjectIntelligenceIdempotencyReceipt
        {
            Id = "piop_" + Guid.NewGuid().ToString("N"),
            AccountId = actor.AccountId,
            ProjectId = manifest.Scope.ProjectId,
            IdempotencyKey = idempotencyKey,
            RequestDigest = digest,
            Status = "accepted",
            ResultJson = resultDocument,
            CreatedAt = updatedAt,
            UpdatedAt = updatedAt
        });
        // The receipt and the new head are saved together, then the commit makes the whole
        // publication visible at once.
        try
        {
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return result;
        }
        catch (DbUpdateException)
        {
            await transaction.RollbackAsync(cancellationToken);
            return await ResolvePublicationRaceAsync(_factory,
                actor.AccountId, manifest, idempotencyKey, digest,
                false, cancellationToken) ??
                new ProjectIntelligencePublicationResult(false,
                    "revision_conflict", 0);
        }
    }

    /// <summary>
    /// Reads the committed head revision and the receipt for this key on a new context, so the
    /// answer reflects what a competing request left behind. A receipt takes priority: the same
    /// digest replays, a different digest is idempotency_key_reused. Without a receipt, the
    /// manifest's revision pair is rechecked against the head. When onlyIfActuallyConflicting is
    /// true and the pair still fits, null tells the caller the failure had another cause.
    /// </summary>
    private static async Task<ProjectIntelligencePublicationResult?> ResolvePublicationRaceAsync(
        IDbContextFactory<CellDbContext> contextFactory,
        string accountId,
        ProjectIntelligencePublicationManifest manifest,
        string idempotencyKey,
        string digest,
        bool onlyIfActuallyConflicting,
        CancellationToken cancellationToken)
    {
        await using var checkContext = await contextFactory.CreateDbContextAsync(cancellationToken);
        var racedHead = await checkContext.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == accountId &&
                row.ProjectId == manifest.Scope.ProjectId &&
                row.RecordKind == ManifestRecordKind &&
                row.RecordId == manifest.ManifestId &&
                row.IsCurrent)
            .Select(row => (long?)row.Revision)
            .SingleOrDefaultAsync(cancellationToken);
        var racedReceipt = await checkContext.ProjectIntelligenceIdempotencyReceipts
            .AsNoTracking().SingleOrDefaultAsync(row =>
                row.AccountId == accountId &&
                row.ProjectId == manifest.Scope.ProjectId &&
                row.IdempotencyKey == idempotencyKey, cancellationToken);
        if (racedReceipt is not null)
        {
            return !string.Equals(racedReceipt.RequestDigest, digest,
                StringComparison.Ordinal)
                ? new ProjectIntelligencePublicationResult(false,
                    "idempotency_key_reused", racedHead ?? 0)
                : Replay(racedReceipt);
        }
        var racedRevision = racedHead ?? 0;
        // With no head, racedRevision is 0, so only revision 1 with a null predecessor counts as
        // not conflicting; with head 4, only revision 5 with predecessor 4 fits.
        var actuallyConflicting = manifest.Revision != racedRevision + 1 ||
            manifest.PredecessorRevision != (racedRevision == 0 ? null :
                racedRevision);
        return onlyIfActuallyConflicting && !actuallyConflicting
            ? null
            : new ProjectIntelligencePublicationResult(false,
                "revision_conflict", racedRevision);
    }

    /// <summary>
    /// Returns null, rather than throwing, for a blank identifier, no current row, or a payload
    /// that cannot be deserialized. The authorization demands run before those checks.
    /// </summary>
    public async Task<ProjectIntelligencePublicationManifest?> GetCurrentAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string manifestId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(
            actor.AccountId, projectId));
        if (string.IsNullOrWhiteSpace(actor.AccountId) ||
            string.IsNullOrWhiteSpace(projectId) ||
            string.IsNullOrWhiteSpace(manifestId))
        {
            return null;
        }

        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        // Reads the IsCurrent manifest row; its payload is the request text stored at publish
        // time, nulls included.
        var current = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(item =>
                item.AccountId == actor.AccountId &&
                item.ProjectId == projectId &&
                item.RecordKind == ManifestRecordKind &&
                item.RecordId == manifestId &&
                item.IsCurrent, cancellationToken);
        if (current is null)
            return null;
        try
        {
            // A payload of JSON null also deserializes to null, which is returned as is.
            return JsonSerializer.Deserialize<
                ProjectIntelligencePublicationManifest>(current.PayloadJson,
                    JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the accepted-record view that the shared validator compares the manifest against.
    /// knowledgeRevision is passed straight through, and PublishAsync supplies the row count there.
    /// Every row is added even when invalid, each problem being recorded as an issue keyed by the
    /// row's index, so callers must check the issues before trusting the result.
    /// </summary>
    internal static ProjectIntelligenceAcceptedRecordInventory BuildInventory(
        IReadOnlyList<CellProjectIntelligenceRecordRevision> rows,
        long knowledgeRevision,
        ICollection<ProjectIntelligenceValidationIssue> issues)
    {
        // For each (kind, id), the distinct revisions of rows marked current. Exactly one is
        // required, so zero or two different current revisions trigger the issue below; two
        // current rows sharing one revision collapse to a single entry.
        var currentTargets = rows.Where(row => row.IsCurrent)
            .GroupBy(row => (row.RecordKind, row.RecordId))
            .ToDictionary(group => group.Key,
                group => group.Select(row => row.Revision).Distinct().ToArray());
        var accepted = new List<ProjectIntelligenceAcceptedRecordRevision>(rows.Count);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // Reported for each row of the record, so a record with three revisions and no current
            // row yields three issues.
            if (!currentTargets.TryGetValue((row.RecordKind, row.RecordId),
                out var currentRevisions) || currentRevisions.Length != 1)
            {
                issues.Add(new ProjectIntelligenceValidationIssue(
                    "publication_inventory_current_revision_invalid",
                    $"inventory/revisions/{index}",
                    "Each canonical record must have exactly one authoritative current revision."));
            }
            ProjectIntelligenceScope? scope;
            try
            {
                scope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(
                    row.ScopeJson, JsonOptions);
            }
            catch (JsonException)
            {
                scope = null;
            }
            // A scope that is JSON null or unreadable becomes an issue; the null is still passed
            // into the accepted revision below.
            if (scope is null)
            {
                issues.Add(new ProjectIntelligenceValidationIssue(
                    "publication_inventory_scope_invalid",
                    $"inventory/revisions/{index}/scope",
                    "The stored record scope cannot be read safely."));
            }
            // Status is computed for every row, including non-current ones.
            var status = GetAcceptanceStatus(row.RecordKind,
                row.PayloadJson, issues, index);
            accepted.Add(new ProjectIntelligenceAcceptedRecordRevision(
                row.RecordKind, row.RecordId, row.Revision,
                currentRevisions is { Length: 1 } ? currentRevisions[0] : default,
                scope!, status));
        }
        return new ProjectIntelligenceAcceptedRecordInventory(
            knowledgeRevision, accepted);
    }

    /// <summary>
    /// Only claim, decision and rule payloads are read. Claims and rules use Lifecycle, decisions
    /// use Status, and only the exact value "rejected" maps to rejected. An empty, JSON-null or
    /// unreadable payload records an issue and counts as rejected.
    /// </summary>
    private static string GetAcceptanceStatus(
        string recordKind,
        string payloadJson,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        int index)
    {
        try
        {
            if (recordKind == "claim")
            {
                var claim = JsonSerializer.Deserialize<
                    ProjectIntelligenceClaimRevision>(payloadJson, JsonOptions)
                    ?? throw new JsonException("Stored claim payload is empty.");
                return claim.Lifecycle == "rejected" ? "rejected" : "accepted";
            }
            if (recordKind == "decision")
            {
                var decision = JsonSerializer.Deserialize<
                    ProjectIntelligenceDecisionRevision>(payloadJson, JsonOptions)
                    ?? throw new JsonException("Stored decision payload is empty.");
                return decision.Status == "rejected" ? "rejected" : "accepted";
            }
            if (recordKind == "rule")
            {
                var rule = JsonSerializer.Deserialize<ProjectIntelligenceRuleRevision>(
                    payloadJson, JsonOptions)
                    ?? throw new JsonException("Stored rule payload is empty.");
                return rule.Lifecycle == "rejected" ? "rejected" : "accepted";
            }
            // Any other record kind is accepted without reading its payload.
            return "accepted";
        }
        catch (JsonException)
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "publication_inventory_payload_invalid",
                $"inventory/revisions/{index}/payload",
                "A stored record payload cannot be read safely for acceptance validation."));
            return "rejected";
        }
    }

    /// <summary>
    /// Checks each manifest reference against the stored current revision of that record;
    /// references with no current row are skipped here. Claims and decisions must be active or
    /// rejected. Rules that are rejected are skipped; any other rule must be active and adopted and
    /// cite a current active decision whose scope covers the rule's scope.
    /// </summary>
    private static void ValidatePublishableRecords(
        ProjectIntelligencePublicationManifest manifest,
        IReadOnlyList<CellProjectIntelligenceRecordRevision> rows,
        ICollection<ProjectIntelligenceValidationIssue> issues)
    {
        // ToDictionary throws ArgumentException if two current rows share a kind and id.
        var current = rows.Where(row => row.IsCurrent)
            .ToDictionary(row => (row.RecordKind, row.RecordId));
        // Current decisions indexed by RecordId with ordinal keys, read once so every rule check
        // can look up its decision. An unreadable decision is reported and left out, so any rule
        // citing it later fails the decision lookup.
        var decisions = new Dictionary<string, ProjectIntelligenceDecisionRevision>(
            StringComparer.Ordinal);
        foreach (var row in current.Values.Where(row => row.RecordKind == "decision"))
        {
            try
            {
                var storedDecision = JsonSerializer.Deserialize<ProjectIntelligenceDecisionRevision>(
                    row.PayloadJson, JsonOptions)
                    ?? throw new JsonException("Stored decision payload is empty.");
                decisions.Add(row.RecordId, storedDecision);
            }
            catch (JsonException)
            {
                issues.Add(new ProjectIntelligenceValidationIssue(
                    "publication_inventory_payload_invalid",
                    "inventory/" + row.RecordId + "/payload",
                    "A stored decision payload cannot be read safely for acceptance validation."));
            }
        }
        // The index counts positions in the raw Records array, nulls included, so issue paths such
        // as records/2 point at the request's own entries.
        foreach (var (reference, index) in (manifest.Records ?? [])
            .Select((reference, index) => (reference, index)))
        {
            if (reference is null ||
                !current.TryGetValue((reference.RecordKind, reference.RecordId),
                    out var row))
            {
                continue;
            }
            if (reference.RecordKind == "claim")
            {
                try
                {
                    var claim = JsonSerializer.Deserialize<
                        ProjectIntelligenceClaimRevision>(row.PayloadJson, JsonOptions);
                    // A JSON-null payload also fails here, since null matches neither active nor
                    // rejected.
                    if (claim?.Lifecycle is not "active" and not "rejected")
                    {
                        issues.Add(new ProjectIntelligenceValidationIssue(
                            "publication_record_not_accepted", $"records/{index}",
                            "Only an active current claim revision can enter an accepted publication."));
                    }
                }
                catch (JsonException)
                {
                    issues.Add(new ProjectIntelligenceValidationIssue(
                        "publication_inventory_payload_invalid", $"records/{index}",
                        "The stored claim payload cannot be read safely for acceptance validation."));
                }
            }
            else if (reference.RecordKind == "decision")
            {
                try
                {
                    var decision = JsonSerializer.Deserialize<
                        ProjectIntelligenceDecisionRevision>(row.PayloadJson,
                            JsonOptions);
                    // Same rule as for claims, applied to the decision's Status field.
                    if (decision?.Status is not "active" and not "rejected")
                    {
                        issues.Add(new ProjectIntelligenceValidationIssue(
                            "publication_record_not_accepted", $"records/{index}",
                            "Only an active current decision revision can enter an accepted publication."));
                    }
                }
                catch (JsonException)
                {
                    issues.Add(new ProjectIntelligenceValidationIssue(
                        "publication_inventory_payload_invalid", $"records/{index}",
                        "The stored decision payload cannot be read safely for acceptance validation."));
                }
            }
            else if (reference.RecordKind == "rule")
            {
                try
                {
                    var rule = JsonSerializer.Deserialize<
                        ProjectIntelligenceRuleRevision>(row.PayloadJson, JsonOptions);
                    // A rejected rule is not reported here; continue moves on to the next
                    // reference.
                    if (rule?.Lifecycle == "rejected")
                        continue;
                    // A candidate or inactive rule is reported once and skips the decision lookup.
                    if (rule is null || rule.Lifecycle != "active" ||
                        rule.Authority != "adopted")
                    {
                        issues.Add(new ProjectIntelligenceValidationIssue(
                            "publication_candidate_rule_excluded", $"records/{index}",
                            "Only an active adopted rule with an active supporting decision can enter the instruction publication."));
                        continue;
                    }
                    // A rule citing decision d1 passes only if d1 is a current decision row with
                    // Status active whose scope covers the rule's scope per ScopeSupports.
                    if (string.IsNullOrWhiteSpace(rule.DecisionId) ||
                        !decisions.TryGetValue(rule.DecisionId, out var decision) ||
                        decision.Status != "active" ||
                        !ScopeSupports(decision.Scope, rule.Scope))
                    {
                        issues.Add(new ProjectIntelligenceValidationIssue(
                            "publication_rule_decision_not_accepted", $"records/{index}",
                            "An adopted rule must resolve to a current active decision that covers the rule scope."));
                    }
                }
                catch (JsonException)
                {
                    issues.Add(new ProjectIntelligenceValidationIssue(
                        "publication_inventory_payload_invalid", $"records/{index}",
                        "The stored rule payload cannot be read safely for acceptance validation."));
                }
            }
        }
    }

    /// <summary>
    /// The source covers the target when account and project match exactly and each other source
    /// field is either null, which leaves that field unrestricted, or equal to the target's. A
    /// decision on branch main covers a rule on main but not one on dev; a decision with no branch
    /// covers both. CommitRange is compared with object.Equals, so its equality comes from that
    /// type.
    /// </summary>
    private static bool ScopeSupports(
        ProjectIntelligenceScope? source,
        ProjectIntelligenceScope? target) =>
        source is not null && target is not null &&
        string.Equals(source.AccountId, target.AccountId, StringComparison.Ordinal) &&
        string.Equals(source.ProjectId, target.ProjectId, StringComparison.Ordinal) &&
        (source.RepositoryId is null || string.Equals(source.RepositoryId,
            target.RepositoryId, StringComparison.Ordinal)) &&
        (source.SubprojectId is null || string.Equals(source.SubprojectId,
            target.SubprojectId, StringComparison.Ordinal)) &&
        (source.Branch is null || string.Equals(source.Branch,
            target.Branch, StringComparison.Ordinal)) &&
        (source.CommitRange is null || Equals(source.CommitRange, target.CommitRange)) &&
        (source.Environment is null || string.Equals(source.Environment,
            target.Environment, StringComparison.Ordinal)) &&
        (source.Platform is null || string.Equals(source.Platform,
            target.Platform, StringComparison.Ordinal)) &&
        (source.WorkspaceId is null || string.Equals(source.WorkspaceId,
            target.WorkspaceId, StringComparison.Ordinal));

    /// <summary>
    /// Rebuilds the stored result and sets Replayed. A missing or JSON-null ResultJson yields
    /// idempotency_receipt_unavailable with revision 0, while malformed JSON throws JsonException
    /// to the caller.
    /// </summary>
    private static ProjectIntelligencePublicationResult Replay(
        CellProjectIntelligenceIdempotencyReceipt receipt)
    {
        var stored = receipt.ResultJson is null
            ? null : JsonSerializer.Deserialize<ProjectIntelligencePublicationResult>(
                receipt.ResultJson, JsonOptions);
        return stored is null
            ? new ProjectIntelligencePublicationResult(false,
                "idempotency_receipt_unavailable", 0, null, true)
            : stored with { Replayed = true };
    }

    /// <summary>
    /// validation_failed with the revision clamped at 0, so -3 becomes 0; the event id stays null.
    /// </summary>
    private static ProjectIntelligencePublicationResult Invalid(
        long revision,
        IReadOnlyList<ProjectIntelligenceValidationIssue> issues) =>
        new(false, "validation_failed", Math.Max(0, revision),
            null, Issues: issues);

    /// <summary>
    /// Builds one combined manifest and its Markdown artifact from 1 to 64 claim ids without
    /// writing anything. Each distinct id, in ordinal order, goes through PrepareAsync, and the
    /// first failing preview is returned unchanged.
    /// </summary>
    public async Task<ProjectIntelligencePublicationPreparation> PrepareSetAsync(
        AuthorizedAccountContext actor,
        string projectId,
        IReadOnlyList<string> claimIds,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, long>? expectedClaimRevisions = null)
    {
        // The count limit applies before duplicates are removed, so 65 copies of one id are still
        // refused.
        if (claimIds.Count is < 1 or > 64)
            return new ProjectIntelligencePublicationPreparation("invalid_claim_set");
        var previews = new List<ProjectIntelligencePublicationPreparation>();
        var claims = new List<ProjectIntelligenceClaimRevision>();
        foreach (var id in claimIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var preview = await PrepareAsync(actor, projectId, id, cancellationToken);
            if (!preview.Ok)
                return preview;
            previews.Add(preview);
            // A new context for each claim. The claim reference in the preview pins the exact
            // revision loaded below.
            await using var context = await _factory.CreateDbContextAsync(cancellationToken);
            var reference = preview.Manifest!.Records
                .Single(item => item.RecordKind == "claim");
            // When expected revisions are supplied, each id must be present with exactly the
            // previewed revision; a missing entry counts as changed.
            if (expectedClaimRevisions is not null &&
                (!expectedClaimRevisions.TryGetValue(id, out var expected) ||
                 reference.RecordRevision != expected))
            {
                return new ProjectIntelligencePublicationPreparation(
                    "publication_review_subject_changed");
            }
            // SingleAsync throws if the pinned revision row is absent.
            var row = await context.ProjectIntelligenceRevisions.AsNoTracking()
                .SingleAsync(item => item.AccountId == actor.AccountId &&
                    item.ProjectId == projectId && item.RecordKind == "claim" &&
                    item.RecordId == reference.RecordId &&
                    item.Revision == reference.RecordRevision,
                    cancellationToken);
            claims.Add(JsonSerializer.Deserialize<ProjectIntelligenceClaimRevision>(
                row.PayloadJson, JsonOptions)!);
        }
        var first = previews[0].Manifest!;
        // Every preview must share the first preview's knowledge revision and scope, compared with
        // the scope type's != operator; otherwise the set is refused.
        if (previews.Any(item => item.Manifest!.KnowledgeRevision != first.KnowledgeRevision ||
            item.Manifest.Scope != first.Scope))
        {
            return new ProjectIntelligencePublicationPreparation(
                "publication_snapshot_changed");
        }
        // Records from all previews are merged, with duplicates removed using the reference type's
        // equality, then sorted by kind and id ordinally. Artifacts start empty and are replaced
        // once the content is rendered.
        var manifest = first with
        {
            Records = previews.SelectMany(item => item.Manifest!.Records).Distinct()
                .OrderBy(item => item.RecordKind, StringComparer.Ordinal)
                .ThenBy(item => item.RecordId, StringComparer.Ordinal).ToArray(),
            Artifacts = []
        };
        // This text must match what GetArtifactAsync re-renders later, because its SHA-256 is
        // pinned into the manifest's single artifact entry.
        var content = RenderPublicationClaims(manifest, claims);
        // The rendered artifact has the same byte cap as a published manifest.
        if (Encoding.UTF8.GetByteCount(content) > MaxManifestBytes)
        {
            return new ProjectIntelligencePublicationPreparation(
                "publication_artifact_too_large");
        }
        return new ProjectIntelligencePublicationPreparation("prepared", manifest with
        {
            Artifacts =
            [
                new ProjectIntelligencePublicationArtifact("project-knowledge.md",
                    ArtifactDigest(content), 1, manifest.KnowledgeRevision)
            ]
        }, content);
    }

    /// <summary>
    /// Re-renders the knowledge artifact for the current manifest and returns it only when the text
    /// still hashes to the stored digest. A missing row, a scope mismatch, an unreadable payload or
    /// an unexpected manifest shape yields null.
    /// </summary>
    public async Task<string?> GetArtifactAsync(AuthorizedAccountContext actor, string projectId, string manifestId,
        CancellationToken cancellationToken = default)
    {
        var manifest = await GetCurrentAsync(actor, projectId, manifestId, cancellationToken);
        if (manifest is null)
            return null;
        var claims = manifest.Records.Where(reference => reference.RecordKind == "claim").ToArray();
        // Accepts only manifests shaped like PrepareSetAsync's output: 1 to 64 claim references
        // and one artifact at project-knowledge.md.
        if (claims.Length is < 1 or > 64 || manifest.Artifacts.Count != 1 ||
            manifest.Artifacts[0].RelativePath != "project-knowledge.md")
        {
            return null;
        }
        await using var context = await _factory.CreateDbContextAsync(cancellationToken);
        try
        {
            var values = new List<ProjectIntelligenceClaimRevision>();
            foreach (var reference in claims)
            {
                // Each claim is read at its pinned revision, not the current one, so later claim
                // edits do not change the rendered text.
                var row = await context.ProjectIntelligenceRevisions.AsNoTracking()
                    .SingleOrDefaultAsync(item => item.AccountId == actor.AccountId &&
                        item.ProjectId == projectId &&
                        item.RecordKind == reference.RecordKind &&
                        item.RecordId == reference.RecordId &&
                        item.Revision == reference.RecordRevision, cancellationToken);
                if (row is null)
                    return null;
                var claim = JsonSerializer.Deserialize<ProjectIntelligenceClaimRevision>(
                    row.PayloadJson, JsonOptions);
                // The claim's stored scope must equal both the reference's scope and the manifest
                // scope.
                if (claim is null || claim.Scope != reference.Scope || claim.Scope != manifest.Scope)
                    return null;
                values.Add(claim);
            }
            // Rendering sorts claims by ClaimId, so reading them in manifest order here still
            // reproduces the prepared text.
            var document = RenderPublicationClaims(manifest, values);
            // Both digests come from ArtifactDigest in lowercase hex, so ordinal string equality
            // is the comparison.
            return ArtifactDigest(document) == manifest.Artifacts[0].ContentDigest
                ? document : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the same form as the request digest in
    /// PublishAsync.
    /// </summary>
    private static string ArtifactDigest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Null is treated as empty, the value is passed through SensitiveValueDetector.Redact, CRLF
    /// and lone CR become LF, and every line is indented by four spaces, so Markdown shows it as an
    /// indented code block rather than interpreting it. If redaction leaves "a\r\nb" unchanged, the
    /// result is "    a\n    b".
    /// </summary>
    internal static string LineValue(string? value)
        => "    " + SensitiveValueDetector.Redact(value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Replace("\n", "\n    ", StringComparison.Ordinal);
    /// <summary>
    /// Same transform as LineValue; the single-claim layout uses this one.
    /// </summary>
    internal static string WholeValue(string? value)
        => "    " + SensitiveValueDetector.Redact(value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Replace("\n", "\n    ", StringComparison.Ordinal);

    /// <summary>
    /// One claim uses the Accepted claim layout. Otherwise there is one heading, then each claim's
    /// predicate and value in ClaimId order, then scope, pinned references and knowledge revision.
    /// Ordering by ClaimId makes the text independent of input order, which keeps the digest stable
    /// between preparation and re-rendering.
    /// </summary>
    private static string RenderPublicationClaims(
        ProjectIntelligencePublicationManifest manifest,
        IReadOnlyList<ProjectIntelligenceClaimRevision> claims)
    {
        if (claims.Count == 1)
            return RenderPublicationClaim(manifest, claims[0]);
        var builder = new StringBuilder("# Project knowledge\n\nAccepted project baseline\n\n");
        foreach (var claim in claims.OrderBy(item => item.ClaimId, StringComparer.Ordinal))
        {
            builder.Append(LineValue(claim.Predicate)).Append("\n\n").Append(LineValue(claim.Value)).Append("\n\n");
        }
        // Scope is rendered as its JSON with the shared options, so a change to those options
        // changes the artifact digest.
        builder.Append("Scope\n\n").Append(LineValue(JsonSerializer.Serialize(
            manifest.Scope, JsonOptions))).Append("\n\nPinned references\n\n");
        // References appear in manifest order, which PrepareSetAsync sorts; each renders as, for
        // example, claim/c1@3.
        foreach (var reference in manifest.Records)
        {
            builder.Append(LineValue($"{reference.RecordKind}/{reference.RecordId}@{reference.RecordRevision}"))
                .Append('\n');
        }
        return builder.Append("\nKnowledge revision: ").Append(manifest.KnowledgeRevision).Append('\n').ToString();
    }

    /// <summary>
    /// Single-claim layout. It differs from the multi-claim layout only in its heading line, so
    /// both forms are hashed from the same section order.
    /// </summary>
    private static string RenderPublicationClaim(
        ProjectIntelligencePublicationManifest manifest,
        ProjectIntelligenceClaimRevision claim)
    {
        var builder = new StringBuilder(
            "# Project knowledge\n\nAccepted claim\n\n");
        builder.Append(WholeValue(claim.Predicate)).Append("\n\n")
            .Append(WholeValue(claim.Value));
        builder.Append("\n\nScope\n\n").Append(WholeValue(JsonSerializer.Serialize(manifest.Scope, JsonOptions)));
        builder.Append("\n\nPinned references\n\n");
        foreach (var reference in manifest.Records)
        {
            builder.Append(WholeValue($"{reference.RecordKind}/{reference.RecordId}@{reference.RecordRevision}"))
                .Append('\n');
        }
        builder.Append("\nKnowledge revision: ").Append(manifest.KnowledgeRevision).Append('\n');
        return builder.ToString();
    }
}
