/*
 * Immutable records hold project analytics: usage, token, cost and duration totals per work item
 * and per feature, plus a row pairing a feature with a work item.
 */
using System.Collections.Generic;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Totals for one work item. Cost is split into known-cost and unknown-cost call counts, and each
/// nullable duration sits beside its own call count.
/// </summary>
public sealed record ProjectAnalyticsWorkItem(
    string WorkItemId,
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

/// <summary>
/// Same totals for a feature, without ToolErrors, along with the ids of its work items.
/// </summary>
public sealed record ProjectAnalyticsFeature(
    string FeatureId,
    string Name,
    IReadOnlyList<string> WorkItemIds,
    long ModelCalls,
    long ToolCalls,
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

/// <summary>
/// Links one feature id and name to a single work item id.
/// </summary>
public sealed record ProjectAnalyticsFeatureWorkPin(
    string FeatureId,
    string Name,
    string WorkItemId);
