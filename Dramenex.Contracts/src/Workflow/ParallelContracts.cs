/*
 * Immutable records that carry parallel branch work items, each branch's evaluation result, the
 * joined result with per-branch rows, and a concurrency admission decision, with payloads held as
 * optional JSON elements.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record ParallelBranchWork(
    string Id,
    string NodeId,
    int Index,
    JsonElement? Item = null
);

public sealed record ParallelBranchEvalResult(
    string Outcome,
    JsonElement? Output = null,
    JsonElement? Error = null
);

/// <summary>
/// Partial and WinnerBranchId default to false and null when a caller omits them.
/// </summary>
public sealed record ParallelJoinResult(
    string Outcome,
    JsonElement? Output,
    JsonElement? Error,
    IReadOnlyList<ParallelBranchEvalResultRow> Results,
    bool Partial = false,
    string? WinnerBranchId = null
);

public sealed record ParallelBranchEvalResultRow(
    string BranchId,
    string NodeId,
    int Index,
    string Outcome,
    JsonElement? Output,
    JsonElement? Error,
    string EffectStatus,
    bool Reused
);

/// <summary>
/// Admitted is paired with string Reason and Outcome values.
/// </summary>
public sealed record InstanceConcurrencyAdmission(
    bool Admitted,
    string Reason,
    string Outcome
);
