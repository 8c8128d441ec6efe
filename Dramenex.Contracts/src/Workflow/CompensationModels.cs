/*
 * Immutable records carry compensation results: one for a whole execution, with receipts,
 * compensated node ids and status flags, and one for a single operator's outcome.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Error and Semantics are null when omitted; the three flags are set independently, so nothing
/// here keeps them consistent.
/// </summary>
public sealed record CompensationExecutionResult(
    string Outcome,
    IReadOnlyList<JsonElement> Receipts,
    IReadOnlyList<string> CompensatedNodeIds,
    bool CompensationComplete,
    bool UnknownOutcome,
    bool NeedsIntervention,
    string Reason,
    JsonElement? Error = null,
    CompensationSemantics? Semantics = null);

/// <summary>
/// Omitted Audit stays null, not empty; Compensated and Visible default to false.
/// </summary>
public sealed record CompensationOperatorResult(
    string Outcome,
    string Reason,
    JsonElement? Receipt = null,
    bool Compensated = false,
    bool Visible = false,
    IReadOnlyList<JsonElement>? Audit = null,
    CompensationSemantics? Semantics = null);
