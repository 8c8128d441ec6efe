using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// The lifecycle state machine: its constants, sets and transition tables.
/// </summary>
public static class WorkflowVNextLifecycle
{
    public const string EventType = "dramenex.workflow.vnext.instance.lifecycle";

    // Diagnostic codes:
    public const string InvalidTransition = "invalid_lifecycle_transition";
    public const string UnsafePause = "unsafe_pause_target";
    public const string AdmissionDenied = "work_admission_denied";
    public const string UnknownCommand = "unknown_lifecycle_command";
    public const string UnknownState = "unknown_lifecycle_state";

    // Commands:
    public const string StartInstance = "start-instance";
    public const string StopInstance = "stop-instance";
    public const string PauseInstance = "pause-instance";
    public const string ResumeInstance = "resume-instance";
    public const string RunNow = "run-now";
    public const string CancelRun = "cancel-run";
    public const string RestartService = "restart-service";

    // Work kinds:
    public const string Schedule = "schedule";
    public const string EventCursor = "event-cursor";
    public const string QueuedRun = "queued-run";
    public const string Wait = "wait";
    public const string HumanTask = "human-task";
    public const string ActiveNode = "active-node";
    public const string Service = "service";

    public static readonly IReadOnlyList<string> States = new[]
    {
        "configured", "invalid", "starting", "running", "paused",
        "stopping", "stopped",
        "degraded", "failed", "awaiting-recovery",
    };

    /// <summary>
    /// Ordinal set, so state names are case-sensitive. "Running" is not a state.
    /// </summary>
    public static readonly IReadOnlySet<string> StateSet = new HashSet<string>(States, StringComparer.Ordinal);

    public static readonly IReadOnlyList<string> Commands = new[]
    {
        "start-instance", "stop-instance", "pause-instance", "resume-instance",
        "run-now", "cancel-run", "restart-service",
    };

    public static readonly IReadOnlySet<string> CommandSet = new HashSet<string>(Commands, StringComparer.Ordinal);

    public static readonly IReadOnlyList<string> WorkKinds = new[]
    {
        Schedule, EventCursor, QueuedRun, Wait, HumanTask, ActiveNode, Service,
    };

    /// <summary>
    /// The durable pause semantics per work kind: hold the schedule, persist the
    /// cursor hold, keep queued work held until resume, delay wait admission,
    /// keep human tasks pending, drain active nodes to a durable boundary, and
    /// hold service activation until resume.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PauseActions =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [Schedule] = "hold-admission",
            [EventCursor] = "persist-hold",
            [QueuedRun] = "hold",
            [Wait] = "delay-admission",
            [HumanTask] = "keep-pending",
            [ActiveNode] = "drain-to-durable-boundary",
            [Service] = "hold-activation",
        };

    /// <summary>
    /// Pause must never freeze threads, WASM invocations or HTTP calls. These
    /// fields and booleans are illegal lifecycle fields or pause targets.
    /// </summary>
    public static readonly IReadOnlySet<string> UnsafePauseTargets = new HashSet<string>(StringComparer.Ordinal)
    {
        "threadId", "wasmInvocationId", "httpCallId", "processFreeze", "sleepThread",
    };

    /// <summary>Durable attempt states a run may legally stop at.</summary>
    public static readonly IReadOnlySet<string> DurableAttemptStates = new HashSet<string>(StringComparer.Ordinal)
    {
        "queued", "waiting", "retry-scheduled", "awaiting-human-input",
        "succeeded", "failed", "cancelled", "skipped", "timed-out", "denied", "outcome-unknown",
    };

    /// <summary>Attempt states that count as in flight for stop/pause drains.</summary>
    public static readonly IReadOnlySet<string> InFlightAttemptStates = new HashSet<string>(StringComparer.Ordinal) { "running" };

    /// <summary>Observed states where new work admission is always blocked.</summary>
    public static readonly IReadOnlySet<string> PauseAdmissionBlocked = new HashSet<string>(StringComparer.Ordinal) { "paused", "stopping" };

    /// <summary>Desired states where run-now admission is blocked.</summary>
    public static readonly IReadOnlySet<string> RunNowBlockedDesired = new HashSet<string>(StringComparer.Ordinal)
    {
        "paused", "stopping", "stopped", "invalid", "failed",
    };

    public static bool IsState(string? value) => value != null && StateSet.Contains(value);

    public static bool IsCommand(string? value) => value != null && CommandSet.Contains(value);

    /// <summary>New runs are admitted only while the instance is not (desired or observed) paused or stopping.</summary>
    public static bool AdmitsCreateRun(string? desired, string? observed)
    {
        // Null is mapped to an empty string, which is not in the blocked set, so a null desired or
        // observed state admits runs.
        return !PauseAdmissionBlocked.Contains(desired ?? "") && !PauseAdmissionBlocked.Contains(observed ?? "");
    }

    /// <summary>
    /// Provider-independent run-now admission: a job instance that is configured,
    /// running, starting, degraded or awaiting recovery, and is neither
    /// desired-paused nor observed-paused nor stop-frozen.
    /// </summary>
    public static bool AdmitsRunNow(string? desired, string? observed, string profile)
    {
        // Any profile other than exactly "job" is refused, because the comparison is ordinal and
        // case-sensitive.
        if (!string.Equals(profile, "job", StringComparison.Ordinal)) return false;
        if (RunNowBlockedDesired.Contains(desired ?? "")) return false;
        if (PauseAdmissionBlocked.Contains(observed ?? "")) return false;
        // A null desired state fails this whitelist. Observed "stopped" is not blocked by the
        // observed check and is refused only through desired.
        return desired is "configured" or "running" or "starting" or "degraded" or "awaiting-recovery";
    }

    /// <summary>
    /// Null is never a durable boundary. "running" is in flight, not durable.
    /// </summary>
    public static bool IsDurableBoundary(string? attemptState)
        => attemptState != null && DurableAttemptStates.Contains(attemptState);

    /// <summary>
    /// The lifecycle decision table. Illegal transitions are emitted as
    /// diagnostics and never invoke providers.
    /// </summary>
    public static WorkflowVNextLifecycleDecision Evaluate(
        WorkflowVNextLifecycleCommand command, string? desired, string? observed)
    {
        // Checks run in this order, so only the first problem is reported. A bad command hides bad
        // states.
        if (!IsCommand(command.Kind))
            return Fail(command, desired, observed, UnknownCommand, $"Unknown lifecycle command '{command.Kind}'.", "/command");
        if (!IsState(desired))
            return Fail(command, desired, observed, UnknownState, $"Unknown desired state '{desired}'.", "/desiredState");
        if (!IsState(observed))
            return Fail(command, desired, observed, UnknownState, $"Unknown observed state '{observed}'.", "/observedState");

        // The null-forgiving operators are sound because IsState returned true for both. A command
        // added to Commands without a case here falls to the default arm and is rejected as
        // unknown.
        return command.Kind switch
        {
            StartInstance => EvaluateStart(command, desired!, observed!),
            StopInstance => EvaluateStop(command, desired!, observed!),
            PauseInstance => EvaluatePause(command, desired!, observed!),
            ResumeInstance => EvaluateResume(command, desired!, observed!),
            RunNow => EvaluateRunNow(command, desired!, observed!),
            CancelRun => EvaluateCancelRun(command, desired!, observed!),
            RestartService => EvaluateRestartService(command, desired!, observed!),
            _ => Fail(command, desired, observed, UnknownCommand, $"Unknown lifecycle command '{command.Kind}'.", "/command"),
        };
    }

    static WorkflowVNextLifecycleDecision EvaluateStart(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        if (desired == "invalid")
            return Fail(command, desired, observed, InvalidTransition, "Cannot start an invalid instance. Fix inputs first.", "/desiredState");
        if (desired == "paused")
            return Fail(command, desired, observed, InvalidTransition, "Cannot start a paused instance. Use resume-instance.", "/command");
        if (desired == "stopping")
            return Fail(command, desired, observed, InvalidTransition, "Cannot start an instance that is stopping.", "/desiredState");
        if (desired == "running")
        {
            // Already desired running: only configured or stopped observed is moved to the started
            // state. Any other observed state, such as paused or degraded, is kept.
            var toObserved = observed is "configured" or "stopped" ? StartedObserved(command.Profile) : observed;
            return Ok(command, desired, "running", observed, toObserved, idempotent: true);
        }
        if (desired is "configured" or "stopped" or "failed" or "starting" or "degraded" or "awaiting-recovery")
            return Ok(command, desired, "running", observed, StartedObserved(command.Profile), idempotent: false);
        // Every current state is handled above, so this is reached only if States gains a value
        // with no branch here.
        return Fail(command, desired, observed, InvalidTransition, $"start-instance is not legal from '{desired}'.", "/desiredState");
    }

    static WorkflowVNextLifecycleDecision EvaluateStop(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        if (desired == "stopped" && observed == "stopped")
            return Ok(command, desired, "stopped", observed, "stopped", idempotent: true);
        if (desired == "stopped" && observed == "stopping")
            return Ok(command, desired, "stopped", observed, "stopping", idempotent: true);
        // Stop is accepted from every desired state, including invalid and paused.
        // AtDurableBoundary defaults to true, so a command that leaves it out stops immediately.
        var toObserved = command.AtDurableBoundary ? "stopped" : "stopping";
        return Ok(command, desired, "stopped", observed, toObserved, idempotent: false);
    }

    static WorkflowVNextLifecycleDecision EvaluatePause(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        // The unsafe-target check runs before any state check, so it rejects even an
        // already-paused instance.
        if (HasUnsafe(command))
            return Fail(command, desired, observed, UnsafePause,
                "Pause cannot freeze threads, WASM invocations, or in-flight HTTP calls. Wait for a durable boundary.",
                "/unsafeTargets");
        if (desired == "paused")
            return Ok(command, desired, "paused", observed, command.AtDurableBoundary ? "paused" : observed, idempotent: true);
        if (desired is "configured" or "stopped" or "stopping" or "invalid" or "failed")
            return Fail(command, desired, observed, InvalidTransition, $"pause-instance is not legal from '{desired}'.", "/desiredState");
        // Off a boundary, observed keeps its active state. Anything else is reported as "running"
        // until the drain completes. For example, desired "running", observed "stopped" and
        // AtDurableBoundary false give ToObserved "running".
        var toObserved = command.AtDurableBoundary
            ? "paused"
            : (observed is "running" or "starting" or "degraded" or "awaiting-recovery" ? observed : "running");
        return Ok(command, desired, "paused", observed, toObserved, idempotent: false);
    }

    static WorkflowVNextLifecycleDecision EvaluateResume(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        // A repeat resume moves a lingering paused observed state to the started state.
        if (desired == "running")
            return Ok(command, desired, "running", observed, observed == "paused" ? StartedObserved(command.Profile) : observed, idempotent: true);
        if (desired != "paused")
            return Fail(command, desired, observed, InvalidTransition, "resume-instance is only legal from paused.", "/desiredState");
        // Resume sends services to "starting" and every other profile to "running".
        return Ok(command, desired, "running", observed, StartedObserved(command.Profile), idempotent: false);
    }

    static WorkflowVNextLifecycleDecision EvaluateRunNow(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        // The profile is checked before admission so that a non-job instance gets
        // InvalidTransition rather than AdmissionDenied.
        if (!string.Equals(command.Profile, "job", StringComparison.Ordinal))
            return Fail(command, desired, observed, InvalidTransition, "run-now creates a finite job run. Services use restart-service or emitted events.", "/command");
        if (!AdmitsRunNow(desired, observed, command.Profile))
            return Fail(command, desired, observed, AdmissionDenied, "run-now is not admitted in this lifecycle state.", "/desiredState");
        // Run-now leaves both desired and observed unchanged. It admits a run and does not move
        // the lifecycle.
        return new WorkflowVNextLifecycleDecision(Ok: true, Idempotent: false, command.Kind, desired, desired, observed, observed,
            Effects: Array.Empty<WorkflowVNextLifecycleWorkEffect>(), Error: null);
    }

    static WorkflowVNextLifecycleDecision EvaluateCancelRun(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        // Cancel-run never looks at the desired or observed state. It depends only on RunId and
        // RunState.
        if (string.IsNullOrWhiteSpace(command.RunId))
            return Fail(command, desired, observed, InvalidTransition, "cancel-run requires a runId bound to this instance.", "/runId");
        // A null or unrecognised RunState, including "failed", is allowed and not treated as
        // idempotent.
        if (command.RunState == "cancelled")
            return Ok(command, desired, desired, observed, observed, idempotent: true);
        if (command.RunState is "succeeded" or "skipped")
            return Fail(command, desired, observed, InvalidTransition, "Cannot cancel a successfully finished run.", "/runId");
        return Ok(command, desired, desired, observed, observed, idempotent: false);
    }

    static WorkflowVNextLifecycleDecision EvaluateRestartService(
        WorkflowVNextLifecycleCommand command, string desired, string observed)
    {
        if (!string.Equals(command.Profile, Service, StringComparison.Ordinal))
            return Fail(command, desired, observed, InvalidTransition, "restart-service applies only to service instances.", "/command");
        if (desired == "paused")
            return Fail(command, desired, observed, InvalidTransition, "Cannot restart a paused service. Use resume-instance.", "/desiredState");
        if (desired is "stopped" or "stopping" or "configured" or "invalid")
            return Fail(command, desired, observed, InvalidTransition, $"restart-service is not legal from '{desired}'.", "/desiredState");
        // Both branches give the same transition. Only the idempotent flag differs. Observed
        // always restarts at "starting", even from running.
        if (desired == "running" && observed == "starting")
            return Ok(command, desired, "running", observed, "starting", idempotent: true);
        return Ok(command, desired, "running", observed, "starting", idempotent: false);
    }

    /// <summary>
    /// Any profile other than "service", including "job", starts straight in "running".
    /// </summary>
    static string StartedObserved(string profile)
        => string.Equals(profile, Service, StringComparison.Ordinal) ? "starting" : "running";

    static bool HasUnsafe(WorkflowVNextLifecycleCommand command)
    {
        // A null list means no unsafe targets. Matching is exact and ordinal, so an unlisted or
        // differently cased name is ignored.
        if (command.UnsafeTargets == null) return false;
        foreach (var t in command.UnsafeTargets)
        {
            if (UnsafePauseTargets.Contains(t)) return true;
        }
        return false;
    }

    static WorkflowVNextLifecycleDecision Ok(
        WorkflowVNextLifecycleCommand command, string fromDesired, string toDesired, string fromObserved, string toObserved, bool idempotent)
        => new WorkflowVNextLifecycleDecision(Ok: true, Idempotent: idempotent, command.Kind, fromDesired, toDesired, fromObserved, toObserved,
            Effects: Array.Empty<WorkflowVNextLifecycleWorkEffect>(), Error: null);

    /// <summary>
    /// From and To are both the inputs, so a rejected decision reports no change. The states may be
    /// null because Fail is used before they are validated.
    /// </summary>
    static WorkflowVNextLifecycleDecision Fail(
        WorkflowVNextLifecycleCommand command, string? desired, string? observed, string code, string message, string path)
        => new WorkflowVNextLifecycleDecision(Ok: false, Idempotent: false, command.Kind, desired, desired, observed, observed,
            Effects: Array.Empty<WorkflowVNextLifecycleWorkEffect>(), Error: Error(code, message, path));

    /// <summary>
    /// Pause work-item action planner. Schedule admission is held, event
    /// cursors are persisted as a hold, queued work is held until resume,
    /// waits are delayed, human tasks stay pending, active nodes drain to a
    /// durable boundary, and service activation is held. Nothing is frozen,
    /// cancelled or rewound.
    /// </summary>
    public static IReadOnlyList<WorkflowVNextLifecycleWorkEffect> PlanPause(
        IEnumerable<WorkflowVNextLifecycleWorkItem> items)
    {
        var effects = new List<WorkflowVNextLifecycleWorkEffect>();
        foreach (var item in items)
        {
            // Work kinds missing from PauseActions produce no effect at all. PlanStop instead maps
            // them to persist-hold.
            if (!PauseActions.TryGetValue(item.WorkKind, out var action)) continue;
            // Order matters: an unsafe in-flight active node drains even when its State is a
            // durable boundary. A queued run drains only when it is both "running" and unsafe in
            // flight. A safe active node at a durable boundary is only held.
            if (item.WorkKind == ActiveNode && item.UnsafeInFlight) action = "drain-to-durable-boundary";
            else if (item.WorkKind == QueuedRun && item.State == "running" && item.UnsafeInFlight) action = "drain-to-durable-boundary";
            else if (item.WorkKind == ActiveNode && IsDurableBoundary(item.State)) action = "hold";
            // PreserveIdentity is always true. PreserveCursor is true only for cursors, services,
            // waits and schedules, so queued runs, human tasks and active nodes are held without a
            // persistent hold.
            effects.Add(new WorkflowVNextLifecycleWorkEffect(
                item.WorkKind, item.WorkId, action,
                PreserveCursor: item.WorkKind is EventCursor or Service or Wait or Schedule,
                PreserveIdentity: true,
                item.CursorJson, item.DueAt, item.State));
        }
        return effects;
    }

    /// <summary>
    /// Stop work-item action planner. Schedules stop admission, event cursors
    /// persist a hold, queued runs are cancelled explicitly, waits and human
    /// tasks are cancelled explicitly, in-flight nodes drain to a durable
    /// boundary, and services persist their stop. No provider runs.
    /// </summary>
    public static IReadOnlyList<WorkflowVNextLifecycleWorkEffect> PlanStop(
        IEnumerable<WorkflowVNextLifecycleWorkItem> items)
    {
        var effects = new List<WorkflowVNextLifecycleWorkEffect>();
        foreach (var item in items)
        {
            // Unlike pause, a safe active node is cancelled rather than held. Only UnsafeInFlight
            // nodes drain.
            string action = item.WorkKind switch
            {
                Schedule => "hold-admission",
                EventCursor => "persist-hold",
                QueuedRun => "cancel-explicit",
                Wait => "cancel-explicit",
                HumanTask => "cancel-explicit",
                ActiveNode => item.UnsafeInFlight ? "drain-to-durable-boundary" : "cancel-explicit",
                Service => "persist-stop",
                _ => "persist-hold",
            };
            // Every stop effect is persistent and held, including unknown work kinds.
            effects.Add(new WorkflowVNextLifecycleWorkEffect(
                item.WorkKind, item.WorkId, action,
                PreserveCursor: true,
                PreserveIdentity: true,
                item.CursorJson, item.DueAt, item.State));
        }
        return effects;
    }

    /// <summary>
    /// Reconciliation converges observed toward desired. A stopping observed
    /// state never returns to running.
    /// </summary>
    public static string? ReconcileObserved(
        string? desired, string? observed, bool atDurableBoundary, bool serviceProcessAlive)
    {
        // Unknown or null states are returned unchanged, so reconciliation never invents a state.
        if (!IsState(desired) || !IsState(observed)) return observed;
        if (desired == "running")
        {
            // serviceProcessAlive is the only thing that moves starting or awaiting-recovery to
            // running, whatever the profile.
            if (observed is "starting" or "awaiting-recovery")
                return serviceProcessAlive ? "running" : observed;
            // Degraded never converges to running here.
            if (observed == "degraded") return "degraded";
            if (observed is "configured" or "stopped" or "paused" or "failed") return "starting";
            // This keeps "stopping" (and "invalid") as they are, which is how a stopping instance
            // is kept from returning to running.
            return observed;
        }
        if (desired == "paused")
        {
            if (observed == "paused") return "paused";
            // Off a boundary, only running, starting and degraded keep running. Every other
            // observed state, including awaiting-recovery and stopping, is set to paused.
            return atDurableBoundary
                ? "paused"
                : (observed is "running" or "starting" or "degraded" ? observed : "paused");
        }
        if (desired == "stopped")
        {
            if (observed == "stopped") return "stopped";
            if (atDurableBoundary) return "stopped";
            // Off a boundary, every observed state other than stopped becomes stopping.
            if (observed != "stopping") return "stopping";
            return "stopping";
        }
        // For any other desired state, observed is left as it is.
        return observed;
    }

    /// <summary>
    /// Guards instance records: unknown desired/observed states and unsafe
    /// pause targets are diagnostics.
    /// Illegal transition combinations are validated by <see cref="Evaluate"/>.
    /// </summary>
    public static void ValidateInstanceRecord(JsonElement instance, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var desired = StringProp(instance, "desiredState");
        var observed = StringProp(instance, "observedState");
        // A missing or non-string state is not reported. Only a string outside States is flagged.
        if (desired != null && !IsState(desired))
            diagnostics.Add(Error(UnknownState, $"Unknown desired state '{desired}'.", $"{path}/desiredState"));
        if (observed != null && !IsState(observed))
            diagnostics.Add(Error(UnknownState, $"Unknown observed state '{observed}'.", $"{path}/observedState"));
        foreach (var unsafeTarget in UnsafePauseTargets)
        {
            // The mere presence of the property triggers the diagnostic, whatever its value, even
            // null or false. A non-object record yields no unsafe-target diagnostics.
            if (instance.ValueKind == JsonValueKind.Object && instance.TryGetProperty(unsafeTarget, out _))
                diagnostics.Add(Error(UnsafePause, $"'{unsafeTarget}' is not a durable lifecycle field. Pause only at safe durable boundaries.", $"{path}/{unsafeTarget}"));
        }
    }

    /// <summary>
    /// Returns null for a non-object, a missing property or a non-string value, so all three look
    /// the same to callers.
    /// </summary>
    static string? StringProp(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    static WorkflowDiagnostic Error(string code, string message, string path) =>
        new WorkflowDiagnostic(code, message, "error", path);
}

// Another version of the lifecycle records; the built copy is in Dramenex.WorkflowRuntime.cs, whose
// shape the supervisor store calls.
#if WORKFLOW_LIFECYCLE_RECORDS_V2
/// <summary>A lifecycle command bound to one workflow version.</summary>
public sealed record WorkflowVNextLifecycleCommand(
    string Kind,
    string WorkflowId,
    string WorkflowVersion,
    string Profile,
    string Instance,
    string? RunId = null,
    bool AtDurableBoundary = true,
    string[]? UnsafeTargets = null,
    string? RunState = null);

/// <summary>One active or persisted work item the lifecycle planner may act on.</summary>
public sealed record WorkflowVNextLifecycleWorkItem(
    string WorkKind,
    string WorkId,
    string? State = null,
    string? CursorJson = null,
    string? DueAt = null,
    bool UnsafeInFlight = false);

/// <summary>A planned durable work action. Effects are side-effect free.</summary>
public sealed record WorkflowVNextLifecycleWorkEffect(
    string WorkKind,
    string WorkId,
    string Action,
    bool PersistentHold,
    bool Held,
    string? CursorJson,
    string? DueAt,
    string? State);

/// <summary>
/// A lifecycle decision. When <see cref="Allowed"/> is false,
/// <see cref="Diagnostic"/> explains the rejection.
/// </summary>
public sealed record WorkflowVNextLifecycleDecision(
    bool Allowed,
    bool Idempotent,
    string Command,
    string? FromDesired,
    string? ToDesired,
    string? FromObserved,
    string? ToObserved,
    IReadOnlyList<WorkflowVNextLifecycleWorkEffect> Effects,
    WorkflowDiagnostic? Diagnostic);
#endif
