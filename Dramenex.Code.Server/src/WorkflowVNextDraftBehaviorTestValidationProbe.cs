/*
 * Immutable records that describe one test run of a workflow draft: which draft and revision ran,
 * the outcome, per-node traces, branch choices and diagnostics.
 */
namespace Dramenex.Code.Server;
using System.Collections.Generic;
using Dramenex.Contracts.Workflow;
/// <summary>
/// Input, Output, Detail and ErrorCode default to null, so a trace can be built from the four
/// string fields alone.
/// </summary>
sealed record WorkflowVNextDraftTestNodeTrace(
    string NodeId,
    string Name,
    string Kind,
    string State,
    System.Text.Json.JsonElement? Input = null,
    System.Text.Json.JsonElement? Output = null,
    string? Detail = null,
    string? ErrorCode = null);
sealed record WorkflowVNextDraftTestBranch(
    string NodeId,
    bool Matched,
    string? Port,
    string? SelectedNodeId,
    string? SkippedNodeId);
/// <summary>
/// Aggregates the node traces and branch records declared above, together with the draft's identity
/// fields.
/// </summary>
sealed record WorkflowVNextDraftTestResult(
    string DocumentKind,
    string DefinitionId,
    string DraftId,
    int DraftRevision,
    string Etag,
    string Outcome,
    string TraceRedaction,
    string? CurrentNodeId,
    int EvaluatedNodeCount,
    System.Text.Json.JsonElement? InputSnapshot,
    IReadOnlyList<WorkflowVNextDraftTestNodeTrace> Nodes,
    IReadOnlyList<WorkflowVNextDraftTestBranch> Branches,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);
