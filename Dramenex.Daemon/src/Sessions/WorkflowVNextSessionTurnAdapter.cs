/*
 * Checks that a session turn request, or a turn status request, matches the binding it claims, and
 * returns false with one fixed error code on any mismatch. Both overloads compare account,
 * machine, caller, target, workflow, run, node, attempt, owner, fencing token, operation key, turn
 * id and purpose with the binding. Both also recompute the turn id from the operation key. Only
 * the turn overload checks prompt size and the sessions.execute permission, and it recomputes the
 * request fingerprint. The status overload compares the carried fingerprint as it stands.
 */
using System;
using System.Linq;
using System.Text;
using Dramenex.Contracts.Workflow;
using static System.StringComparison;

namespace Dramenex.Daemon.Sessions;

internal static class WorkflowVNextSessionTurnAdapter
{
    public static bool TryValidate(
        WorkflowVNextSessionTurnRequest request,
        WorkflowVNextSessionTurnBinding binding,
        out string error)
    {
        // The error is set before any check, so every false return reports this same code. It is
        // cleared only on the success path.
        error = "workflow_session_turn_authority_invalid";
        if (request is null || request.Target is null || binding is null
            || request.Caller is null)
        {
            return false;
        }

        // The prompt limit counts UTF-8 bytes, not characters, and allows 1 to 65536 inclusive.
        // For example, 30000 three-byte characters make 90000 bytes and fail. An empty prompt
        // makes 0 bytes and also fails.
        var invalid = !SameBinding(request, binding)
            || request.Prompt is null
            || !WorkflowVNextSessionTurnPolicy.IsKnownPurpose(request.Purpose)
            || Encoding.UTF8.GetByteCount(request.Prompt) is < 1 or > 65536;
        // SameBinding skips the fingerprint, so here it is recomputed from the request and
        // compared ordinally with the binding's stored value. Any change to a fingerprinted field
        // causes a rejection.
        if (invalid
            || request.TurnId != WorkflowVNextSessionTurnPolicy.ComputeTurnId(request.OperationKey)
            || request.Caller.AllowedActions is null || request.Caller.AllowedResourceKinds is null
            || !request.Caller.AllowedActions.Contains("sessions.execute", StringComparer.Ordinal)
            || !string.Equals(binding.RequestFingerprint,
                WorkflowVNextSessionTurnPolicy.ComputeRequestFingerprint(request), Ordinal))
        {
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Status requests carry no prompt and need no sessions.execute action. The fingerprint the
    /// request carries is compared directly instead of being recomputed.
    /// </summary>
    public static bool TryValidate(
        WorkflowVNextSessionTurnStatusRequest request,
        WorkflowVNextSessionTurnBinding binding,
        out string error)
    {
        error = "workflow_session_turn_authority_invalid";
        if (request is null || request.Target is null || binding is null
            || request.Caller is null)
        {
            return false;
        }

        // These are field-by-field equality checks. Any single difference, including a changed
        // writer fencing token or attempt number, rejects the request.
        if (request.AccountId != binding.AccountId || request.MachineId != binding.MachineId
            || !SameCaller(request.Caller, binding.Caller) || request.Target != binding.Target
            || request.WorkflowId != binding.WorkflowId || request.InstanceId != binding.InstanceId
            || request.PublishedVersionId != binding.PublishedVersionId
            || request.RunId != binding.RunId || request.NodeId != binding.NodeId
            || request.AttemptNumber != binding.AttemptNumber
            || request.ExecutionOwner != binding.ExecutionOwner
            || request.WriterFencingToken != binding.WriterFencingToken
            || request.OperationKey != binding.OperationKey || request.TurnId != binding.TurnId
            || request.RequestFingerprint != binding.RequestFingerprint
            || request.Purpose != binding.Purpose
            || !WorkflowVNextSessionTurnPolicy.IsKnownPurpose(request.Purpose)
            || request.TurnId != WorkflowVNextSessionTurnPolicy.ComputeTurnId(request.OperationKey))
        {
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// This compares only identity and routing fields. The fingerprint and prompt are checked
    /// separately by the turn overload.
    /// </summary>
    private static bool SameBinding(
        WorkflowVNextSessionTurnRequest request,
        WorkflowVNextSessionTurnBinding binding)
        => request.AccountId == binding.AccountId
            && request.MachineId == binding.MachineId
            && SameCaller(request.Caller, binding.Caller)
            && request.Target == binding.Target
            && request.WorkflowId == binding.WorkflowId
            && request.InstanceId == binding.InstanceId
            && request.PublishedVersionId == binding.PublishedVersionId
            && request.RunId == binding.RunId
            && request.NodeId == binding.NodeId
            && request.AttemptNumber == binding.AttemptNumber
            && request.ExecutionOwner == binding.ExecutionOwner
            && request.WriterFencingToken == binding.WriterFencingToken
            && request.OperationKey == binding.OperationKey
            && request.TurnId == binding.TurnId
            && request.Purpose == binding.Purpose;

    /// <summary>
    /// Both allowed lists must be non-null on each side and equal element by element in order,
    /// using ordinal comparison. For example, ["a","b"] against ["b","a"] returns false even though
    /// the sets match.
    /// </summary>
    private static bool SameCaller(
        WorkflowAgentEventCaller left,
        WorkflowAgentEventCaller right)
        => left.AccountId == right.AccountId
            && left.PrincipalId == right.PrincipalId
            && left.PrincipalKind == right.PrincipalKind
            && left.ApplicationId == right.ApplicationId
            && left.AllowedActions is not null
            && right.AllowedActions is not null
            && left.AllowedActions.SequenceEqual(right.AllowedActions, StringComparer.Ordinal)
            && left.AllowedResourceKinds is not null
            && right.AllowedResourceKinds is not null
            && left.AllowedResourceKinds.SequenceEqual(
                right.AllowedResourceKinds,
                StringComparer.Ordinal);
}
