using Dramenex.Cell.Db;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// A feature's parent area must have the revision it names, and each linked work item must
    /// exist, in the same project.
    /// </summary>
    private static async Task ValidateFeatureReferencesAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceFeatureRevision feature,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        // The area must match both its id and the exact revision the feature names. A feature that
        // points at an older area revision passes only while that revision row is still stored.
        if (!await context.ProjectIntelligenceRevisions.AsNoTracking().AnyAsync(row =>
                row.AccountId == accountId && row.ProjectId == projectId && row.RecordKind == "area"
                && row.RecordId == feature.AreaId && row.Revision == feature.AreaRevision, cancellationToken).ConfigureAwait(false))
            AddIssue(issues, "feature_area_not_found", "areaId", "A feature's parent area must exist in the authorized project.");
        // A null WorkItems is treated as empty. Any stored revision of a work item counts, and
        // each missing id adds its own issue under the same workItems path.
        foreach (var work in feature.WorkItems ?? [])
        {
            if (!await context.ProjectIntelligenceRevisions.AsNoTracking().AnyAsync(row =>
                    row.AccountId == accountId && row.ProjectId == projectId && row.RecordKind == "work_item"
                    && row.RecordId == work.WorkItemId, cancellationToken).ConfigureAwait(false))
                AddIssue(issues, "feature_work_item_not_found", "workItems", "Feature work items must exist in the authorized project.");
        }
    }
}
