/*
 * Contracts and enumerations for durable native executions keyed by
 * DurableNativeExecutionIdentity. The store reads records, grants leased claims, and takes a claim
 * id on the calls that mark start intent, renew, append output and complete, so a caller needs a
 * claim id for those steps. Authority checks gate each DurableNativeExecutionOperation, optionally
 * for a specific process descriptor. The binding source resolves an authenticated target scope
 * into a binding resolution, and the artifact collector gathers declared outputs and seals a
 * completed attempt into a receipt.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Reasons are finer-grained than the three DurableNativeExecutionBindingStatus values.
/// </summary>
public enum DurableNativeExecutionBindingReason
{
    Ready,
    BindingPending,
    BindingUnavailable,
    AuthenticatedMachineRequired,
    ReverseControlGrantUnavailable,
    TargetUnavailable,
    CurrentGrantUnavailable,
    StoreUnavailable,
    AuthorityUnavailable,
    InvalidBinding,
    BindingScopeMismatch,
    BindingChanged,
    IdentityScopeMismatch,
    BindingResolutionFailed,
    WorkerDrainPending,
    HostDisposed
}

public enum DurableNativeExecutionBindingStatus
{
    Ready,
    Pending,
    Unavailable
}

/// <summary>
/// Passed to the authority checks to name the action being authorized.
/// </summary>
public enum DurableNativeExecutionOperation
{
    Read,
    Start,
    Output,
    Cancel,
    Complete,
    Continue,
    Mutate,
    CollectArtifacts,
    Receipt,
    RecordResult,
    CompleteExecutionState
}

/// <summary>
/// Members take the numeric values 0 to 7 in declared order, so inserting or reordering one
/// renumbers every later state.
/// </summary>
internal enum NativeJournalState
{
    Admitted,
    StartIntent,
    Started,
    Succeeded,
    Failed,
    TimedOut,
    Cancelled,
    OutcomeUnknown
}

public interface IDurableNativeExecutionArtifactCollector
{
    Task<IReadOnlyList<string>> CollectDeclaredOutputsAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        string workingDirectory,
        CancellationToken cancellationToken);

    Task<ExecutionResultReceipt> SealCompletedAttemptAsync(
        DurableNativeExecutionIdentity identity,
        IReadOnlyList<string> receiptIds,
        CancellationToken cancellationToken);
}

public interface IDurableNativeExecutionAuthority
{
    /// <summary>
    /// Process-scoped variant of IsAuthorizedAsync that also receives the process descriptor; the
    /// ValueTask result can complete synchronously without allocating a Task.
    /// </summary>
    ValueTask<bool> IsProcessAuthorizedAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionProcessDescriptor process,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken);

    ValueTask<bool> IsAuthorizedAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken);
}

public interface IDurableNativeExecutionBindingSource
{
    Task<DurableNativeExecutionBindingResolution> ResolveAsync(
        DurableNativeExecutionTargetScope authenticatedScope,
        CancellationToken cancellationToken);
}

public interface IDurableNativeExecutionControllerCancellationStore
{
    Task<DurableNativeExecutionRecord> CancelFromControllerAsync(
        DurableNativeExecutionIdentity identity,
        string controllerOwner,
        CancellationToken cancellationToken);
}

/// <summary>
/// Unlike the store's MarkStartIntentAsync, this returns a result object rather than a bool for the
/// same identity and claim id.
/// </summary>
public interface IDurableNativeExecutionPinnedStartStore
{
    Task<DurableNativeExecutionStartIntentResult> MarkStartIntentWithPinAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        CancellationToken cancellationToken);
}

public interface IDurableNativeExecutionStore
{
    Task<DurableNativeExecutionRecord> GetAsync(
        DurableNativeExecutionIdentity identity,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives the claim id and lease expiry the caller last observed and reports the outcome as a
    /// bool.
    /// </summary>
    Task<bool> ReconcileExpiredClaimAsync(
        DurableNativeExecutionIdentity identity,
        string observedClaimId,
        long observedLeaseExpiresAt,
        CancellationToken cancellationToken);

    /// <summary>
    /// lease is a duration; RenewClaimAsync takes a lease again for the same claimId.
    /// </summary>
    Task<DurableNativeExecutionClaim> ClaimAsync(
        DurableNativeExecutionIdentity identity,
        TimeSpan lease,
        CancellationToken cancellationToken);

    Task<bool> MarkStartIntentAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        CancellationToken cancellationToken);

    Task<bool> RenewClaimAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        TimeSpan lease,
        CancellationToken cancellationToken);

    /// <summary>
    /// stream names the output channel as a string, and truncated marks text that was cut.
    /// </summary>
    Task<bool> AppendOutputAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        string stream,
        string text,
        bool truncated,
        CancellationToken cancellationToken);

    /// <summary>
    /// state is a free string rather than NativeJournalState; exitCode and errorCode are both
    /// nullable.
    /// </summary>
    Task<DurableNativeExecutionRecord> CompleteAsync(
        DurableNativeExecutionIdentity identity,
        string claimId,
        string state,
        int? exitCode,
        string? errorCode,
        CancellationToken cancellationToken);

    Task<DurableNativeExecutionRecord> RequestCancelAsync(
        DurableNativeExecutionIdentity identity,
        CancellationToken cancellationToken);

    /// <summary>
    /// Output is read in pages starting at an int cursor.
    /// </summary>
    Task<DurableNativeExecutionOutputPage> ReadOutputAsync(
        DurableNativeExecutionIdentity identity,
        int cursor,
        CancellationToken cancellationToken);
}

/// <summary>
/// Being IDisposable, the custody object has to be disposed by whoever receives it.
/// </summary>
internal interface IDurableNativeExecutionVerifiedEmptyScopeCustody : IDisposable
{
    ExecutionNativeColdCleanupRecoveryDescriptor RecoveryDescriptor { get; }
    string ProcessScopeId { get; }
    string OperationIdentity { get; }
}
