using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The write entry, receipt replay and reference checks that the save path calls.
/// </summary>
internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Only reorders the arguments for SaveCoreAsync: the trusted flag moves ahead of the
    /// maintenance context, and the token goes last.
    /// </summary>
    private Task<ProjectIntelligenceWriteResult> WriteCoreAsync(
        AuthorizedAccountContext actor,
        ProjectIntelligenceRevisionTransition transition,
        JsonElement payload,
        string idempotencyKey,
        CancellationToken cancellationToken,
        ProjectIntelligenceMaintenanceOperationContext? maintenanceOperation,
        WorkbenchLaunchSnapshot? workbenchLaunchSnapshot,
        bool trustedSessionCompletion)
        => SaveCoreAsync(actor, transition, payload, idempotencyKey, trustedSessionCompletion, maintenanceOperation, workbenchLaunchSnapshot, cancellationToken);

    /// <summary>
    /// Returns the stored outcome for a key with Replayed set. An accepted outcome gets its record
    /// back from the revision row written under the same key.
    /// </summary>
    private static async Task<ProjectIntelligenceWriteResult> ReplayAsync(
        CellDbContext context,
        CellProjectIntelligenceIdempotencyReceipt receipt,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace ResultJson counts as no stored outcome and ends in the exception
        // below rather than a default result.
        var result = string.IsNullOrWhiteSpace(receipt.ResultJson)
            ? null
            : JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(receipt.ResultJson, JsonOptions);
        if (result is null) throw new InvalidDataException("The stored project intelligence receipt is empty.");
        if (result.Ok)
        {
            // The record is rebuilt from the revision row written under the same key. If no row
            // matches, the record held in the receipt is kept.
            var row = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(
                item => item.AccountId == receipt.AccountId && item.ProjectId == receipt.ProjectId && item.IdempotencyKey == receipt.IdempotencyKey,
                cancellationToken).ConfigureAwait(false);
            if (row is not null) result = result with { Record = Map(row) };
        }
        // Replayed is set on every returned outcome, accepted or refused.
        return result with { Replayed = true };
    }

    private async Task<List<ProjectIntelligenceValidationIssue>> ValidateReferencesAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ParsedRevision parsed,
        CancellationToken cancellationToken)
    {
        // Every check appends to the same list rather than stopping at the first issue, so the
        // caller sees all reference problems together.
        var issues = new List<ProjectIntelligenceValidationIssue>();
        await CatalogReferenceIssuesAsync(accountId, projectId, context, parsed.Scope, parsed.Value, issues, cancellationToken).ConfigureAwait(false);
        await ValidateProcessReferencesAsync(context, accountId, projectId, parsed.Value, issues, cancellationToken).ConfigureAwait(false);
        // Hierarchy and dependency checks apply only to work items.
        if (parsed.Value is ProjectIntelligenceWorkItemRevision work)
        {
            await ValidateWorkHierarchyAsync(context, accountId, projectId, work, issues, cancellationToken).ConfigureAwait(false);
            await ValidateWorkDependencyGraphAsync(context, accountId, projectId, work, issues, cancellationToken).ConfigureAwait(false);
        }
        return issues;
    }

    /// <summary>
    /// Each row gets a fresh id of "pirev_" plus 32 hex digits and starts as the current revision.
    /// The payload is serialized by its runtime type, so members of a derived revision type are
    /// kept.
    /// </summary>
    private static CellProjectIntelligenceRecordRevision BuildRecordRow(
        string recordKind, string recordId, long revision, long? predecessorRevision,
        ProjectIntelligenceScope scope, object payload) => new()
    {
        Id = $"pirev_{Guid.NewGuid():N}",
        AccountId = scope.AccountId,
        ProjectId = scope.ProjectId,
        RecordKind = recordKind,
        RecordId = recordId,
        Revision = revision,
        PredecessorRevision = predecessorRevision,
        IsCurrent = true,
        ScopeJson = JsonSerializer.Serialize(scope, JsonOptions),
        PayloadJson = CanonicalJson(JsonSerializer.SerializeToElement(payload, payload.GetType(), JsonOptions)),
        CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        CreatedBy = "workbench"
    };

    /// <summary>
    /// One session's maintenance receipts, newest first. Null when the limit, cursor or project is
    /// invalid.
    /// </summary>
    public async Task<ProjectIntelligenceMaintenanceOperationPage?> ListMaintenanceReceiptsAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string? sessionId,
        int limit,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // The permission and project-resource demands run before the input checks below.
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // Bad input returns null instead of throwing. The limit must lie in
        // 1..MaxMaintenanceHistoryPageSize.
        if (string.IsNullOrWhiteSpace(actor.AccountId) || string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(sessionId)
            || limit < 1 || limit > MaxMaintenanceHistoryPageSize
            || !TryDecodeMaintenanceCursor(cursor, out var createdAt, out var receiptId))
            return null;
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!await ProjectExistsAsync(db, actor.AccountId, projectId, cancellationToken).ConfigureAwait(false))
            return null;
        var query = db.ProjectIntelligenceIdempotencyReceipts.AsNoTracking()
            .Where(item => item.AccountId == actor.AccountId && item.ProjectId == projectId && item.IdempotencyKey.StartsWith(MaintenanceIdempotencyPrefix));
        // Keyset paging on (CreatedAt, Id) descending. The next page holds rows strictly older
        // than the cursor, and Id breaks ties at equal CreatedAt.
        if (createdAt is long after)
            query = query.Where(item => item.CreatedAt < after || (item.CreatedAt == after && string.Compare(item.Id, receiptId) < 0));
        var rows = await query.OrderByDescending(item => item.CreatedAt).ThenByDescending(item => item.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var operations = new List<ProjectIntelligenceMaintenanceOperationReceipt>(limit);
        string? next = null;
        // The session filter runs on the deserialized receipt, so rows of other sessions and rows
        // without a result are skipped and don't count toward the limit.
        foreach (var row in rows)
        {
            var receipt = row.ResultJson is null ? null
                : JsonSerializer.Deserialize<ProjectIntelligenceWriteResult>(row.ResultJson, JsonOptions)?.MaintenanceReceipt;
            if (receipt?.Source?.SessionId != sessionId) continue;
            // A matching row found after the page is full proves there is more. The cursor is the
            // row just before it, which may be a skipped one. Paging resumes strictly after that
            // row, so this row opens the next page.
            if (operations.Count == limit)
            {
                var last = rows[rows.IndexOf(row) - 1];
                next = EncodeMaintenanceCursor(last.CreatedAt, last.Id);
                break;
            }
            operations.Add(receipt);
        }
        return new ProjectIntelligenceMaintenanceOperationPage(actor.AccountId, projectId, sessionId, operations, next);
    }

    /// <summary>
    /// Each link must name a stored evidence revision of the project whose scope supports the
    /// linking record's scope.
    /// </summary>
    private static async Task ValidateEvidenceLinksAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceScope scope,
        IReadOnlyList<ProjectIntelligenceEvidenceLink> links,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        // Null links are treated as empty; each link costs one query.
        for (var index = 0; index < (links?.Count ?? 0); index++)
        {
            var link = links![index];
            var row = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(
                item => item.AccountId == accountId && item.ProjectId == projectId && item.RecordKind == "evidence"
                    && item.RecordId == link.EvidenceId && item.Revision == link.EvidenceRevision, cancellationToken).ConfigureAwait(false);
            if (row is null)
            {
                AddIssue(issues, "evidence_reference_not_found", $"evidence/{index}", "Referenced evidence must exist in the authorized project.");
                continue;
            }
            // A scope that deserializes to null is reported as a mismatch.
            var evidenceScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
            if (evidenceScope is null || !ScopeSupports(evidenceScope, scope))
                AddIssue(issues, "evidence_scope_mismatch", $"evidence/{index}", "Referenced evidence must support the record scope.");
        }
    }
}
