/*
 * Immutable per-day record of token, cost, active-time and call-count totals.
 */
namespace Dramenex.Analytics.Db;

public sealed record DailyTotal(
    string Day,
    long TotalTokens,
    long CostMicros,
    long ActiveTimeMs,
    long KnownCostCalls,
    long UnknownCostCalls);
