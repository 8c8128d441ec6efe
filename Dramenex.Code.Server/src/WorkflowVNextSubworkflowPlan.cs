using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// What a sub-workflow node starts: the child instance named by "instanceId" (the legacy
/// "subWorkflow" when that is absent), the published version it pins with "versionId" (the
/// instance's version when absent), and the node's "input".
/// </summary>
internal sealed partial record WorkflowVNextSubworkflowPlan
{
    public string VersionId => Version.Id;

    public static async Task<WorkflowVNextSubworkflowPlan> FromInvocationAsync(
        WorkflowVNextMafNodeHandler nodeHandler,
        WorkflowVNextStore store,
        string accountId,
        JsonElement node,
        CancellationToken cancellationToken)
    {
        var instanceId = WorkflowVNextValidation.OptionalField(node, "instanceId")
            ?? WorkflowVNextValidation.OptionalField(node, "subWorkflow")
            ?? throw new WorkflowVNextSubworkflowException("subworkflow_instance_missing");
        var (instance, version) = await store.GetSubworkflowTargetAsync(
            accountId, instanceId, WorkflowVNextValidation.OptionalField(node, "versionId"), cancellationToken).ConfigureAwait(false);
        var input = node.TryGetProperty("input", out var value) ? JsonNode.Parse(value.GetRawText()) : null;
        return new WorkflowVNextSubworkflowPlan(instance, version, input, "subworkflow");
    }
}
