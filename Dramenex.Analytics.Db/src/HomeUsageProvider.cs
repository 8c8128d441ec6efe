/*
 * Immutable per-provider totals of sessions, tokens, cost and call counts.
 */
namespace Dramenex.Analytics.Db;

/// <summary>
/// A null ReasoningTokens stays distinct from zero.
/// </summary>
public sealed record HomeUsageProvider(
    string Provider,
    long Sessions,
    long PromptTokens,
    long CompletionTokens,
    long TotalTokens,
    long? ReasoningTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls);
