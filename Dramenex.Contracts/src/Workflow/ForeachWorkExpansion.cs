/*
 * Plain immutable records carry a foreach expansion's data: one work unit per item, an item's
 * evaluation result, a per-item result row and the overall execution result, all compared by
 * value.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record ForeachItemWork(
    string Id,
    string BodyNodeId,
    int Index,
    int BatchIndex,
    JsonElement Item,
    string ItemBinding,
    string IndexBinding);

public sealed record ForeachItemEvalResult(
    string Outcome,
    JsonElement? Output = null,
    JsonElement? Error = null,
    string? Control = null);

/// <summary>
/// Output and Error are nullable JsonElement structs, so an absent value is null rather than a
/// default element, and unlike the eval result they must be passed explicitly.
/// </summary>
public sealed record ForeachItemResultRow(
    string ItemId,
    string BodyNodeId,
    int Index,
    int BatchIndex,
    string Outcome,
    JsonElement? Output,
    JsonElement? Error,
    string EffectStatus,
    bool Reused,
    string? Control = null);

public sealed record ForeachExecutionResult(
    string Outcome,
    JsonElement? Output,
    JsonElement? Error,
    IReadOnlyList<ForeachItemResultRow> Results,
    JsonElement? Checkpoint,
    IReadOnlyList<JsonElement> ItemAttempts,
    bool Partial,
    string? Reason);
