/*
 * Immutable summary over a time window that combines token and cost totals with a list of spend
 * buckets and a list of provider entries.
 */
namespace Dramenex.Analytics.Db;

/// <summary>
/// ReasoningTokens is nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record HomeUsageOverview(
    int Days,
    string Granularity,
    long FromUnixMs,
    long ToUnixMs,
    long PromptTokens,
    long CompletionTokens,
    long TotalTokens,
    long? ReasoningTokens,
    long CostMicros,
    long KnownCostCalls,
    long UnknownCostCalls,
    IReadOnlyList<HomeSpendBucket> Spend,
    IReadOnlyList<HomeUsageProvider> Providers);
