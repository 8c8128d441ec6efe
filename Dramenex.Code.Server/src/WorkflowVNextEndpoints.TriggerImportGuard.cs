/*
 * Checks an imported workflow trigger and returns null when it may proceed, or an error result
 * otherwise. Triggers that are not event triggers pass unchecked. For an event trigger the stored
 * definition supplies the workspace. MCP sources are matched against the observer's listing for
 * that workspace and then validated for enablement and binding, while any other source kind must
 * resolve through the event source catalog.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    private static async Task<Microsoft.AspNetCore.Http.IResult?> TriggerImportGuard(JsonNode? trigger, string accountId, string definitionId, WorkflowVNextStore store, WorkflowVNextMcpObserver mcpObserver, WorkflowVNextEventSourceCatalog catalog, CancellationToken cancellationToken)
    {
        if (trigger is not JsonObject triggerObject || triggerObject["kind"]?.GetValue<string>() != "event") return null;
        if (triggerObject["source"] is not JsonObject source) return Results.BadRequest(new { error = "missing_event_source" });
        var sourceKind = source["kind"]?.GetValue<string>();
        // The definition must exist for the account, because its owner's workspace scopes both
        // source lookups.
        var definition = await store.GetDefinitionAsync(accountId, definitionId, cancellationToken);
        if (definition is null) return NotFound();
        if (sourceKind == "mcp")
        {
            var mcpCatalog = await mcpObserver.ListSourcesAsync(accountId, definition.Owner.WorkspaceId, cancellationToken);
            // The provider account and collection are picked by exact id from the observer's list,
            // so a source not listed for this account and workspace ends in
            // mcp_source_not_authorized.
            var mcpSource = mcpCatalog.Sources.SingleOrDefault(item => item.ProviderAccountId == source["providerAccountId"]?.GetValue<string>());
            var collection = mcpSource?.Collections.SingleOrDefault(item => item.Id == source["collectionId"]?.GetValue<string>());
            if (mcpSource is null || collection is null || mcpSource.ProviderAccountId != source["providerAccountId"]?.GetValue<string>())
            {
                return Results.BadRequest(new { error = "mcp_source_not_authorized" });
            }
            // Diagnostics are reported under the /trigger/source path, and any entry rejects the
            // import.
            var diagnostics = WorkflowVNextMcpSources.ValidateSourceEnablement(collection, source["observation"]?.GetValue<string>(), source["changeKind"]?.GetValue<string>(),
                mcpSource.Status, mcpSource.ProviderAccountId,
                null, "/trigger/source");
            if (diagnostics.Count > 0) return Results.BadRequest(new { error = "mcp_source_invalid", diagnostics });
            // The binding node is turned into a JsonElement for the validator; an absent binding
            // is passed as null.
            JsonElement? sourceBinding = source["binding"] is null ? null : JsonSerializer.SerializeToElement<JsonNode>(source["binding"]!);
            var imported = WorkflowVNextMcpSources.ValidateSourceBinding(collection, sourceBinding, "/trigger/source/binding");
            if (imported.Count > 0) return Results.BadRequest(new { error = "mcp_source_binding_invalid", diagnostics = imported });
            return null;
        }
        // A missing kind, id or event type becomes an empty string and a missing schema version
        // becomes 0, so the lookup still runs and an unresolved source answers
        // event_source_not_authorized.
        var eventSource = await catalog.TryResolveAsync(accountId, definition.Owner.WorkspaceId, sourceKind ?? "", source["id"]?.GetValue<string>() ?? "", source["eventType"]?.GetValue<string>() ?? "", source["schemaVersion"]?.GetValue<int>() ?? 0, cancellationToken);
        return eventSource is null ? Results.BadRequest(new { error = "event_source_not_authorized" }) : null;
    }
}
