/*
 * Ties a native controller attachment to one retained execution and hands those facts over as a
 * one-use ticket. A retained operation is copied field by field from a work-plan binding, then
 * checked by the attach facts' Matches against plan version 4 and exact ordinal equality on every
 * identity, digest, grant and fence value. The ticket can be consumed once, by a caller naming the
 * same run, node and attempt.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dramenex.NativeProcessIsolation;
using Dramenex.Wire;

namespace Dramenex.Code.Server;

/// <summary>
/// Because it derives from OperationCanceledException, handlers that catch cancellation also catch
/// a detach; the message is fixed and the execution id is kept separately.
/// </summary>
internal sealed class ExecutionNativeControllerDetachedException : OperationCanceledException
{
    public ExecutionNativeControllerDetachedException(string executionId)
        : base("native_controller_detached")
    {
        ExecutionId = executionId;
    }

    public string ExecutionId { get; }
}

internal readonly record struct WorkflowVNextNativeControllerObservation(
    WorkflowVNextNativeControllerStanding Standing,
    bool SoleRunningEffect);

internal sealed record WorkflowVNextNativeAttachFacts(
    string AccountId,
    string RunId,
    string NodeId,
    int AttemptNumber,
    string ExecutionId,
    string ClaimId,
    string PlanDigest,
    string InvocationDigest,
    string GrantId,
    string GrantGeneration,
    long ExpectedWriterFencingToken,
    string ExpectedFence,
    string ExpectedStartPinDigest,
    long StartedAtUnixMilliseconds)
{
    /// <summary>
    /// The retained record's execution id and native operation id must both equal this ExecutionId.
    /// The int AttemptNumber is widened to compare with the retained long, so 3 matches 3L.
    /// </summary>
    public bool Matches(WorkflowVNextNativeRetainedOperation retained) =>
        retained.PlanVersion == 4
        && Same(retained.AccountId, AccountId)
        && Same(retained.RunId, RunId)
        && Same(retained.NodeId, NodeId)
        && retained.AttemptNumber == AttemptNumber
        && Same(retained.ExecutionId, ExecutionId)
        && Same(retained.NativeOperationId, ExecutionId)
        && Same(retained.ClaimId, ClaimId)
        && Same(retained.PlanDigest, PlanDigest)
        && Same(retained.InvocationDigest, InvocationDigest)
        && retained.WriterFencingToken == ExpectedWriterFencingToken
        && Same(retained.GrantId, GrantId)
        && Same(retained.GrantGeneration, GrantGeneration)
        && Same(retained.Fence, ExpectedFence)
        && Same(retained.StartPinDigest, ExpectedStartPinDigest);

    /// <summary>
    /// A null or empty retained value never matches, even when the expected value is also empty, so
    /// a blank field cannot pass as equal.
    /// </summary>
    private static bool Same(string actual, string expected) =>
        !string.IsNullOrEmpty(actual)
        && string.Equals(actual, expected, StringComparison.Ordinal);
}

internal sealed record WorkflowVNextNativeRetainedOperation(
    string AccountId,
    string ExecutionId,
    string NativeOperationId,
    int PlanVersion,
    string RunId,
    string NodeId,
    long AttemptNumber,
    string ClaimId,
    string PlanDigest,
    string InvocationDigest,
    long WriterFencingToken,
    string GrantId,
    string GrantGeneration,
    string Fence,
    string StartPinDigest)
{
    public static WorkflowVNextNativeRetainedOperation From(
        ExecutionNativeWorkPlanBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Run, node and attempt come from the binding's Identity, and the plan digest is its
        // canonical one.
        return new WorkflowVNextNativeRetainedOperation(
            binding.AccountId,
            binding.ExecutionId,
            binding.NativeOperationId,
            binding.PlanVersion,
            binding.Identity.RunId,
            binding.Identity.NodeId,
            binding.Identity.AttemptNumber,
            binding.RetainedClaimId,
            binding.CanonicalWorkPlanDigest,
            binding.InvocationDigest,
            binding.WriterFencingToken,
            binding.RetainedGrantId,
            binding.RetainedGrantGeneration,
            binding.RetainedFence,
            binding.RetainedStartPinDigest);
    }
}

/// <summary>One-owner, one-use proof handed to the native controller.</summary>
internal sealed class WorkflowVNextNativeAttachTicket
{
    /// <summary>
    /// Zero until the first successful TryConsume sets it to one; it is never reset.
    /// </summary>
    private int consumed;
    public WorkflowVNextNativeAttachTicket(WorkflowVNextNativeAttachFacts facts) => Facts = facts;
    public WorkflowVNextNativeAttachFacts Facts { get; }

    public bool Matches(string runId, string nodeId, int attemptNumber) =>
        string.Equals(Facts.RunId, runId, StringComparison.Ordinal)
        && string.Equals(Facts.NodeId, nodeId, StringComparison.Ordinal)
        && Facts.AttemptNumber == attemptNumber;

    /// <summary>
    /// On a mismatch this returns false without consuming, so the ticket stays usable; among
    /// concurrent matching callers, the compare-exchange lets exactly one see 0 and return true.
    /// </summary>
    public bool TryConsume(string runId, string nodeId, int attemptNumber) =>
        Matches(runId, nodeId, attemptNumber)
        && Interlocked.CompareExchange(ref consumed, 1, 0) == 0;
}
