using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// Binds one workflow-extension-node of the draft to a server-resolved tool. The node in the
    /// draft graph carries the new binding id; a rebind replaces the node's earlier binding, so its
    /// configuration and secret slots start empty. The draft takes a new revision.
    /// </summary>
    public async Task<WorkflowExtensionNodeBindingRecord> BindExtensionNodeAsync(string accountId, string definitionId, string nodeId, string? ifMatch,
        string packageId, string packageVersion, string packageDigest, string contributionId, JsonElement inputSchema, JsonElement outputSchema,
        CancellationToken cancellationToken)
    {
        await using (var db = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var definition = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
            if (definition.LifecycleStatus != "active") throw new WorkflowVNextConflictException("workflow_definition_archived", null);
            var draft = await db.WorkflowVNextDrafts
                .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken)
                ?? throw new WorkflowVNextNotFoundException();
            RequireMatch(ifMatch, ETag("draft", draft.Id, draft.Revision));
            var graph = JsonNode.Parse(draft.GraphJson) as JsonObject ?? throw new WorkflowVNextNotFoundException();
            var node = (graph["nodes"] as JsonArray)?.OfType<JsonObject>().SingleOrDefault(item =>
                item["id"]?.GetValueKind() == JsonValueKind.String && item["id"]!.GetValue<string>() == nodeId
                && item["kind"]?.GetValueKind() == JsonValueKind.String && item["kind"]!.GetValue<string>() == "workflow-extension-node")
                ?? throw new WorkflowVNextNotFoundException();
            var now = Now();
            var earlier = await db.WorkflowVNextExtensionNodeBindings
                .Where(item => item.AccountId == accountId && item.DefinitionId == definitionId && item.NodeId == nodeId)
                .ToListAsync(cancellationToken);
            db.WorkflowVNextExtensionNodeBindings.RemoveRange(earlier);
            var row = new CellWorkflowVNextExtensionNodeBinding
            {
                Id = NewId("wbind_"),
                AccountId = accountId,
                ProjectId = definition.ProjectId,
                DefinitionId = definitionId,
                NodeId = nodeId,
                PackageId = packageId,
                PackageVersion = packageVersion,
                PackageDigest = packageDigest,
                ContributionId = contributionId,
                InputSchemaJson = inputSchema.GetRawText(),
                OutputSchemaJson = outputSchema.GetRawText(),
                ConfigurationJson = "{}",
                SecretSlotsJson = "{}",
                Revision = 1,
                CreatedAt = now,
                UpdatedAt = now
            };
            row.ETag = ETag("extension-binding", row.Id, row.Revision);
            db.WorkflowVNextExtensionNodeBindings.Add(row);
            node["bindingId"] = row.Id;
            draft.GraphJson = graph.ToJsonString();
            draft.Revision++;
            draft.UpdatedAt = Math.Max(now, draft.CreatedAt);
            db.WorkflowVNextDraftRevisions.Add(DraftRevision(draft));
            await db.SaveChangesAsync(cancellationToken);
        }
        return await GetExtensionNodeBindingAsync(accountId, definitionId, nodeId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
    }

    /// <summary>
    /// Saves the configuration of a node's current binding. Plain values may name only non-secret
    /// inputs of the bound schema; secret inputs come as strings in the supplements and are put in
    /// the host secret store under a fresh slot nonce, the binding keeping only the slot's version.
    /// The If-Match tag is the draft's, as the bind returned it.
    /// </summary>
    public async Task<WorkflowExtensionNodeBindingRecord> SaveExtensionNodeConfigurationAsync(string accountId, string definitionId, string nodeId, string bindingId,
        string? ifMatch, JsonElement configuration, JsonElement secretSupplements, IHostSecretService secrets, CancellationToken cancellationToken)
    {
        if (configuration.ValueKind != JsonValueKind.Object || secretSupplements.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("workflow_extension_configuration_invalid");
        await using (var db = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var definition = await RequireDefinitionAsync(db, accountId, definitionId, cancellationToken);
            if (definition.LifecycleStatus != "active") throw new WorkflowVNextConflictException("workflow_definition_archived", null);
            var draft = await db.WorkflowVNextDrafts.AsNoTracking()
                .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId, cancellationToken)
                ?? throw new WorkflowVNextNotFoundException();
            RequireMatch(ifMatch, ETag("draft", draft.Id, draft.Revision));
            var row = await db.WorkflowVNextExtensionNodeBindings
                .SingleOrDefaultAsync(item => item.AccountId == accountId && item.DefinitionId == definitionId && item.NodeId == nodeId, cancellationToken)
                ?? throw new WorkflowVNextNotFoundException();
            if (row.Id != bindingId) throw new WorkflowVNextConflictException("workflow_extension_binding_unavailable", null);
            var schema = Element(row.InputSchemaJson);
            bool IsSecret(JsonElement input) => input.TryGetProperty("x-secret", out var marker) && marker.ValueKind == JsonValueKind.True;
            JsonElement? Input(string name) =>
                schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(name, out var input) ? input : null;
            foreach (var property in configuration.EnumerateObject())
                if (Input(property.Name) is not { } input || IsSecret(input))
                    throw new InvalidOperationException("workflow_extension_configuration_property_invalid");
            var slots = JsonNode.Parse(string.IsNullOrWhiteSpace(row.SecretSlotsJson) ? "{}" : row.SecretSlotsJson) as JsonObject ?? new JsonObject();
            var revision = row.Revision + 1;
            foreach (var supplement in secretSupplements.EnumerateObject())
            {
                if (Input(supplement.Name) is not { } input || !IsSecret(input) || supplement.Value.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException("workflow_extension_secret_invalid");
                var nonce = Guid.NewGuid().ToString("N");
                var slot = secrets.Put(SecretKey(accountId, row.ProjectId, definitionId, nodeId, row.Id, row.PackageId, row.PackageDigest,
                    row.ContributionId, revision, supplement.Name, nonce), supplement.Value.GetString()!);
                slots[supplement.Name] = new JsonObject { ["configurationRevision"] = revision, ["version"] = slot.Version, ["slotNonce"] = nonce };
            }
            row.ConfigurationJson = configuration.GetRawText();
            row.SecretSlotsJson = slots.ToJsonString();
            row.Revision = revision;
            row.ETag = ETag("extension-binding", row.Id, row.Revision);
            row.UpdatedAt = Math.Max(Now(), row.CreatedAt);
            await db.SaveChangesAsync(cancellationToken);
        }
        return await GetExtensionNodeBindingAsync(accountId, definitionId, nodeId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
    }
}
