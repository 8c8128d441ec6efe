/*
 * Immutable records for a workflow MCP host: a request to observe a workflow instance's activation
 * with optional binding, cursor and resource digest, a matching stop request, a returned page, and
 * tool servers paired with a catalog.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// The separate ResourceDigestKnown flag lets a known null digest be told apart from an unset one,
/// and both default to unset.
/// </summary>
internal sealed record WorkflowMcpObserveRequest(
    string AccountId, string WorkspaceId, string WorkflowId, string InstanceId,
    string VersionId, string ActivationId, AuthorizedAccountContext Caller,
    WorkflowMcpServerGrant Source, WorkflowVNextMcpCollection Collection,
    JsonElement? Binding, JsonElement? Cursor,
    string? ResourceDigest = null, bool ResourceDigestKnown = false);

/// <summary>
/// Carries the observe request's identifying fields and caller, without source, collection, binding
/// or cursor.
/// </summary>
internal sealed record WorkflowMcpStopObservationRequest(string AccountId, string WorkspaceId, string WorkflowId, string InstanceId,
    string VersionId, string ActivationId, AuthorizedAccountContext Caller);

internal sealed record WorkflowMcpObservationPage(JsonElement? Page, bool Unsupported, string? Reason,
    bool Baseline = false);

internal sealed record WorkflowVNextMcpAuthoringCatalog(
    IReadOnlyList<InstalledMcpServer> ToolServers, WorkflowVNextMcpCatalog Catalog);
