/*
 * Immutable records for agent calls: a resource reference, a permission with optional scope, and
 * causation data tying a run to its parent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Workflow;

public sealed record AgentResourceRef(string Kind, string Id);

public sealed record AgentPermission(string Name, string? Scope = null);

public sealed record AgentCausation(
    string ParentRunId,
    string? ParentNodeId,
    string? ParentVersionId,
    string? ParentInstanceId,
    int Depth,
    IReadOnlyList<string>? Path,
    string? CorrelationId);
