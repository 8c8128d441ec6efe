/*
 * Immutable records carry worker and target authority snapshots, input audit receipts,
 * authorization results and secret resolution requests, while a disposable lease holds secret
 * bytes until disposal wipes them.
 */
using Dramenex.Contracts.Execution;
using System;
using System.Security.Cryptography;
using System.Threading;

namespace Dramenex.Auth;

public sealed record ExecutionWorkerWorkIdentityAuthoritySnapshot(
    bool IsCurrent,
    ExecutionSourceTrust SourceTrust
);

public sealed record ExecutionWorkerTargetAuthoritySnapshot(
    string WorkerTargetId,
    string WorkerMachineId,
    string WorkspaceId,
    bool IsolatedForUntrustedSource,
    bool CanAccessPrivilegedHostState
);

public sealed record ExecutionWorkerInputAuditReceipt(
    string RunId,
    string NodeId,
    int AttemptNumber,
    ExecutionWorkerInputAction Action,
    bool Allowed,
    string ReasonCode,
    DateTimeOffset RecordedAt
);

public sealed record ExecutionWorkerInputAuthorizationResult(
    bool Allowed,
    string ReasonCode,
    ExecutionWorkerInputAuditReceipt AuditReceipt
);

public sealed record WorkflowWorkerSecretResolutionRequest(
    string LeaseId,
    WorkflowRunCapabilityBinding Binding,
    WorkflowRunExecutionGrantContext Grant,
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    ExecutionWorkerWorkIdentityAuthoritySnapshot WorkAuthority,
    ExecutionWorkerTargetAuthoritySnapshot Target,
    string Operation
);

public sealed class WorkerSecretUseLease : IDisposable
{
    /// <summary>
    /// Stores the caller's own array rather than a copy, so zeroing it on dispose also clears it
    /// for the caller; null means disposed.
    /// </summary>
    private byte[]? _secretBytes;

    public WorkerSecretUseLease(byte[] secretBytes)
    {
        ArgumentNullException.ThrowIfNull(secretBytes);
        _secretBytes = secretBytes;
    }

    /// <summary>
    /// Memory obtained before disposal still refers to the same array and will read as zeros
    /// afterward.
    /// </summary>
    public ReadOnlyMemory<byte> SecretBytes
        => _secretBytes ?? throw new ObjectDisposedException(nameof(WorkerSecretUseLease));

    public void Dispose()
    {
        // The atomic swap gives the buffer to only one Dispose call, so repeated or concurrent
        // disposal zeroes it once and never throws.
        var buffer = Interlocked.Exchange(ref _secretBytes, null);
        if (buffer is not null)
            CryptographicOperations.ZeroMemory(buffer);
    }
}
