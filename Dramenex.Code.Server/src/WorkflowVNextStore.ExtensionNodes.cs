using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// The current binding of one extension node of a definition's draft, or null when the node is
    /// unbound. Draft revision and tag are the draft's as it stands; the bound properties are the
    /// names set in the stored configuration.
    /// </summary>
    public async Task<WorkflowExtensionNodeBindingRecord?> GetExtensionNodeBindingAsync(string accountId, string definitionId, string nodeId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextExtensionNodeBindings.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId && item.NodeId == nodeId, cancellationToken);
        if (row is null) return null;
        var draft = await db.WorkflowVNextDrafts.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken);
        var configuration = Element(string.IsNullOrWhiteSpace(row.ConfigurationJson) ? "{}" : row.ConfigurationJson);
        var bound = configuration.ValueKind == JsonValueKind.Object ? configuration.EnumerateObject().Select(property => property.Name).ToArray() : [];
        return new WorkflowExtensionNodeBindingRecord(
            row.Id, row.AccountId, row.ProjectId, row.DefinitionId, row.NodeId, row.PackageId, row.PackageVersion, row.PackageDigest, row.ContributionId,
            Element(string.IsNullOrWhiteSpace(row.InputSchemaJson) ? "{}" : row.InputSchemaJson),
            Element(string.IsNullOrWhiteSpace(row.OutputSchemaJson) ? "{}" : row.OutputSchemaJson),
            configuration,
            Element(string.IsNullOrWhiteSpace(row.SecretSlotsJson) ? "{}" : row.SecretSlotsJson),
            row.ETag,
            draft?.Revision ?? 0,
            draft is null ? string.Empty : ETag("draft", draft.Id, draft.Revision),
            bound);
    }
}
