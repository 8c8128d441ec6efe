/*
 * Declares immutable records that carry the input for a module execution and a debug snapshot of a
 * run.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only AccountId is required; every other parameter defaults to null, except Now, which defaults
/// to 0.
/// </summary>
public sealed record ModuleExecuteRequest(string AccountId, IWorkflowVNextInputAuthority? Authority = null, string? WorkspaceId = null, string? ParentRunId = null, string? ParentNodeId = null, string? ParentVersionId = null, IReadOnlyList<AgentPermission>? ParentPermissions = null, JsonElement? Input = null, AgentCausation? Causation = null, long Now = 0, string? CorrelationId = null, string? PinPolicy = null, string? ParentPublishedVersionId = null);
/// <summary>
/// All positional parameters are required, though most accept null, including the three JSON
/// snapshots.
/// </summary>
public sealed record ModuleDebugView(string CorrelationId, string Provenance, int Depth, IReadOnlyList<string> Path, string? ParentRunId, string? ParentNodeId, string? ChildRunId, string? PackageId, string? ModuleId, string? VersionId, string? Digest, JsonElement? InputSnapshot, JsonElement? Output, JsonElement? LocalVariables);
