/*
 * Declares three immutable records: a request to start an MCP observation, a request to stop one,
 * and a server status snapshot.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Daemon.Mcp;

/// <summary>
/// Binding and Cursor must be passed but may be null; trailing members default to null, and
/// ResourceDigestKnown to false.
/// </summary>
public sealed record WorkflowMcpObserveRequest(
    string AccountId,
    string WorkspaceId,
    string ActivationId,
    WorkflowMcpServerGrant Source,
    WorkflowVNextMcpCollection Collection,
    JsonElement? Binding,
    JsonElement? Cursor,
    string? WorkflowId = null,
    string? InstanceId = null,
    string? VersionId = null,
    JsonElement? Caller = null,
    string? ResourceDigest = null,
    bool ResourceDigestKnown = false);

/// <summary>
/// Only account and activation are required; WorkspaceId, required when observing, is optional
/// here.
/// </summary>
public sealed record WorkflowMcpStopObservationRequest(
    string AccountId,
    string ActivationId,
    string? WorkspaceId = null,
    string? WorkflowId = null,
    string? InstanceId = null,
    string? VersionId = null,
    JsonElement? Caller = null);

/// <summary>
/// ToolCount is required even when no Tools list is attached; Stale defaults to false.
/// </summary>
public sealed record McpServerStatus(
    string Name,
    string Transport,
    string Status,
    int ToolCount,
    string? LastError = null,
    bool Stale = false,
    int? ExpectedToolCount = null,
    IReadOnlyList<McpToolCapability>? Tools = null);
