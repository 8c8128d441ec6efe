/*
 * Immutable records pairing a body node id, outcome, output and error with per-item results, each
 * tagged by an integer index.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextForeachItemResult(
    int Index,
    JsonNode? Item,
    string Outcome,
    JsonNode? Output,
    JsonNode? Error);

/// <summary>
/// Record equality compares ItemResults by reference, not by the items in the list.
/// </summary>
internal sealed record WorkflowVNextForeachNodeResult(
    string BodyNodeId,
    JsonNode? Output,
    JsonNode? BodyOutput,
    string Outcome,
    JsonNode? Error,
    IReadOnlyList<WorkflowVNextForeachItemResult> ItemResults);
