/*
 * Immutable runtime event records, all derived from CodeAgentRuntimeEvent, that report token
 * usage, provider usage-limit status and a turn's memory context snapshot.
 */
namespace Dramenex.CodeAgent.Runtime;

using Dramenex.CodeAgent.Memory;
using Dramenex.Wire;

/// <summary>
/// Only the model and three token counts are required; every breakdown field defaults to null and
/// IsEstimated to false.
/// </summary>
public sealed record CodeAgentUsageEvent(
    string Model,
    int PromptTokens,
    int CompletionTokens,
    int TotalTokens,
    int? ReasoningTokens = null,
    int? CachedPromptTokens = null,
    int? HistoryMessageCount = null,
    int? HistoryEstimatedTokens = null,
    ProviderUsageLimitStatus? ProviderStatus = null,
    int? SystemTokens = null,
    int? ToolsTokens = null,
    int? HistoryTokens = null,
    int? UserTokens = null,
    int? ToolResultTokens = null,
    int? CacheWriteTokens = null,
    string? ReasoningEffort = null,
    bool IsEstimated = false) : CodeAgentRuntimeEvent
{
    /// <summary>
    /// Set by object initializer, not the positional constructor, so it stays null unless assigned.
    /// </summary>
    public string? ProviderId { get; init; }
}

public sealed record CodeAgentProviderUsageLimitStatusEvent(
    ProviderUsageLimitStatus Status) : CodeAgentRuntimeEvent;

public sealed record CodeAgentMemoryContextEvent(
    TurnMemoryContextSnapshot Snapshot) : CodeAgentRuntimeEvent;
