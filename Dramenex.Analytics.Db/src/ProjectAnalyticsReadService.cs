/*
 * Declares two immutable records for aggregated analytics rows, one keyed by provider and model,
 * one by agent, carrying token, cost and call totals.
 */
namespace Dramenex.Analytics.Db;

/// <summary>
/// Records compare by value, so rows with identical fields are equal.
/// </summary>
public sealed record ProjectAnalyticsModel(
    string Provider,
    string Model,
    long ModelCalls,
    long PromptTokens,
    long CompletionTokens,
    long TotalTokens,
    long? ReasoningTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls);

/// <summary>
/// Adds tool call and error counts, plus nullable duration totals, each paired with its own call
/// count.
/// </summary>
public sealed record ProjectAnalyticsAgent(
    string AgentId,
    long ModelCalls,
    long ToolCalls,
    long ToolErrors,
    long PromptTokens,
    long CompletionTokens,
    long TotalTokens,
    long? ReasoningTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls,
    long? AgentTurnDurationMs,
    long AgentTurnDurationCalls,
    long? ProviderDurationMs,
    long ProviderDurationCalls);
