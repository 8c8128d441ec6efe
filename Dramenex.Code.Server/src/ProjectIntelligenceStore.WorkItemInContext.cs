/*
 * Resolves a work-item display code within one account and project to its current work-item
 * revision. It first looks for an idempotency receipt whose key is a prefix plus the code, which
 * serves as an index to a work-item id. It then checks that both the index and the record it
 * points to carry the same code. Without a receipt, it scans every current work-item revision,
 * checks each payload's identity against its row, and collects exact code matches. The result is
 * "found", "ambiguous" with a match count, or whatever MissingWorkItem returns.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private async Task<ProjectIntelligenceMaintenanceWorkItemResolution> ResolveWorkItemInContextAsync(
        string accountId,
        string projectId,
        string displayCode,
        CellDbContext context,
        CancellationToken cancellationToken)
    {
        // The receipt table doubles as a display-code index here, and SingleOrDefaultAsync throws
        // if more than one receipt shares this key.
        var receipt = await context.ProjectIntelligenceIdempotencyReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.IdempotencyKey == WorkDisplayCodeIndexPrefix + displayCode, cancellationToken)
            .ConfigureAwait(false);
        if (receipt is not null)
        {
            var index = ParseWorkDisplayCodeIndex(receipt.ResultJson);
            // Ordinal comparison means a code differing only in letter case counts as a mismatch
            // and is treated as corrupt data.
            if (!string.Equals(index.DisplayCode, displayCode, StringComparison.Ordinal))
                throw new InvalidDataException("A work-item display-code index does not match its key.");
            // A receipt pointing at an item with no current revision throws instead of falling
            // back to the scan.
            var indexed = await context.ProjectIntelligenceRevisions.AsNoTracking()
                .SingleOrDefaultAsync(item => item.AccountId == accountId
                    && item.ProjectId == projectId
                    && item.RecordKind == "work_item"
                    && item.RecordId == index.WorkItemId
                    && item.IsCurrent,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("A work-item display-code index has no current canonical record.");
            var found = ReadWorkItem(indexed);
            if (!string.Equals(found.DisplayCode, displayCode, StringComparison.Ordinal))
                throw new InvalidDataException("A work-item display-code index points to a record with a different code.");
            return new ProjectIntelligenceMaintenanceWorkItemResolution("found", displayCode, 1, found);
        }

        // Ordering by record id keeps the collected matches in a stable order, and this scan loads
        // every current work item in the project.
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(item => item.AccountId == accountId
                && item.ProjectId == projectId
                && item.RecordKind == "work_item"
                && item.IsCurrent)
            .OrderBy(item => item.RecordId)
            .Select(item => new { item.RecordId, item.Revision, item.PayloadJson })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var matches = new List<ProjectIntelligenceWorkItemRevision>();
        foreach (var row in rows)
        {
            var candidate = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
            // Rejects a payload whose embedded id or revision disagrees with the row's own
            // columns.
            if (candidate.WorkItemId != row.RecordId || candidate.Revision != row.Revision)
                throw new InvalidDataException("A current work-item record has an inconsistent payload identity.");
            if (string.Equals(candidate.DisplayCode, displayCode, StringComparison.Ordinal)) matches.Add(candidate);
        }
        // For example, two current items sharing one code yield "ambiguous" with a count of 2 and
        // no record.
        return matches.Count switch
        {
            0 => MissingWorkItem(displayCode),
            1 => new ProjectIntelligenceMaintenanceWorkItemResolution("found", displayCode, 1, matches[0]),
            _ => new ProjectIntelligenceMaintenanceWorkItemResolution("ambiguous", displayCode, matches.Count, null)
        };
    }
}
