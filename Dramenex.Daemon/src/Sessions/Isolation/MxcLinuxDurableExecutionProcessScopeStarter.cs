/*
 * Starts or recovers Linux MXC/bwrap-isolated processes for durable execution. It turns a durable
 * spec into a native spec, launches it through a supervisor invocation that is validated once at
 * construction, and checks the returned unit scope against the requested binding, scope id and
 * measured limits before wrapping it. StartIsolated and Recover share this validate-then-wrap
 * path. When validation fails, the scope is terminated and is disposed only if it then reports
 * empty; otherwise it is kept in a shared bag. RecoverEmptyAsync handles cold cleanup separately:
 * it authenticates a descriptor, requires MXC proof, rebuilds the operation identity and hands the
 * recovered empty scope to a custody object.
 */
using System.Collections.Concurrent;
using Dramenex.Contracts.Execution;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Daemon.Sessions.Isolation;

internal sealed class MxcLinuxDurableExecutionProcessScopeStarter : IDurableNativeExecutionOwnedProcessScopeStarter
{
    /// <summary>
    /// Normalized copy of the supervisor invocation produced by RequireInvocation; every start and
    /// recovery passes this same instance to the native scope.
    /// </summary>
    private readonly NativeMxcLinuxSupervisorInvocation _invocation;
    /// <summary>
    /// Holds scopes that failed validation and could not be confirmed empty, so a unit that may
    /// still have live processes is kept referenced instead of disposed. ConcurrentBag lets
    /// concurrent failing starts add entries without a lock.
    /// </summary>
    private readonly ConcurrentBag<NativeMxcLinuxUnitScope> _unconfirmedScopes = [];

    /// <summary>
    /// Resolves the supervisor from the current host and then runs the same validation as the
    /// internal constructor, so construction throws on non-Linux systems.
    /// </summary>
    public MxcLinuxDurableExecutionProcessScopeStarter()
        : this(NativeMxcLinuxSupervisorInvocation.ResolveCurrentDramenexHost())
    {
    }

    internal MxcLinuxDurableExecutionProcessScopeStarter(NativeMxcLinuxSupervisorInvocation invocation)
    {
        _invocation = RequireInvocation(invocation);
    }

    /// <summary>
    /// Reports availability only on Linux and only for a non-null limit inside the range. A null
    /// limit fails the pattern, so a request with no limit or with 32 MiB returns false, while 64
    /// MiB returns true.
    /// </summary>
    public bool IsAvailable(long? memoryLimitBytes)
    {
        // The bounded supervisor/bwrap schema supports 64 MiB through 256 GiB.
        return OperatingSystem.IsLinux()
            && memoryLimitBytes is >= 67108864L
                and <= 274877906944L;
    }

    public IDurableNativeExecutionOwnedProcessScope Start(
        System.Diagnostics.ProcessStartInfo startInfo,
        long? memoryLimitBytes)
    {
        // The null check runs first, so a null start info surfaces as ArgumentNullException rather
        // than the platform error.
        ArgumentNullException.ThrowIfNull(startInfo);
        // The generic start path carries no MXC contract or pinned supervisor invocation.
        // Durable execution must use StartIsolated.
        throw new PlatformNotSupportedException("mxc_requires_pinned_native_start");
    }

    public IDurableNativeExecutionOwnedProcessScope StartIsolated(
        DurableNativeExecutionIsolatedProcessSpec spec,
        string processScopeId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Cancellation is checked here only before conversion; after that, the token is passed
        // into the native start.
        cancellationToken.ThrowIfCancellationRequested();
        // ToNativeSpec throws before any process exists if the spec is outside the single
        // qualified MXC configuration.
        var nativeSpec = ToNativeSpec(spec);
        var scope = NativeMxcLinuxUnitScope.Start(
            nativeSpec,
            processScopeId,
            _invocation,
            cancellationToken);
        // From here this method owns the started scope until it is wrapped, so any validation
        // failure must clean it up before rethrowing.
        try
        {
            var facts = ValidateReturnedScope(spec, processScopeId, scope);
            return new MxcOwnedProcessScope(scope, facts);
        }
        catch
        {
            // Cleanup runs synchronously and can block for up to the 15-second empty wait before
            // the original exception is rethrown.
            RetainOrDisposeOnlyAfterPositiveEmpty(scope);
            throw;
        }
    }

    /// <summary>
    /// Reattaches to an existing unit by owned directory, operation identity and scope id. It then
    /// applies the same validation and failure cleanup as StartIsolated, so a recovered scope must
    /// also match the spec's binding and limits.
    /// </summary>
    internal IDurableNativeExecutionOwnedProcessScope Recover(
        DurableNativeExecutionIsolatedProcessSpec spec,
        string processScopeId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        cancellationToken.ThrowIfCancellationRequested();
        var scope = NativeMxcLinuxUnitScope.Recover(
            spec.OwnedOperationDirectory,
            spec.OperationIdentity,
            processScopeId,
            _invocation,
            cancellationToken);
        try
        {
            var facts = ValidateReturnedScope(spec, processScopeId, scope);
            return new MxcOwnedProcessScope(scope, facts);
        }
        catch
        {
            RetainOrDisposeOnlyAfterPositiveEmpty(scope);
            throw;
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the host or the expected system is not Linux, when
    /// the descriptor fails authentication, or when the proof is not an MXC proof. Only after all
    /// of these pass does it try to recover the unit.
    /// </summary>
    public ValueTask<IDurableNativeExecutionVerifiedEmptyScopeCustody?> RecoverEmptyAsync(
        string ownedOperationDirectory,
        ExecutionNativeAtStartCleanupPin expectedPin,
        ExecutionNativeColdCleanupRecoveryDescriptor descriptor,
        ExecutionNativeWorkRouteBinding authenticatedRoute,
        string expectedOperatingSystem,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsLinux()
            || !string.Equals(expectedOperatingSystem, "linux", StringComparison.Ordinal))
        {
            return ValueTask.FromResult<IDurableNativeExecutionVerifiedEmptyScopeCustody?>(null);
        }

        ExecutionNativeColdCleanupRecoveryDescriptor authenticatedDescriptor;
        try
        {
            // Require checks the descriptor against the pin, route and operating system and
            // returns the authenticated descriptor; everything below reads that result, not the
            // caller's descriptor.
            authenticatedDescriptor = ExecutionNativeColdCleanupRecoveryDescriptorProtocol.Require(
                descriptor,
                expectedPin,
                authenticatedRoute,
                expectedOperatingSystem);
        }
        catch (ExecutionNativeColdCleanupRecoveryDescriptorProtocolException)
        {
            return ValueTask.FromResult<IDurableNativeExecutionVerifiedEmptyScopeCustody?>(null);
        }

        // The exact MXC proof is required before touching a unit.
        var proof = authenticatedDescriptor.StartedIsolationProof;
        // Container evidence, a missing MXC measurement, a different profile, a non-positive
        // process id or a blank scope id all mean the unit is left untouched.
        if (proof.MxcScopeEvidence is null
            || proof.ContainerScopeEvidence is not null
            || proof.IsolationBinding.IsolationProfile != "linux-mxc-bwrap-v1"
            || proof.ProcessId <= 0
            || string.IsNullOrWhiteSpace(proof.ProcessScopeId))
        {
            return ValueTask.FromResult<IDurableNativeExecutionVerifiedEmptyScopeCustody?>(null);
        }

        var pin = authenticatedDescriptor.Pin;
        // Rebuilds the serialized operation identity from the authenticated pin fields, its claim
        // id and its binding generation. The same string goes to RecoverEmpty and into the
        // custody.
        var operationIdentity = DurableNativeOperationIdentitySerializer.Serialize(
            new DurableNativeExecutionIdentity(
                pin.AccountId,
                pin.MachineId,
                pin.TargetId,
                pin.RunId,
                pin.AttemptId,
                pin.OperationId,
                pin.ExecutionId,
                pin.Fence),
            pin.ClaimId,
            pin.MachineBindingGeneration);

        // Holding the scope in a nullable local lets the finally block dispose it only while this
        // method still owns it.
        NativeMxcLinuxUnitScope? scope = null;
        try
        {
            scope = NativeMxcLinuxUnitScope.RecoverEmpty(
                ownedOperationDirectory,
                operationIdentity,
                proof.ProcessScopeId,
                _invocation,
                proof.MxcScopeEvidence,
                cancellationToken);
            // If cancellation arrives after recovery, this throw reaches the finally block with
            // scope still set, so the recovered scope is disposed.
            cancellationToken.ThrowIfCancellationRequested();
            var custody = new DurableNativeExecutionVerifiedEmptyScopeCustody(
                scope,
                authenticatedDescriptor,
                operationIdentity);
            // Clearing the local after the custody takes the scope stops the finally block from
            // disposing a scope the custody now owns. If RecoverEmpty itself throws, scope is
            // still null and nothing is disposed.
            scope = null;
            return ValueTask.FromResult<IDurableNativeExecutionVerifiedEmptyScopeCustody?>(custody);
        }
        finally
        {
            scope?.Dispose();
        }
    }

    /// <summary>
    /// Terminates the scope, then blocks for up to 15 seconds waiting for it to report empty. Only
    /// a positive empty result leads to Dispose; a false result, a timeout or any exception during
    /// the wait keeps the scope in _unconfirmedScopes instead.
    /// </summary>
    private void RetainOrDisposeOnlyAfterPositiveEmpty(NativeMxcLinuxUnitScope scope)
    {
        try
        {
            scope.Terminate();
        }
        catch
        {
            // Termination failures are ignored; a scope not confirmed empty is retained
            // rather than disposed.
        }

        try
        {
            // CancellationToken.None bounds the wait by the timeout alone, independent of the
            // caller's token, which may already be cancelled.
            if (scope.WaitForScopeEmptyAsync(TimeSpan.FromSeconds(15), CancellationToken.None)
                .GetAwaiter()
                .GetResult())
            {
                scope.Dispose();
            }
            else
            {
                _unconfirmedScopes.Add(scope);
            }
        }
        catch
        {
            _unconfirmedScopes.Add(scope);
        }
    }

    /// <summary>
    /// Only one configuration qualifies: profile linux-mxc-bwrap-v1, runtime mxc-bwrap, no
    /// container image, process limit 128, 2000 millicores, and memory in the same range
    /// IsAvailable accepts. Anything else throws before a native spec is built.
    /// </summary>
    private static NativeMxcLinuxProcessSpec ToNativeSpec(DurableNativeExecutionIsolatedProcessSpec spec)
    {
        if (spec.IsolationBinding.IsolationProfile != "linux-mxc-bwrap-v1"
            || spec.RuntimeId != "mxc-bwrap"
            || spec.ContainerImageDigest is not null
            || spec.ProcessLimit != 128
            || spec.CpuLimitMillicores != 2000
            || spec.MemoryLimitBytes is < 67108864L
                or > 274877906944L)
        {
            throw new InvalidOperationException("mxc_process_configuration_unqualified");
        }

        // Arguments, toolchain directories and environment are copied into new collections, so
        // later changes to the caller's spec do not alter the native spec. Environment keys
        // compare ordinally, so names that differ only in case stay distinct.
        var nativeSpec = new NativeMxcLinuxProcessSpec
        {
            OperationIdentity = spec.OperationIdentity,
            IsolationBinding = ExecutionNativeIsolationPolicy.Require(
                spec.IsolationBinding,
                "linux"),
            ExecutablePath = spec.ExecutablePath,
            WorkingDirectory = spec.WorkingDirectory,
            SourceWorkspaceDirectory = spec.SourceWorkspaceDirectory,
            OwnedOperationDirectory = spec.OwnedOperationDirectory,
            PrivateHomeDirectory = spec.PrivateHomeDirectory,
            PrivateTempDirectory = spec.PrivateTempDirectory,
            Arguments = Array.AsReadOnly(spec.Arguments.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(spec.ToolchainDirectories.ToArray()),
            Environment = new Dictionary<string, string>(spec.Environment, StringComparer.Ordinal),
            MemoryLimitBytes = spec.MemoryLimitBytes,
            ProcessLimit = spec.ProcessLimit,
            CpuLimitMillicores = spec.CpuLimitMillicores,
            TimeoutMs = spec.TimeoutMs
        };
        // The native protocol applies its own checks to the finished spec before it is returned.
        NativeMxcLinuxProtocol.RequireSpec(nativeSpec);
        return nativeSpec;
    }

    /// <summary>
    /// Accepts an invocation only on Linux, with a fully qualified executable, 1 to 16 prefix
    /// arguments that are non-blank, free of NUL and at most 4096 characters, and 1 to 32 fully
    /// qualified search directories. An accepted invocation is rebuilt with full paths and
    /// read-only copied lists.
    /// </summary>
    private static NativeMxcLinuxSupervisorInvocation RequireInvocation(
        NativeMxcLinuxSupervisorInvocation invocation)
    {
        if (!OperatingSystem.IsLinux()
            || invocation is null
            || string.IsNullOrWhiteSpace(invocation.ExecutablePath)
            || !Path.IsPathFullyQualified(invocation.ExecutablePath)
            || invocation.ArgumentsPrefix is null
            || invocation.ArgumentsPrefix.Count is < 1 or > 16
            || invocation.ArgumentsPrefix.Any(argument =>
                string.IsNullOrWhiteSpace(argument) || argument.Contains('\0') || argument.Length > 4096)
            || invocation.RuntimeSearchDirectories is null
            || invocation.RuntimeSearchDirectories.Count is < 1 or > 32
            || invocation.RuntimeSearchDirectories.Any(path =>
                string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)))
        {
            throw new InvalidOperationException("mxc_supervisor_invocation_invalid");
        }

        return new NativeMxcLinuxSupervisorInvocation(
            Path.GetFullPath(invocation.ExecutablePath),
            Array.AsReadOnly(invocation.ArgumentsPrefix.ToArray()),
            Array.AsReadOnly(invocation.RuntimeSearchDirectories
                .Select(Path.GetFullPath)
                .ToArray()));
    }

    /// <summary>
    /// Throws unless the scope carries a measurement, a positive process id, a start time and a
    /// verified binding, the values pass the started-isolation proof protocol, and they match the
    /// spec exactly.
    /// </summary>
    private static ValidatedScopeFacts ValidateReturnedScope(
        DurableNativeExecutionIsolatedProcessSpec spec,
        string processScopeId,
        NativeMxcLinuxUnitScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var measurement = scope.Measurement
            ?? throw new InvalidOperationException("mxc_scope_measurement_missing");
        var processId = scope.ProcessId;
        if (processId <= 0)
        {
            throw new InvalidOperationException("mxc_scope_process_id_missing");
        }

        // The start time must be a positive Unix millisecond timestamp.
        var startedAtUnixMilliseconds = scope.StartedAtUtc.ToUnixTimeMilliseconds();
        if (startedAtUnixMilliseconds <= 0)
        {
            throw new InvalidOperationException("mxc_scope_start_time_missing");
        }

        var binding = scope.VerifiedIsolationBinding
            ?? throw new InvalidOperationException("mxc_scope_binding_missing");
        // Builds a proof from fixed identity, claim, generation and digest values together with
        // the scope's spec binding, scope id, process id, start time and MXC measurement. It is
        // then checked against its own identity fields, so the protocol check tests the
        // scope-derived parts under the Linux rules.
        var proof = ExecutionNativeStartedIsolationProofProtocol.Create(
            new ExecutionNativeMachineIdentity
            {
                ContractVersion = "dramenex.native-work.v1",
                AccountId = "probe-account",
                MachineId = "probe-machine",
                TargetId = "probe-target",
                RunId = "probe-run",
                AttemptId = "probe-attempt",
                OperationId = "probe-operation",
                ExecutionId = "probe-execution",
                Fence = "probe-fence"
            },
            "probe-claim",
            "probe-generation",
            "sha256:" + new string('0', 64),
            "sha256:" + new string('0', 64),
            spec.IsolationBinding,
            processScopeId,
            processId,
            startedAtUnixMilliseconds,
            (ExecutionNativeStartedContainerScopeEvidence?)null,
            measurement,
            (ExecutionNativeStartedWindowsLpacScopeEvidence?)null);
        ExecutionNativeStartedIsolationProofProtocol.RequireProof(
            proof,
            proof.Identity,
            proof.ClaimId,
            proof.MachineBindingGeneration,
            processScopeId,
            "linux");

        // The returned scope must match the requested binding, scope id, process and
        // measured resource limits exactly.
        if (binding != spec.IsolationBinding
            || scope.ProcessScopeId != processScopeId
            || !scope.IsolationProvenanceVerified
            || !scope.KernelScopeProofAvailable
            || measurement.MemoryLimitBytes != spec.MemoryLimitBytes
            || measurement.ProcessLimit != spec.ProcessLimit
            || measurement.CpuLimitMillicores != spec.CpuLimitMillicores
            || measurement.WorkloadHostProcessId != processId)
        {
            throw new InvalidOperationException("mxc_scope_proof_mismatch");
        }

        // Copies keep the validated evidence from later mutation by callers.
        return new ValidatedScopeFacts(
            measurement with { },
            binding with { },
            scope.ProcessScopeId,
            processId,
            scope.StartedAtUtc,
            scope.KernelScopeProofAvailable,
            scope.IsolationProvenanceVerified);
    }

    /// <summary>
    /// Snapshot of the checked scope values; the wrapper answers its identity and evidence
    /// properties from this record, not from the live scope.
    /// </summary>
    private sealed record ValidatedScopeFacts(
        ExecutionNativeStartedMxcScopeEvidence Measurement,
        ExecutionNativeIsolationBinding VerifiedIsolationBinding,
        string ProcessScopeId,
        int ProcessId,
        DateTimeOffset StartedAtUtc,
        bool KernelScopeProofAvailable,
        bool IsolationProvenanceVerified);

    /// <summary>
    /// Wraps a validated native scope. Identity and evidence properties come from the validated
    /// facts, while process count, streams, waits, termination and disposal go straight to the
    /// native scope.
    /// </summary>
    private sealed class MxcOwnedProcessScope : IDurableNativeExecutionOwnedProcessScope
    {
        private NativeMxcLinuxUnitScope _scope;
        private ValidatedScopeFacts _facts;

        public MxcOwnedProcessScope(
            NativeMxcLinuxUnitScope scope,
            ValidatedScopeFacts facts)
        {
            _scope = scope;
            _facts = facts;
        }

        public bool KernelScopeProofAvailable => _facts.KernelScopeProofAvailable;
        public ExecutionNativeIsolationBinding VerifiedIsolationBinding => _facts.VerifiedIsolationBinding;
        public string ProcessScopeId => _facts.ProcessScopeId;
        public ExecutionNativeStartedMxcScopeEvidence StartedMxcScopeEvidence => _facts.Measurement;
        public bool IsolationProvenanceVerified => _facts.IsolationProvenanceVerified;
        public int ProcessId => _facts.ProcessId;

        /// <summary>
        /// Queried live from the native scope on each call, unlike the fixed facts above.
        /// </summary>
        public int GetActiveScopeProcessCount() => _scope.GetActiveScopeProcessCount();

        /// <summary>
        /// The stored DateTimeOffset is converted to a UTC DateTime because the interface exposes
        /// DateTime.
        /// </summary>
        public DateTime StartedAtUtc => _facts.StartedAtUtc.UtcDateTime;
        public Stream StandardInput => _scope.StdInput;
        public Stream StandardOutput => _scope.StdOut;
        public Stream StandardError => _scope.StdErr;

        public ValueTask ReleaseExecutionAsync(
            CancellationToken cancellationToken = default)
        {
            return _scope.ReleaseExecutionAsync(cancellationToken);
        }

        public Task<int> WaitForExitAsync(CancellationToken cancellationToken)
        {
            return _scope.WaitForExitAsync(cancellationToken);
        }

        public Task<bool> WaitForScopeEmptyAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            return _scope.WaitForScopeEmptyAsync(timeout, cancellationToken);
        }

        public void Terminate()
        {
            _scope.Terminate();
        }

        public void Dispose()
        {
            // Dispose does not call Terminate first; whether disposal stops running processes
            // depends on the native scope.
            _scope.Dispose();
        }
    }
}
