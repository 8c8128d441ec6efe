using System.Collections.Concurrent;
using Dramenex.CodeAgent;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Workflow session turns: a workflow run asks a bound session to take one turn, polls its status
/// and may cancel it. The turn ledger makes each operation key run at most once.
/// </summary>
public sealed partial class CodeAgentTurnRouter
{
    private readonly ConcurrentDictionary<string, (WorkflowVNextSessionTurnRequest Request, string Fingerprint)> _workflowSessionTurns =
        new(StringComparer.Ordinal);

    private static string WorkflowSessionTurnKey(string accountId, string operationKey) => accountId + "\n" + operationKey;

    /// <summary>
    /// Checks the request against the binding the session was spawned with, records it as accepted,
    /// queues the prompt as a user turn and marks the turn started.
    /// </summary>
    internal WorkflowVNextSessionTurnResult StartWorkflowVNextSessionTurn(WorkflowVNextSessionTurnRequest request)
    {
        var ledger = _workflowVNextSessionTurnLedger;
        if (ledger is null)
        {
            return new(request.Target.SessionId, request.TurnId, WorkflowVNextSessionTurnPolicy.OutcomeUnknown,
                Error: "session_turn_journal_unavailable");
        }
        if (!_sessions.TryGetValue(request.Target.SessionId, out var routed) || routed.TurnBinding is null)
        {
            return new(request.Target.SessionId, request.TurnId, WorkflowVNextSessionTurnPolicy.Rejected,
                Error: "session_turn_session_not_found");
        }
        if (!WorkflowVNextSessionTurnAdapter.TryValidate(request, routed.TurnBinding, out var error))
        {
            return new(request.Target.SessionId, request.TurnId, WorkflowVNextSessionTurnPolicy.Rejected, Error: error);
        }
        var fingerprint = WorkflowVNextSessionTurnPolicy.ComputeRequestFingerprint(request);
        var accepted = ledger.Accept(request, fingerprint);
        if (accepted.Status != WorkflowVNextSessionTurnPolicy.Accepted)
        {
            return accepted;
        }
        if (!routed.Session.Push(new CodeAgentUserTurn(request.Prompt, DurableCorrelationId: request.TurnId)))
        {
            return ledger.Settle(request, fingerprint, new(request.Target.SessionId, request.TurnId,
                WorkflowVNextSessionTurnPolicy.Failed, Error: "session_closed"));
        }
        _workflowSessionTurns[WorkflowSessionTurnKey(request.AccountId, request.OperationKey)] = (request, fingerprint);
        return ledger.MarkStarted(request, fingerprint);
    }

    internal WorkflowVNextSessionTurnResult GetWorkflowVNextSessionTurnStatus(WorkflowVNextSessionTurnStatusRequest request) =>
        _workflowVNextSessionTurnLedger?.GetStatus(request)
        ?? new(request.Target.SessionId, request.TurnId, WorkflowVNextSessionTurnPolicy.OutcomeUnknown,
            Error: "session_turn_journal_unavailable");

    /// <summary>
    /// Cancels a turn this process started: the session's running turn is aborted and the turn is
    /// settled as cancelled. Any other turn is answered with its recorded status.
    /// </summary>
    internal WorkflowVNextSessionTurnResult CancelWorkflowVNextSessionTurn(WorkflowVNextSessionTurnStatusRequest request)
    {
        var status = GetWorkflowVNextSessionTurnStatus(request);
        if (_workflowVNextSessionTurnLedger is not { } ledger
            || WorkflowVNextSessionTurnPolicy.IsTerminal(status.Status)
            || !_workflowSessionTurns.TryRemove(WorkflowSessionTurnKey(request.AccountId, request.OperationKey), out var started))
        {
            return status;
        }
        Abort(request.Target.SessionId, "workflow session turn cancelled");
        return ledger.Settle(started.Request, started.Fingerprint, new(request.Target.SessionId, request.TurnId,
            WorkflowVNextSessionTurnPolicy.Cancelled));
    }
}
