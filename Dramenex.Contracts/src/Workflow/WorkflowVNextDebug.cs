/*
 * Immutable records describing the outcome of a debug command: a decision reporting success, state
 * change, visibility and pause nodes, optionally with analysis, inspection, subscription, error
 * and audit details, paired with a session.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextDebugSubscription(
    string HistoryCursor,
    string WakeTopic,
    bool WakeOnly);

/// <summary>
/// The trailing optional members default to null, so a decision need only set the details that
/// apply.
/// </summary>
public sealed record WorkflowVNextDebugDecision(
    bool Ok,
    bool Idempotent,
    string Command,
    string FromState,
    string ToState,
    bool Interactive,
    bool Visible,
    string ObservationMode,
    IReadOnlyList<string> PauseNodeIds,
    WorkflowVNextIdempotencyAnalysis? Analysis = null,
    WorkflowVNextDebugInspect? Inspect = null,
    WorkflowVNextDebugSubscription? Subscription = null,
    WorkflowDiagnostic? Error = null,
    string? AuditEvent = null,
    string? PauseEffect = null);

public sealed record WorkflowVNextDebugApplyResult(
    WorkflowVNextDebugSession Session,
    WorkflowVNextDebugDecision Decision);
