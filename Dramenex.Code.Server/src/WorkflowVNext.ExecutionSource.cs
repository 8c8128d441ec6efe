/*
 * Immutable records carry a workflow's execution source (ids, revision, and graph, runtime,
 * permission and schema JSON as strings, plus optional published-version, draft or instance
 * entities), draft debug admission data, and a short draft source summary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextExecutionSource(
    string Kind, string Id, string DefinitionId, string ProjectId, string WorkspaceId,
    string GraphJson, string RuntimeJson, string PermissionsJson,
    string InstanceInputSchemaJson, string RunInputSchemaJson, string OutputSchemaJson, string StateSchemaJson,
    int GraphRevision, int? VersionNumber, CellWorkflowVNextPublishedVersion? PublishedVersion,
    CellWorkflowVNextDraftExecutionSource? DraftSource, CellWorkflowVNextInstance? Instance)
{
    /// <summary>
    /// Each read reparses the stored JSON, so edits to a returned object are not kept; JSON that
    /// parses to a non-object or to null throws InvalidOperationException.
    /// </summary>
    internal JsonObject Graph => JsonNode.Parse(GraphJson) as JsonObject ?? throw new InvalidOperationException("workflow_execution_source_graph_invalid");
    /// <summary>
    /// Same reparse-per-read rule as Graph, but the root must be an array.
    /// </summary>
    internal JsonArray Permissions => JsonNode.Parse(PermissionsJson) as JsonArray ?? throw new InvalidOperationException("workflow_execution_source_permissions_invalid");
}
/// <summary>
/// Pairs a run record with the draft revision and content hash it was admitted against.
/// </summary>
internal sealed record WorkflowVNextDraftDebugAdmission(WorkflowVNextRunRecord Run, string SourceId, string DraftId, int DraftRevision, string ContentHash, WorkflowVNextDebugSnapshot Debug);
internal sealed record WorkflowVNextDraftDebugSourceSummary(string Id, string Kind, string DraftId, int DraftRevision, string ContentHash);
