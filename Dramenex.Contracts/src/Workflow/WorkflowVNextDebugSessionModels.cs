/*
 * Immutable records describe the debug state of a workflow run: the session record holds pause
 * targets, lease and cursor fields, and optionally nests one step control and the last boundary
 * observation.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Record equality compares PauseBeforeNodeIds by list reference, not by contents, so two sessions
/// with equal node lists can still differ.
/// </summary>
public sealed record WorkflowVNextDebugSession(
    string RunId,
    string RunKind,
    bool DebugEnabled,
    bool InteractiveVisible,
    string ObservationMode,
    string State,
    string? DebuggerId,
    long? LeaseExpiresAt,
    IReadOnlyList<string> PauseBeforeNodeIds,
    int GraphRevision,
    string? HistoryCursor = null,
    string? InstanceId = null,
    string? WorkspaceId = null,
    string? LastCommandId = null,
    string? LastWarning = null,
    WorkflowVNextDebugStepControl? StepControl = null,
    string? PauseAfterBoundaryCommandId = null,
    WorkflowVNextDebugBoundaryObservation? LastBoundary = null);

/// <summary>
/// RequestedAt defaults to 0 and ConsumedAt to null when they are not supplied.
/// </summary>
public sealed record WorkflowVNextDebugStepControl(
    string CommandId,
    string NodeId,
    string Status,
    string? BoundaryId = null,
    string? AttemptState = null,
    long RequestedAt = 0,
    long? ConsumedAt = null);

/// <summary>
/// Unlike the step control, every field except AttemptState must be supplied.
/// </summary>
public sealed record WorkflowVNextDebugBoundaryObservation(
    string BoundaryId,
    string NodeId,
    string NodeKind,
    string Phase,
    string Status,
    string? AttemptState,
    long ObservedAt);
