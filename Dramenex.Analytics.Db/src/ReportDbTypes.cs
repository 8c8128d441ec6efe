namespace Dramenex.Analytics.Db;

/// <summary>
/// A (provider, model, day) aggregate row. Cost is stored in micro-units.
/// </summary>
public sealed record ModelDailyTotal(
    string Provider,
    string Model,
    string Day,
    long TotalTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls);

/// <summary>
/// Composition aggregate row. Each composition bucket is summed
/// across the requested filter window.
/// </summary>
public sealed record CompositionTotals(
    long SystemTokens,
    long ToolsTokens,
    long HistoryTokens,
    long UserTokens,
    long ToolResultTokens,
    long? ReasoningTokens,
    long OutputTokens,
    long? CachedTokens,
    long TotalTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls);

/// <summary>
/// Per-agent rollup row.
/// </summary>
public sealed record AgentBucket(
    string AgentId,
    long PromptTokens,
    long CompletionTokens,
    long TotalTokens,
    long? ReasoningTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls);

/// <summary>
/// (provider, model) rollup of call durations: turn count, total, min and max.
/// </summary>
public sealed record TurnDurationBucket(
    string Provider,
    string Model,
    long TurnCount,
    long TotalDurationMs,
    long MinMs,
    long MaxMs);
