/*
 * Bundles a workspace's workflow event sources, SDK action descriptors and optional MCP catalog
 * into one JSON response record.
 */
using System.Text.Json.Serialization;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// A null McpSources is omitted from the JSON, not written as null.
/// </summary>
internal sealed record WorkflowVNextCatalogsResponse(
    string Contract,
    int ContractVersion,
    string DocumentKind,
    string WorkspaceId,
    IReadOnlyList<WorkflowVNextEventSource> EventSources,
    IReadOnlyList<WorkflowVNextSdkOperationDescriptor> SdkActions,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WorkflowVNextMcpCatalog? McpSources);
