/*
 * Declares two sealed positional records holding token and call counts, compared by value rather
 * than by reference.
 */
namespace Dramenex.Analytics.Db;
public sealed record CodeUsageRow(string SessionId, string ProviderId, string Model, long PromptTokens, long CompletionTokens, long TotalTokens, long? ReasoningTokens, long? CachedTokens, long ModelCalls, string WorkspaceId);
/// <summary>
/// Null reasoning or cache-read counts stay distinguishable from a recorded zero.
/// </summary>
public sealed record SessionBreakdown(long MessageTokens, long? ReasoningTokens, long? CacheReadTokens, long ToolCalls, long TotalTokens, long CostMicros, long KnownCostCalls, long UnknownCostCalls);
