/*
 * Immutable records describing runtime events for tool calls, agent start and stop, and model
 * provider calls, all deriving from CodeAgentRuntimeEvent. Tool start and end events both carry a
 * Call string.
 */
using Dramenex.Agents.Magentic;

namespace Dramenex.CodeAgent.Runtime;

public sealed record CodeAgentToolStartEvent(
    string Call,
    string Name,
    string Title,
    string Description,
    IReadOnlyDictionary<string, object?> Args) : CodeAgentRuntimeEvent;

public sealed record CodeAgentToolEndEvent(
    string Call) : CodeAgentRuntimeEvent;

/// <summary>
/// IsError defaults to false and Artifacts to null, so a successful result without artifacts needs
/// only the first three arguments.
/// </summary>
public sealed record CodeAgentToolResultEvent(
    string ToolCallId,
    string Name,
    string Content,
    bool IsError = false,
    IReadOnlyList<CodeAgentToolArtifact>? Artifacts = null) : CodeAgentRuntimeEvent;

public sealed record CodeAgentAgentStartEvent(
    string Title) : CodeAgentRuntimeEvent;

public sealed record CodeAgentAgentStopEvent() : CodeAgentRuntimeEvent;

public sealed record CodeAgentProviderCallStartEvent(
    string CallId,
    string Model) : CodeAgentRuntimeEvent
{
    /// <summary>
    /// ProviderId is set through an object initializer rather than the constructor, so it is left
    /// out of deconstruction but still counts in record equality.
    /// </summary>
    public string? ProviderId { get; init; }
}

public sealed record CodeAgentProviderCallEndEvent(
    string CallId,
    string Model,
    string Status,
    long ProviderDurationMs) : CodeAgentRuntimeEvent
{
    public string? ProviderId { get; init; }
}
