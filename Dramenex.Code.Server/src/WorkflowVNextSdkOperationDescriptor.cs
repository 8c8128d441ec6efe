using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>One SDK operation a workflow step may call, with its input schema and what it needs.</summary>
internal sealed record WorkflowVNextSdkOperationDescriptor(
    string Name,
    string Description,
    JsonElement InputSchema,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<WorkflowVNextSdkResourceRequirement> RequiredResources);

internal sealed record WorkflowVNextSdkResourceRequirement(string Kind, string Id, string Description);

internal sealed record WorkflowVNextSdkAuthoringMcpSourceStatus(string Id, string DisplayName, string Status);

internal sealed record WorkflowVNextSdkAuthoringCatalog(
    IReadOnlyList<WorkflowVNextSdkOperationDescriptor> Actions,
    IReadOnlyList<WorkflowVNextSdkAuthoringMcpSourceStatus> McpSources);
