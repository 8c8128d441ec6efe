/*
 * Immutable records for a workflow join: the inputs from each branch, a per-branch view of the
 * result, the output schema, and the combined result of the join.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record JoinBranchInput(string BranchId, string Status, JsonElement? Value = null, JsonElement? Error = null, string? NodeId = null, int? Index = null);
/// <summary>
/// Unlike JoinBranchInput, Index is required here and Present is an explicit flag.
/// </summary>
public sealed record JoinPartialValue(string BranchId, int Index, bool Present, string Status, JsonElement? Value, JsonElement? Error, string? NodeId = null);
public sealed record JoinOutputSchema(string ValueType, string Cardinality);
public sealed record JoinExecutionResult(string Outcome, JsonElement? Output, JsonElement? Error, IReadOnlyList<JoinPartialValue> Branches, bool Partial, string? Reason, string ValueType, string Cardinality);
