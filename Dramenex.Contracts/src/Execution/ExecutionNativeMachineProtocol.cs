/*
 * Defines the wire shapes for the native machine protocol. One is the binding response a machine
 * receives. One is a validated request that takes its own copy of an incoming request's values.
 * One is the exception that carries a protocol error code. The validated request can only be built
 * inside this assembly, so callers elsewhere receive one from the assembly's code rather than
 * constructing it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Reply to a binding attempt. Ready says whether the binding can be used. UnavailableReason and
/// TargetPolicy are optional and stay null unless set.
/// </summary>
public sealed record ExecutionNativeMachineBindingResponse
{
    public required string ContractVersion { get; init; }
    public required string AccountId { get; init; }
    public required string MachineId { get; init; }
    public required string TargetId { get; init; }
    public required string BindingGeneration { get; init; }
    public required bool Ready { get; init; }
    public string? UnavailableReason { get; init; }
    public ExecutionNativeMachineTargetPolicy? TargetPolicy { get; init; }
}

public sealed class ValidatedExecutionNativeMachineRequest
{
    /// <summary>
    /// Being internal, this constructor cannot be called outside the assembly. Each value is read
    /// once at construction. Nested records are replaced by copies from with-expressions or the
    /// protocol snapshot helpers, so this object does not hold the request's own instances of them.
    /// </summary>
    internal ValidatedExecutionNativeMachineRequest(ExecutionNativeMachineRequest request)
    {
        ContractVersion = request.ContractVersion;
        Operation = request.Operation;
        Identity = request.Identity is null ? null : ExecutionNativeMachineProtocol.SnapshotIdentity(request.Identity);
        BindingGeneration = request.BindingGeneration;
        ClaimId = request.ClaimId;
        ObservedClaimId = request.ObservedClaimId;
        ObservedClaimLeaseExpiresAtUnixMilliseconds = request.ObservedClaimLeaseExpiresAtUnixMilliseconds;
        LeaseMilliseconds = request.LeaseMilliseconds;
        Stream = request.Stream;
        Text = request.Text;
        Truncated = request.Truncated;
        State = request.State;
        ExitCode = request.ExitCode;
        ErrorCode = request.ErrorCode;
        Cursor = request.Cursor;
        AuthorizationOperation = request.AuthorizationOperation;
        ControllerOwner = request.ControllerOwner;
        Process = request.Process is null ? null : ExecutionNativeMachineProtocol.SnapshotProcess(request.Process);
        // A with-expression copies only one level, so the proof's nested records are each copied
        // again. The two optional scope evidences stay null when absent rather than being copied.
        StartedIsolationProof = request.StartedIsolationProof is null
            ? null
            : request.StartedIsolationProof with
            {
                Identity = request.StartedIsolationProof.Identity with { },
                IsolationBinding = request.StartedIsolationProof.IsolationBinding with { },
                ContainerScopeEvidence = request.StartedIsolationProof.ContainerScopeEvidence is null
                    ? null
                    : request.StartedIsolationProof.ContainerScopeEvidence with { },
                MxcScopeEvidence = request.StartedIsolationProof.MxcScopeEvidence is null
                    ? null
                    : request.StartedIsolationProof.MxcScopeEvidence with { }
            };
        // A null pin stays null; otherwise a copy of the pin is stored.
        RecoveryPin = request.RecoveryPin is null ? null : request.RecoveryPin with { };
    }

    public string ContractVersion { get; }
    public string Operation { get; }
    public ExecutionNativeMachineIdentity? Identity { get; }
    public string? BindingGeneration { get; }
    public string? ClaimId { get; }
    public string? ObservedClaimId { get; }
    public long? ObservedClaimLeaseExpiresAtUnixMilliseconds { get; }
    public int? LeaseMilliseconds { get; }
    public string? Stream { get; }
    public string? Text { get; }
    public bool? Truncated { get; }
    public string? State { get; }
    public int? ExitCode { get; }
    public string? ErrorCode { get; }
    public int? Cursor { get; }
    public string? AuthorizationOperation { get; }
    public string? ControllerOwner { get; }
    public ExecutionNativeMachineProcessDescriptor? Process { get; }
    public ExecutionNativeStartedIsolationProof? StartedIsolationProof { get; }
    public ExecutionNativeAtStartCleanupPin? RecoveryPin { get; }
}

/// <summary>
/// Deriving from ArgumentException lets existing argument-error handlers catch it. The code also
/// becomes the exception message.
/// </summary>
public sealed class ExecutionNativeMachineProtocolException : ArgumentException
{
    public ExecutionNativeMachineProtocolException(string code)
        : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
