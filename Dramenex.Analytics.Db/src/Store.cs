/*
 * Declares two immutable record types with value equality, one for project-wide analytics totals
 * and one for per-day rows.
 */
namespace Dramenex.Analytics.Db;

/// <summary>
/// Nullable fields such as ReasoningTokens can hold null, which stays distinct from zero.
/// </summary>
public sealed record ProjectAnalyticsTotals(long SessionCount, long ActiveSessions, long ModelCalls, long ToolCalls, long ToolErrors, long PromptTokens, long CompletionTokens, long TotalTokens, long? ReasoningTokens, long CostMicros, long KnownCostCalls, long UnknownCostCalls, long? ProjectElapsedMs, long? ActiveSessionWallMs, long? AgentTurnDurationMs, long AgentTurnDurationCalls, long? ProviderDurationMs, long ProviderDurationCalls);
/// <summary>
/// Day is a plain string with no enforced format, and rows carry no session counts or
/// ProjectElapsedMs.
/// </summary>
public sealed record ProjectAnalyticsDaily(string Day, long ModelCalls, long ToolCalls, long ToolErrors, long PromptTokens, long CompletionTokens, long TotalTokens, long? ReasoningTokens, long CostMicros, long KnownCostCalls, long UnknownCostCalls, long? ActiveSessionWallMs, long? AgentTurnDurationMs, long AgentTurnDurationCalls, long? ProviderDurationMs, long ProviderDurationCalls);
