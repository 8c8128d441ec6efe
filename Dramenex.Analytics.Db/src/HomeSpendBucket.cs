/*
 * Immutable record of spend and call counts at one point in time.
 */
namespace Dramenex.Analytics.Db;

public sealed record HomeSpendBucket(long AtUnixMs, long CostMicros, long KnownCostCalls, long UnknownCostCalls);
