/*
 * Immutable record describing one lifecycle event of a code-agent run: a required kind, a session
 * id and a timestamp, plus optional nullable fields that stay null when an event does not set
 * them. Instances are built with object initializers and compare by value, except
 * ConsumedToolCallIds, which compares by list reference.
 */
using System.Collections.Generic;

namespace Dramenex.CodeAgent;

/// <summary>Lifecycle/telemetry emission for one code-agent run.</summary>
public sealed record CodeAgentLifecycleEvent
{
    /// <summary>
    /// Required, so any object initializer that leaves it out fails to compile.
    /// </summary>
    public required CodeAgentLifecycleKind Kind { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;
    /// <summary>
    /// Milliseconds since the Unix epoch; zero when not set.
    /// </summary>
    public long AtUnixMs { get; init; }

    // Correlation / platform attribution.
    public string? TurnId { get; init; }
    public string? WorkItemId { get; init; }
    public string? AgentId { get; init; }

    // Attribution.
    public string? Project { get; init; }

    // Execution-target dimension.
    public string? Workspace { get; init; }
    public string? Machine { get; init; }
    public string? Orchestrator { get; init; }
    public string? Model { get; init; }
    public string? ProviderId { get; init; }

    // Timing for span reconstruction.
    public long? StartedAtUnixMs { get; init; }
    public long? DurationMs { get; init; }
    public long? ProviderDurationMs { get; init; }

    // Outcome.
    public string? Status { get; init; }

    // Inbound message attribution.
    public string? MessageType { get; init; }
    public int? CharCount { get; init; }

    // Usage.
    public int? PromptTokens { get; init; }
    public int? CompletionTokens { get; init; }
    public int? TotalTokens { get; init; }
    public int? ReasoningTokens { get; init; }

    // Cache breakdown.
    public int? CacheReadTokens { get; init; }
    public int? CacheWriteTokens { get; init; }

    // Context composition.
    public int? SystemTokens { get; init; }
    public int? ToolsTokens { get; init; }
    public int? HistoryTokens { get; init; }
    public int? UserTokens { get; init; }
    public int? ToolResultTokens { get; init; }

    // Tool attribution.
    public string? ToolName { get; init; }
    public string? ToolCallId { get; init; }
    public bool? IsError { get; init; }

    // Tool-call ids whose tool-result messages this provider call's request carried.
    public IReadOnlyList<string>? ConsumedToolCallIds { get; init; }

    // Session-level.
    public int? SessionTotalTokens { get; init; }
    public int? TurnCount { get; init; }
}
