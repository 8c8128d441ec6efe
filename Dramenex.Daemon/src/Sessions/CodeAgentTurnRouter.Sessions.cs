using System.Collections.Concurrent;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts.Workflow;
using Dramenex.Wire;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// The router's registry of live code-agent sessions: the session host registers each session it
/// runs (with its runtime and, for sessions bound to a workspace, the workflow event authority) and
/// removes it when the session ends. Every control route finds its session here.
/// </summary>
public sealed partial class CodeAgentTurnRouter
{
    private readonly ConcurrentDictionary<string, RoutedSession> _sessions = new(StringComparer.Ordinal);
    private WorkflowAgentEventTurnLedger? _workflowAgentEventLedger;
    private WorkflowVNextSessionTurnLedger? _workflowVNextSessionTurnLedger;

    private sealed record RoutedSession(
        DaemonCodeAgentSession Session,
        CodeAgentMafRuntime? Runtime,
        WorkflowAgentEventSessionAuthority? Authority,
        WorkflowVNextSessionTurnBinding? TurnBinding);

    internal void Register(
        DaemonCodeAgentSession session,
        CodeAgentMafRuntime? runtime,
        WorkflowAgentEventSessionAuthority? authority = null,
        WorkflowVNextSessionTurnBinding? turnBinding = null) =>
        _sessions[session.SessionId] = new RoutedSession(session, runtime, authority, turnBinding);

    /// <summary>Removes the session only while it is still the registered one.</summary>
    public void Unregister(DaemonCodeAgentSession session)
    {
        if (_sessions.TryGetValue(session.SessionId, out var routed) && ReferenceEquals(routed.Session, session))
        {
            _sessions.TryRemove(new KeyValuePair<string, RoutedSession>(session.SessionId, routed));
        }
    }

    internal void BindWorkflowAgentEventLedger(WorkflowAgentEventTurnLedger ledger) =>
        _workflowAgentEventLedger = ledger;

    internal void BindWorkflowVNextSessionTurnLedger(WorkflowVNextSessionTurnLedger ledger) =>
        _workflowVNextSessionTurnLedger = ledger;

    /// <summary>Cancels the session's running turn; false when no such session or no turn runs.</summary>
    public bool Abort(string sessionId, string? reason) =>
        _sessions.TryGetValue(sessionId, out var routed) && routed.Session.AbortCurrentTurn(reason);

    /// <summary>
    /// Switches the running session's permission mode; <paramref name="auto"/> tells whether the
    /// pending request named by <paramref name="requestId"/> was resolved under the new mode.
    /// </summary>
    public bool SetPermissionMode(string sessionId, string mode, string? requestId, out bool auto)
    {
        auto = false;
        if (!_sessions.TryGetValue(sessionId, out var routed))
        {
            return false;
        }
        auto = routed.Session.SetTurnPermissionModeAndResolve(mode, requestId);
        return true;
    }

    /// <summary>Clears the session's standing goal; Cleared is false without a session or goal.</summary>
    public async Task<(bool Cleared, string? PersistenceError)> ClearGoalAsync(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var routed) || routed.Runtime is null)
        {
            return (false, null);
        }
        var result = await routed.Runtime.ClearStandingGoalAsync().ConfigureAwait(false);
        return (result.Queued, result.Error);
    }

    /// <summary>Stops a running loop by ending its current turn; false when no turn runs.</summary>
    public bool StopLoop(string sessionId) => Abort(sessionId, "loop stopped");

    /// <summary>Queues a user turn for a running session; false when the session is not running.</summary>
    public bool Push(
        string sessionId,
        string text,
        string? permissionMode,
        string? model,
        string? thinking,
        IReadOnlyList<AgentFlagMeta>? agentFlags,
        IReadOnlyList<AgentFlagControl>? agentFlagControls,
        bool fastMode,
        string? deliveryStyle) =>
        _sessions.TryGetValue(sessionId, out var routed)
        && routed.Session.Push(new CodeAgentUserTurn(
            text, permissionMode, model, thinking, agentFlags, agentFlagControls,
            FastMode: fastMode, DeliveryStyle: deliveryStyle));

    /// <summary>
    /// Validates a workflow agent-event delivery against the target session's authority, records
    /// it in the ledger and queues its turn. A redelivery of the same request is answered from the
    /// ledger; a different request under a known delivery id is rejected.
    /// </summary>
    internal Task<WorkflowAgentEventDeliveryResponse> EnqueueWorkflowAgentEventTurnAsync(
        WorkflowAgentEventTurnRequest request,
        WorkflowAgentEventTurnLedger ledger,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var deliveryId = request.DeliveryId ?? string.Empty;
        if (request.Target is null || !_sessions.TryGetValue(request.Target.SessionId, out var routed)
            || routed.Authority is null)
        {
            return Task.FromResult(new WorkflowAgentEventDeliveryResponse(
                "rejected", deliveryId, Error: "workflow_agent_event_session_not_found"));
        }
        if (!WorkflowAgentEventTurnAdapter.TryValidate(request, routed.Authority, out var validated, out var error)
            || validated is null)
        {
            return Task.FromResult(new WorkflowAgentEventDeliveryResponse("rejected", deliveryId, Error: error));
        }
        if (ledger.Find(deliveryId) is { } existing)
        {
            return Task.FromResult(string.Equals(existing.RequestFingerprint, validated.RequestFingerprint, StringComparison.Ordinal)
                ? WorkflowAgentEventTurnLedger.ToResponse(existing)
                : new WorkflowAgentEventDeliveryResponse("rejected", deliveryId, Error: "workflow_agent_event_conflict"));
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var entry = new WorkflowAgentEventTurnLedgerEntry(
            deliveryId, request.AccountId, request.MachineId, request.SubscriptionId, request.Event.EventId,
            routed.Session.SessionId, request.TurnId, validated.LocalId, validated.RequestFingerprint,
            validated.TurnFingerprint, "accepted", string.Empty, string.Empty, null,
            Guid.NewGuid().ToString("N"), now, now);
        ledger.Save(entry);
        if (!routed.Session.Push(validated.Turn))
        {
            ledger.UpdateState(deliveryId, "rejected", "session_closed");
            entry = entry with { State = "rejected", TurnOutcome = "session_closed" };
        }
        return Task.FromResult(WorkflowAgentEventTurnLedger.ToResponse(entry));
    }
}
