/*
 * Defines the contract for a process scope that a durable native execution owns, and for the
 * starter that creates one. Default interface members supply fallbacks: no isolation binding or
 * scope id, unverified provenance, a no-op release, a throwing process count, a null cold recovery
 * and a throwing isolated start. A custody object holds a Linux unit scope that has been verified
 * empty, together with a private copy of its recovery descriptor, and disposes that scope at most
 * once. The Windows starter checks the platform and the memory limit, copies the environment,
 * starts a bounded stdio process and wraps it in a scope that forwards every call to that process.
 */
using System.Diagnostics;
using Dramenex.Contracts.Execution;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Daemon.Sessions.Isolation;

internal interface IDurableNativeExecutionOwnedProcessScope : IDisposable
{
    int ProcessId { get; }

    DateTime StartedAtUtc { get; }

    bool KernelScopeProofAvailable { get; }

    Stream StandardInput { get; }

    Stream StandardOutput { get; }

    Stream StandardError { get; }

    Task<int> WaitForExitAsync(CancellationToken cancellationToken);

    Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken);

    void Terminate();

    /// <summary>
    /// These defaults apply to implementations that don't override them and are reached through the
    /// interface type; such scopes report no binding, no scope id and unverified provenance.
    /// </summary>
    ExecutionNativeIsolationBinding? VerifiedIsolationBinding => null;

    string? ProcessScopeId => null;

    ExecutionNativeStartedContainerScopeEvidence? StartedContainerScopeEvidence => null;

    ExecutionNativeStartedMxcScopeEvidence? StartedMxcScopeEvidence => null;

    ExecutionNativeStartedWindowsLpacScopeEvidence? StartedWindowsLpacScopeEvidence => null;

    bool IsolationProvenanceVerified => false;

    /// <summary>
    /// The default has nothing to release: it only throws if cancellation was already requested.
    /// </summary>
    ValueTask ReleaseExecutionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The default throws NotSupportedException; only implementations that can count the processes
    /// in their scope override it.
    /// </summary>
    int GetActiveScopeProcessCount() =>
        throw new NotSupportedException("kernel_scope_count_unavailable");
}

internal interface IDurableNativeExecutionOwnedProcessScopeStarter
{
    bool IsAvailable(long? memoryLimitBytes);

    IDurableNativeExecutionOwnedProcessScope Start(
        ProcessStartInfo startInfo,
        long? memoryLimitBytes);

    /// <summary>
    /// The default checks cancellation, then completes with null, so no empty-scope custody is
    /// recovered.
    /// </summary>
    ValueTask<IDurableNativeExecutionVerifiedEmptyScopeCustody?>
        RecoverEmptyAsync(
            string ownedOperationDirectory,
            ExecutionNativeAtStartCleanupPin expectedPin,
            ExecutionNativeColdCleanupRecoveryDescriptor descriptor,
            ExecutionNativeWorkRouteBinding authenticatedRoute,
            string expectedOperatingSystem,
            CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IDurableNativeExecutionVerifiedEmptyScopeCustody?>(null);
    }

    IDurableNativeExecutionOwnedProcessScope StartIsolated(
        DurableNativeExecutionIsolatedProcessSpec spec,
        string processScopeId,
        CancellationToken cancellationToken) =>
        throw new PlatformNotSupportedException(
            "native_isolated_process_scope_unavailable");
}

internal sealed class DurableNativeExecutionVerifiedEmptyScopeCustody :
    IDurableNativeExecutionVerifiedEmptyScopeCustody
{
    private readonly NativeMxcLinuxUnitScope _retainedScope;
    private readonly ExecutionNativeColdCleanupRecoveryDescriptor _recoveryDescriptor;
    /// <summary>
    /// Holds 0 until the first Dispose call and 1 after it, which Interlocked.Exchange uses to
    /// release the scope only once.
    /// </summary>
    private int _disposed;

    internal DurableNativeExecutionVerifiedEmptyScopeCustody(
        NativeMxcLinuxUnitScope retainedScope,
        ExecutionNativeColdCleanupRecoveryDescriptor recoveryDescriptor,
        string operationIdentity)
    {
        _retainedScope = retainedScope ??
            throw new ArgumentNullException(nameof(retainedScope));
        // Custody can only be created for a scope that already reports itself as verified empty.
        if (!_retainedScope.IsVerifiedEmptyScope)
        {
            throw new InvalidOperationException(
                "native_empty_custody_requires_verified_empty_scope");
        }
        // The descriptor is kept as a copy, and every read of RecoveryDescriptor returns another
        // copy, so nested record instances are never shared with callers.
        _recoveryDescriptor = Snapshot(recoveryDescriptor ??
            throw new ArgumentNullException(nameof(recoveryDescriptor)));
        OperationIdentity = operationIdentity ??
            throw new ArgumentNullException(nameof(operationIdentity));
        // The scope id is read from the stored copy, not from the caller's descriptor.
        ProcessScopeId =
            _recoveryDescriptor.StartedIsolationProof.ProcessScopeId;
    }

    public ExecutionNativeColdCleanupRecoveryDescriptor RecoveryDescriptor =>
        Snapshot(_recoveryDescriptor);

    public string ProcessScopeId { get; }

    public string OperationIdentity { get; }

    public void Dispose()
    {
        // Only the call that changes the flag from 0 to 1 disposes the retained scope, so repeated
        // or concurrent Dispose calls are harmless.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _retainedScope.Dispose();
        }
    }

    /// <summary>
    /// Each with expression makes a shallow copy one level deep; Pin, Identity and IsolationBinding
    /// are copied without a null check, while the three evidence records may be null and stay null.
    /// </summary>
    private static ExecutionNativeColdCleanupRecoveryDescriptor Snapshot(
        ExecutionNativeColdCleanupRecoveryDescriptor descriptor) =>
        descriptor with
        {
            Pin = descriptor.Pin with { },
            StartedIsolationProof = descriptor.StartedIsolationProof with
            {
                Identity = descriptor.StartedIsolationProof.Identity with { },
                IsolationBinding =
                    descriptor.StartedIsolationProof.IsolationBinding with { },
                ContainerScopeEvidence =
                    descriptor.StartedIsolationProof.ContainerScopeEvidence is null
                        ? null
                        : descriptor.StartedIsolationProof.ContainerScopeEvidence with { },
                MxcScopeEvidence =
                    descriptor.StartedIsolationProof.MxcScopeEvidence is null
                        ? null
                        : descriptor.StartedIsolationProof.MxcScopeEvidence with { },
                WindowsLpacScopeEvidence =
                    descriptor.StartedIsolationProof.WindowsLpacScopeEvidence is null
                        ? null
                        : descriptor.StartedIsolationProof.WindowsLpacScopeEvidence with { }
            }
        };
}

internal sealed class NativeWindowsDurableExecutionProcessScopeStarter :
    IDurableNativeExecutionOwnedProcessScopeStarter
{
    public bool IsAvailable(long? memoryLimitBytes)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // Accepts only a non-null limit from 64 MiB to 256 GiB inclusive; for example, 536870912
        // bytes (512 MiB) passes, while 32 MiB or null returns false.
        return memoryLimitBytes is >= 64L * 1024 * 1024 and <= 256L * 1024 * 1024 * 1024;
    }

    public IDurableNativeExecutionOwnedProcessScope Start(
        ProcessStartInfo startInfo,
        long? memoryLimitBytes)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // This check also guarantees that memoryLimitBytes is non-null before .Value is read
        // below.
        if (!IsAvailable(memoryLimitBytes))
        {
            throw new InvalidOperationException("native_process_scope_unavailable");
        }
        // IsAvailable has already required Windows, so in this method the comparer is always
        // OrdinalIgnoreCase, and Add throws if two keys differ only by case.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var environment = new Dictionary<string, string>(comparer);
        foreach (var pair in startInfo.Environment)
        {
            // An entry with a null value stops the start with an exception instead of being passed
            // on.
            if (pair.Value is null)
            {
                throw new InvalidOperationException("native_process_environment_value_missing");
            }
            environment.Add(pair.Key, pair.Value);
        }
        var process = NativeWindowsBoundedStdioProcess.Start(
            startInfo.FileName,
            startInfo.ArgumentList.ToArray(),
            startInfo.WorkingDirectory,
            environment,
            memoryLimitBytes.Value);
        // The start time is taken after the process call returns, so it is slightly later than the
        // real launch.
        return new WindowsOwnedProcessScope(process, DateTime.UtcNow);
    }

    public IDurableNativeExecutionOwnedProcessScope StartIsolated(
        DurableNativeExecutionIsolatedProcessSpec spec,
        string processScopeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        cancellationToken.ThrowIfCancellationRequested();
        // Isolated starts are refused on this starter, after the spec and cancellation checks have
        // run.
        throw new PlatformNotSupportedException(
            "windows_workflow_isolation_not_qualified");
    }

    private sealed class WindowsOwnedProcessScope : IDurableNativeExecutionOwnedProcessScope
    {
        private readonly NativeWindowsBoundedStdioProcess _process;

        public WindowsOwnedProcessScope(
            NativeWindowsBoundedStdioProcess process,
            DateTime startedAtUtc,
            ExecutionNativeIsolationBinding? verifiedIsolationBinding = null,
            string? processScopeId = null)
        {
            _process = process;
            VerifiedIsolationBinding = verifiedIsolationBinding;
            ProcessScopeId = processScopeId;
            StartedAtUtc = startedAtUtc;
        }
        /// <summary>
        /// Always true for Windows scopes, which can report their active process count.
        /// </summary>
        public bool KernelScopeProofAvailable => true;

        public ExecutionNativeIsolationBinding? VerifiedIsolationBinding { get; }

        public string? ProcessScopeId { get; }

        /// <summary>
        /// Provenance counts as verified only when both a binding and a scope id were supplied;
        /// Start passes neither, so scopes it creates report false.
        /// </summary>
        public bool IsolationProvenanceVerified =>
            VerifiedIsolationBinding is not null && ProcessScopeId is not null;

        public int ProcessId => _process.ProcessId;

        public int GetActiveScopeProcessCount() =>
            _process.GetActiveScopeProcessCount();

        public DateTime StartedAtUtc { get; }

        public Stream StandardInput => _process.StandardInput;

        public Stream StandardOutput => _process.StandardOutput;

        public Stream StandardError => _process.StandardError;

        public Task<int> WaitForExitAsync(CancellationToken cancellationToken) =>
            _process.WaitForExitAsync(cancellationToken);

        public Task<bool> WaitForScopeEmptyAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken) =>
            _process.WaitForScopeEmptyAsync(timeout, cancellationToken);

        /// <summary>
        /// Terminate kills the process; Dispose only disposes it and does not kill it first.
        /// </summary>
        public void Terminate() => _process.Kill();
        public void Dispose() => _process.Dispose();
    }
}
