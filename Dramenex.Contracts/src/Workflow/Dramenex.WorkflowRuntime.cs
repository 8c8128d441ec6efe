/*
 * Immutable records carry a workflow lifecycle exchange: a command, the work items it may touch,
 * per-item effects, and a decision with before and after desired and observed states plus those
 * effects. The records hold data only.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow
{
    /// <summary>
    /// AtDurableBoundary defaults to true when omitted, while every field except Kind defaults to
    /// null.
    /// </summary>
    public sealed record WorkflowVNextLifecycleCommand(
        string Kind
        , string? Profile = null
        , string? IdempotencyKey = null
        , IReadOnlyList<string>? UnsafeTargets = null
        , string? RunId = null
        , string? RunState = null
        , bool AtDurableBoundary = true
    );

    public sealed record WorkflowVNextLifecycleWorkItem(
        string WorkKind
        , string WorkId
        , string? State = null
        , string? CursorJson = null
        , long? DueAt = null
        , bool UnsafeInFlight = false
    );

    /// <summary>
    /// Unlike a work item, an effect must set PreserveCursor and PreserveIdentity explicitly, since
    /// neither has a default.
    /// </summary>
    public sealed record WorkflowVNextLifecycleWorkEffect(
        string WorkKind
        , string WorkId
        , string Action
        , bool PreserveCursor
        , bool PreserveIdentity
        , string? CursorJson = null
        , long? DueAt = null
        , string? State = null
    );

    /// <summary>
    /// Effects is required, though it can be empty, and Error stays null unless supplied.
    /// </summary>
    public sealed record WorkflowVNextLifecycleDecision(
        bool Ok
        , bool Idempotent
        , string Command
        , string? FromDesired
        , string? ToDesired
        , string? FromObserved
        , string? ToObserved
        , IReadOnlyList<WorkflowVNextLifecycleWorkEffect> Effects
        , WorkflowDiagnostic? Error = null
    );
}
