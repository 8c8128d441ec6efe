/*
 * Immutable records carry workflow debug data: a snapshot of a debug command's outcome, a control
 * request, and a staged boundary that pairs a domain event with its run and boundary result.
 */
using System.Collections.Generic;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Nodes and Inspection default to null, so callers may omit them; Error, Warning and HistoryCursor
/// may also be null.
/// </summary>
internal sealed record WorkflowVNextDebugSnapshot(
    string DocumentKind,
    WorkflowVNextDebugSession Session,
    string Command,
    bool Ok,
    bool Idempotent,
    bool Interactive,
    bool Visible,
    string ObservationMode,
    IReadOnlyList<string> PauseBeforeNodeIds,
    WorkflowVNextIdempotencyAnalysis Analysis,
    WorkflowVNextDebugInspect Inspect,
    WorkflowVNextDebugSubscription Subscription,
    WorkflowDiagnostic? Error,
    string? Warning,
    string? HistoryCursor,
    string PauseEffect,
    long ObservedAt,
    IReadOnlyList<WorkflowVNextDebugNodeSnapshot>? Nodes = null,
    WorkflowVNextRunInspection? Inspection = null);

/// <summary>
/// NodeId may be null, so a command can be sent without naming a node.
/// </summary>
internal sealed record WorkflowVNextDebugControl(
    WorkflowVNextDebugSession Session,
    string Command,
    string? NodeId);

internal sealed record WorkflowVNextStagedDebugBoundary(
    CellDomainEvent Event,
    CellWorkflowVNextRun Run,
    WorkflowVNextDebugBoundaryResult Result);
