/*
 * Checks that a record's scope, and a proposed product catalog, agree with the project's current
 * rows, appending validation issues instead of throwing. It loads the current project metadata row
 * and treats it as unusable if its payload fails to parse, disagrees with its row, or fails state
 * validation. Scope product ids are resolved against the candidate's products, falling back to the
 * stored ones. A metadata candidate also triggers a bounded scan of every current row's scope, so
 * products still referenced outside work steps cannot be dropped. Finally, any area id is resolved
 * to its current area row and checked against the record scope.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Every finding goes into issues and nothing is returned, so callers must inspect the
    /// collection afterwards. The candidate may be any record payload, but only a
    /// ProjectIntelligenceProjectMetadata changes the checks.
    /// </summary>
    private static async Task CatalogReferenceIssuesAsync(
        string accountId,
        string projectId,
        CellDbContext context,
        ProjectIntelligenceScope scope,
        object? candidate,
        ICollection<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one current metadata row matches, so the method
        // relies on there being at most one.
        CellProjectIntelligenceRecordRevision? metadataRow =
            await context.ProjectIntelligenceRevisions
                .AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.AccountId == accountId
                        && row.ProjectId == projectId
                        && row.RecordKind == "project_metadata"
                        && row.RecordId == "project"
                        && row.IsCurrent,
                    cancellationToken)
                .ConfigureAwait(false);

        ProjectIntelligenceProjectMetadata? currentMetadata = null;
        if (metadataRow is not null)
        {
            try
            {
                currentMetadata = Deserialize<ProjectIntelligenceProjectMetadata>(metadataRow.PayloadJson);
                // A payload that parses but names a different id or revision than its row is
                // discarded, the same as a JSON failure.
                if (currentMetadata.ProjectMetadataId != metadataRow.RecordId
                    || currentMetadata.Revision != metadataRow.Revision
                    || !ProjectIntelligenceProjectStateValidation.Validate(currentMetadata).IsValid)
                {
                    currentMetadata = null;
                }
            }
            catch (Exception exception) when (exception
                is JsonException
                or InvalidDataException)
            {
                currentMetadata = null;
            }

            // This is reported only when a row exists. A project with no metadata row gets an
            // empty catalog and no issue here, so every scope product id then fails as
            // unknown_product_id.
            if (currentMetadata is null)
            {
                AddIssue(
                    issues,
                    "invalid_project_metadata_catalog",
                    "products",
                    "The current project metadata catalog is invalid and cannot authorize product references.");
            }
        }

        // The candidate's own products win, so a metadata update is checked against the catalog it
        // proposes. For example, if the candidate lists A and B and the store lists only A, scope
        // product B passes. A candidate with null Products falls back to the stored list.
        IReadOnlyList<ProjectIntelligenceProduct> products =
            (candidate as ProjectIntelligenceProjectMetadata)?.Products
            ?? currentMetadata?.Products
            ?? Array.Empty<ProjectIntelligenceProduct>();
        // Lookup is ordinal, so "abc" and "ABC" count as different products.
        HashSet<string> knownProductIds = products
            .Select(static product => product.ProductId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (string productId in scope.ProductIds ?? Array.Empty<string>())
        {
            if (!knownProductIds.Contains(productId))
            {
                AddIssue(
                    issues,
                    "unknown_product_id",
                    "scope/productIds",
                    $"Product '{productId}' is not present in the current project catalog.");
            }
        }

        if (candidate is ProjectIntelligenceProjectMetadata nextMetadata)
        {
            HashSet<string> nextProductIds = (nextMetadata.Products ?? Array.Empty<ProjectIntelligenceProduct>())
                .Select(static product => product.ProductId)
                .ToHashSet(StringComparer.Ordinal);
            // Fetching one row past the limit separates "exactly 20000" from "more". If 20001 rows
            // come back, nothing is scanned and only the size issue is added. The ordering keeps
            // the fetched set deterministic.
            const int maxRecordsExamined = 20000;
            var currentRows = await context.ProjectIntelligenceRevisions
                .AsNoTracking()
                .Where(row => row.AccountId == accountId
                    && row.ProjectId == projectId
                    && row.IsCurrent)
                .OrderBy(row => row.RecordKind)
                .ThenBy(row => row.RecordId)
                .Take(maxRecordsExamined + 1)
                .Select(row => new { row.RecordKind, row.ScopeJson })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            if (currentRows.Count > maxRecordsExamined)
            {
                AddIssue(
                    issues,
                    "product_catalog_reference_check_too_large",
                    "products",
                    "The current project record set exceeds the bounded product-catalog safety check.");
            }
            else
            {
                foreach (var row in currentRows)
                {
                    ProjectIntelligenceScope? rowScope;
                    try
                    {
                        // A ScopeJson of literal null deserializes to null rather than throwing,
                        // so it is caught by the null check below.
                        rowScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
                    }
                    catch (JsonException)
                    {
                        rowScope = null;
                    }

                    // Each row's scope must belong to this account and project and pass scope
                    // validation before its product ids are trusted.
                    if (rowScope is null
                        || rowScope.AccountId != accountId
                        || rowScope.ProjectId != projectId
                        || !ProjectIntelligenceValidation.ValidateScope(rowScope).IsValid)
                    {
                        AddIssue(
                            issues,
                            "invalid_existing_project_scope",
                            "products",
                            "An existing current record has an invalid scope; the product catalog cannot be changed safely.");
                        // The scan stops at the first bad scope, but product_in_use issues already
                        // added from earlier rows remain.
                        break;
                    }

                    // Work steps still have their scope validated above, but their product ids
                    // never block a product's removal.
                    if (row.RecordKind == "work_step")
                    {
                        continue;
                    }

                    foreach (string productId in rowScope.ProductIds ?? Array.Empty<string>())
                    {
                        // Each referencing row adds its own issue, so a product used by three
                        // records yields three issues.
                        if (!nextProductIds.Contains(productId))
                        {
                            AddIssue(
                                issues,
                                "product_in_use",
                                "products",
                                $"Product '{productId}' is referenced by a current project record and cannot be removed.");
                        }
                    }
                }
            }
        }

        if (scope.AreaId is string areaId)
        {
            // Looks up the current area row with the same account and project, so an area from
            // another project is reported as unknown.
            CellProjectIntelligenceRecordRevision? area = await CurrentRowAsync(
                    context,
                    accountId,
                    projectId,
                    "area",
                    areaId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (area is null)
            {
                AddIssue(
                    issues,
                    "unknown_area_id",
                    "scope/areaId",
                    $"Area '{areaId}' is not present in the current project taxonomy.");
            }
            else
            {
                try
                {
                    ProjectIntelligenceAreaRevision revision = Deserialize<ProjectIntelligenceAreaRevision>(area.PayloadJson);
                    // Besides the id, revision and validation checks, the area's own scope must
                    // support the record's scope, or the reference is rejected.
                    if (revision.AreaId != areaId
                        || revision.Revision != area.Revision
                        || !ProjectIntelligenceValidation.Validate(revision).IsValid
                        || !ScopeSupports(revision.Scope, scope))
                    {
                        AddIssue(issues, "invalid_area_reference", "scope/areaId", "The selected area is invalid or does not cover the record scope.");
                    }
                }
                catch (Exception exception) when (exception is JsonException or InvalidDataException)
                {
                    AddIssue(issues, "invalid_area_reference", "scope/areaId", "The selected area record is invalid.");
                }
            }
        }
    }
}
