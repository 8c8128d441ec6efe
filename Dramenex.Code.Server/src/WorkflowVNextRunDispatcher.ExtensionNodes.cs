using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Context;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Extension-node side of the run dispatcher: a workflow-extension-node runs the tool its binding
/// names, taking the binding the run's source was taken with (a published version's
/// "publishedExtensionBindings" snapshot, a draft-debug run's admitted draft snapshot). The tool is
/// invoked under the workflow runtime with the node's incoming value as input and the binding's
/// configuration as invocation material, its secret slots' values revealed from the host secret
/// store only here as the material's secrets; the tool's output is the node's output.
/// </summary>
internal sealed partial class WorkflowVNextRunDispatcher
{
    private async Task<JsonNode?> ExecuteExtensionNodeAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        var bindingId = invocation.Node.GetProperty("bindingId").GetString();
        JsonElement bindings = default;
        if (invocation.ExecutionSourceKind == "draft-snapshot")
        {
            await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
            var json = await context.WorkflowVNextDraftExecutionSources.AsNoTracking()
                .Where(row => row.AccountId == invocation.AccountId && row.Id == invocation.ExecutionSourceId)
                .Select(row => row.ExtensionBindingsJson).SingleOrDefaultAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(json)) bindings = JsonSerializer.Deserialize<JsonElement>(json);
        }
        else if (invocation.Graph is { } graph && graph.TryGetProperty("publishedExtensionBindings", out var snapshots))
        {
            bindings = snapshots;
        }
        static string? Text(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var binding = bindings.ValueKind == JsonValueKind.Array
            ? bindings.EnumerateArray().FirstOrDefault(item => item.ValueKind == JsonValueKind.Object
                && Text(item, "nodeId") == invocation.NodeId && Text(item, "bindingId") == bindingId)
            : default;
        if (binding.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("workflow_extension_binding_unavailable");
        // The version snapshot keeps the configuration as an object, the draft snapshot as its JSON text.
        var configuration = binding.TryGetProperty("configuration", out var stored) ? JsonNode.Parse(stored.GetRawText())
            : Text(binding, "configurationJson") is { Length: > 0 } text ? JsonNode.Parse(text) : null;
        // Both snapshots keep the binding row's secret slots (the draft snapshot as their JSON text);
        // each slot's version is revealed under the key the configuration route stored it with.
        var slots = binding.TryGetProperty("secretSlots", out var storedSlots) ? storedSlots
            : Text(binding, "secretSlotsJson") is { Length: > 0 } slotsText ? JsonSerializer.Deserialize<JsonElement>(slotsText) : default;
        var secretValues = new Dictionary<string, string>(StringComparer.Ordinal);
        if (slots.ValueKind == JsonValueKind.Object)
            foreach (var slot in slots.EnumerateObject())
                if (secrets!.TryRevealVersion(WorkflowVNextStore.SecretKey(invocation.AccountId, Text(binding, "projectId")!, Text(binding, "definitionId")!,
                        invocation.NodeId, bindingId!, Text(binding, "packageId")!, Text(binding, "packageDigest")!, Text(binding, "contributionId")!,
                        slot.Value.GetProperty("configurationRevision").GetInt64(), slot.Name, slot.Value.GetProperty("slotNonce").GetString()!),
                        slot.Value.GetProperty("version").GetInt32(), out var value))
                    secretValues[slot.Name] = value;

        var caller = WorkflowAuthContext.Create(invocation.AccountId, $"workflow-run:{invocation.RunId}");
        var executionContext = ExtensionExecutionContext.FromHost(
            invocation.AccountId, WorkflowAuthContext.RuntimeApplicationId, "workflow", caller.PrincipalId,
            "workflow-run:" + invocation.RunId, $"{invocation.RunId}:{invocation.NodeId}:{invocation.AttemptNumber}", "workflow-extension-node", null, "host");
        using var input = JsonDocument.Parse(invocation.Input?.ToJsonString() ?? "null");
        var output = await extensions!.InvokeAsync(Text(binding, "packageId")!, Text(binding, "contributionId")!, "tools", input.RootElement,
            executionContext, cancellationToken, expectedPackageDigest: Text(binding, "packageDigest"),
            invocationMaterial: new InstalledContributionInvocationMaterial(configuration as JsonObject ?? new JsonObject(), secretValues));
        return JsonNode.Parse(output.GetRawText());
    }
}
