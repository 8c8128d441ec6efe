using System.Collections.Concurrent;
using System.Diagnostics;
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// The daemon's native execution worker for durable native work: whether a target scope can run
/// work here follows from the binding its binding source resolves. Work runs in an owned process
/// scope (Dramenex.NativeProcessIsolation) where this machine offers one; otherwise it fails with
/// native_process_scope_unavailable. A scope that offers kernel-scope proof is retained after its
/// process exits, under the claim that started it and an owner generation minted at start: proofs of
/// process termination and at-start cleanup are "proven" once that retained scope is empty, a live
/// scope is proven while its process runs, and an accepted acknowledgement releases the scope.
/// Anything else is answered "unavailable".
/// </summary>
public sealed class ExecutionNativeWorkerHost
{
    private readonly IDurableNativeExecutionBindingSource _bindings;
    /// <summary>
    /// Keyed by execution id. A scope without kernel-scope proof leaves when its supervision ends;
    /// one with proof stays until its termination proof is acknowledged.
    /// </summary>
    private readonly ConcurrentDictionary<string, OwnedScope> _running = new(StringComparer.Ordinal);
    /// <summary>Request digests of positive proofs given, by the owner generation they named.</summary>
    private readonly ConcurrentDictionary<string, string> _proven = new(StringComparer.Ordinal);

    /// <summary>
    /// Each instance mints its own owner generation, so a proof given for one start cannot be
    /// acknowledged against a later start of the same execution.
    /// </summary>
    private sealed class OwnedScope(string claimId, IDurableNativeExecutionOwnedProcessScope process)
    {
        public string ClaimId { get; } = claimId;
        public string OwnerGeneration { get; } = Guid.NewGuid().ToString("N");
        public IDurableNativeExecutionOwnedProcessScope Process { get; } = process;
        /// <summary>
        /// Set by the supervising task and read on request threads, hence volatile.
        /// </summary>
        public volatile bool Exited;
    }

    public ExecutionNativeWorkerHost(IDurableNativeExecutionBindingSource bindings) => _bindings = bindings;

    public async Task<DurableNativeExecutionWorkerReadiness> GetReadinessAsync(
        DurableNativeExecutionTargetScope scope,
        CancellationToken cancellationToken)
    {
        // The binding is resolved again on every call, so readiness reflects the server's current
        // answer.
        var resolution = await _bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false);
        return new DurableNativeExecutionWorkerReadiness(resolution.Status, resolution.Reason);
    }

    public Task<DurableNativeExecutionHostResult<DurableNativeExecutionRecord>> GetAsync(
        DurableNativeExecutionTargetScope scope, DurableNativeExecutionIdentity identity, CancellationToken cancellationToken) =>
        WithBindingAsync(scope, identity, DurableNativeExecutionOperation.Read, cancellationToken,
            binding => binding.Store.GetAsync(identity, cancellationToken));

    public Task<DurableNativeExecutionHostResult<DurableNativeExecutionOutputPage>> ReadOutputAsync(
        DurableNativeExecutionTargetScope scope, DurableNativeExecutionIdentity identity, int cursor, CancellationToken cancellationToken) =>
        WithBindingAsync(scope, identity, DurableNativeExecutionOperation.Output, cancellationToken,
            binding => binding.Store.ReadOutputAsync(identity, cursor, cancellationToken));

    public Task<DurableNativeExecutionHostResult<DurableNativeExecutionAttachment>> ReattachAsync(
        DurableNativeExecutionTargetScope scope, DurableNativeExecutionIdentity identity, int cursor, CancellationToken cancellationToken) =>
        WithBindingAsync(scope, identity, DurableNativeExecutionOperation.Read, cancellationToken, async binding =>
            new DurableNativeExecutionAttachment(
                await binding.Store.GetAsync(identity, cancellationToken).ConfigureAwait(false),
                await binding.Store.ReadOutputAsync(identity, cursor, cancellationToken).ConfigureAwait(false)));

    public Task<DurableNativeExecutionHostResult<DurableNativeExecutionRecord>> CancelFromControllerAsync(
        DurableNativeExecutionTargetScope scope, DurableNativeExecutionIdentity identity, string controllerOwner, CancellationToken cancellationToken) =>
        WithBindingAsync(scope, identity, DurableNativeExecutionOperation.Cancel, cancellationToken, async binding =>
        {
            // A store that supports controller cancellation is preferred; otherwise a plain cancel
            // request is recorded. A process running here is then ended at once instead of at the
            // next heartbeat.
            var record = binding.Store is IDurableNativeExecutionControllerCancellationStore controller
                ? await controller.CancelFromControllerAsync(identity, controllerOwner, cancellationToken).ConfigureAwait(false)
                : await binding.Store.RequestCancelAsync(identity, cancellationToken).ConfigureAwait(false);
            if (_running.TryGetValue(identity.ExecutionId, out var owned))
                owned.Process.Terminate();
            return record;
        });

    /// <summary>
    /// Claims the execution, records the start intent and starts the process; the output is
    /// appended and the execution completed in the background. The claimed record is returned.
    /// </summary>
    public Task<DurableNativeExecutionHostResult<DurableNativeExecutionRecord>> SubmitAsync(
        DurableNativeExecutionTargetScope scope, DurableNativeExecutionRequest request, CancellationToken cancellationToken) =>
        WithBindingAsync(scope, request.Identity, DurableNativeExecutionOperation.Start, cancellationToken, async binding =>
        {
            var store = binding.Store;
            var identity = request.Identity;
            var claim = await store.ClaimAsync(identity, binding.Options.EffectiveClaimLease, cancellationToken).ConfigureAwait(false);
            // A refused claim (not claimable, or claimed by another worker) leaves the record as it is.
            if (claim is null) return await store.GetAsync(identity, cancellationToken).ConfigureAwait(false);
            // On Linux native work runs only through the pinned start, in an isolated MXC scope.
            if (OperatingSystem.IsLinux() && store is IDurableNativeExecutionPinnedStartStore pinned)
                return await StartPinnedAsync(binding, pinned, request, claim, cancellationToken).ConfigureAwait(false);
            // Linux without a pinned-start store uses the MXC starter. Any platform other than
            // Windows and Linux has no starter and fails below.
            IDurableNativeExecutionOwnedProcessScopeStarter? starter = OperatingSystem.IsWindows()
                ? new NativeWindowsDurableExecutionProcessScopeStarter()
                : OperatingSystem.IsLinux() ? new MxcLinuxDurableExecutionProcessScopeStarter() : null;
            // An unavailable scope completes the claimed execution as failed rather than throwing,
            // so the claim is not left open.
            if (starter is null || !starter.IsAvailable(binding.Options.ProcessMemoryLimitBytes))
                return await store.CompleteAsync(identity, claim.ClaimId, DurableNativeExecutionState.Failed, null,
                    "native_process_scope_unavailable", cancellationToken).ConfigureAwait(false);
            // A refused start intent means no process is started, and the record is returned as it
            // stands.
            if (!await store.MarkStartIntentAsync(identity, claim.ClaimId, cancellationToken).ConfigureAwait(false))
                return await store.GetAsync(identity, cancellationToken).ConfigureAwait(false);

            var startInfo = new ProcessStartInfo(request.FileName)
            {
                WorkingDirectory = request.WorkingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var argument in request.Arguments) startInfo.ArgumentList.Add(argument);
            // These entries are added over the inherited environment and replace any variable of
            // the same name.
            foreach (var (name, value) in request.EphemeralEnvironment ?? new Dictionary<string, string>())
                startInfo.Environment[name] = value;
            var process = starter.Start(startInfo, binding.Options.ProcessMemoryLimitBytes);
            // The scope is registered before supervision starts, so SuperviseAsync's finally block
            // always finds this entry, even for a process that ends at once.
            _running[identity.ExecutionId] = new OwnedScope(claim.ClaimId, process);
            // Supervision runs detached. The caller gets the claimed record, not the outcome.
            _ = Task.Run(() => SuperviseAsync(binding, request, claim.ClaimId, process));
            return claim.Record;
        });

    /// <summary>
    /// The pinned start: the cell admits the claim, records its at-start cleanup pin and begins the
    /// command; the process then starts in an isolated scope bound to the pin's operation identity,
    /// its start is proven to the cell, and its execution is released. A refused start intent
    /// leaves the record as it is; a scope that cannot start completes the command as failed.
    /// </summary>
    private async Task<DurableNativeExecutionRecord> StartPinnedAsync(
        DurableNativeExecutionWorkerBinding binding, IDurableNativeExecutionPinnedStartStore pinned,
        DurableNativeExecutionRequest request, DurableNativeExecutionClaim claim, CancellationToken cancellationToken)
    {
        var store = binding.Store;
        var identity = request.Identity;
        // An accepted intent without a cleanup pin is treated like a refusal.
        var intent = await pinned.MarkStartIntentWithPinAsync(identity, claim.ClaimId, cancellationToken).ConfigureAwait(false);
        if (!intent.Accepted || intent.AtStartCleanupPin is not { } pin)
            return await store.GetAsync(identity, cancellationToken).ConfigureAwait(false);
        var options = binding.Options;
        // The directory is per execution and claim, so a new claim of the same execution never
        // reuses an earlier claim's home or tmp.
        var operationDirectory = Path.Combine(options.SpoolRoot, identity.ExecutionId, claim.ClaimId);
        // A fresh scope id is minted for every start.
        var processScopeId = "mxc-" + Guid.NewGuid().ToString("N");
        IDurableNativeExecutionOwnedProcessScope process;
        try
        {
            Directory.CreateDirectory(operationDirectory);
            var spec = new DurableNativeExecutionIsolatedProcessSpec
            {
                OperationIdentity = DurableNativeOperationIdentitySerializer.Serialize(identity, claim.ClaimId, pin.MachineBindingGeneration),
                IsolationBinding = binding.IsolationBinding ?? options.IsolationBinding
                    ?? throw new InvalidOperationException("native_isolation_binding_unavailable"),
                RuntimeId = options.ContainerRuntimeId,
                ExecutablePath = request.FileName,
                WorkingDirectory = request.WorkingDirectory,
                SourceWorkspaceDirectory = request.WorkingDirectory,
                OwnedOperationDirectory = operationDirectory,
                PrivateHomeDirectory = Path.Combine(operationDirectory, "home"),
                PrivateTempDirectory = Path.Combine(operationDirectory, "tmp"),
                Arguments = request.Arguments,
                ToolchainDirectories = options.ToolchainDirectories ?? [],
                Environment = request.EphemeralEnvironment ?? new Dictionary<string, string>(),
                MemoryLimitBytes = options.ProcessMemoryLimitBytes ?? DefaultIsolatedMemoryLimitBytes,
                TimeoutMs = request.TimeoutMs,
                ContainerImageDigest = options.ContainerImageDigest!,
                ProcessLimit = options.ProcessLimit,
                CpuLimitMillicores = options.CpuLimitMillicores,
            };
            // Failures while starting, including a missing isolation binding, become a failed
            // completion in the catch below.
            process = new MxcLinuxDurableExecutionProcessScopeStarter().StartIsolated(spec, processScopeId, cancellationToken);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException
            or PlatformNotSupportedException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return await store.CompleteAsync(identity, claim.ClaimId, DurableNativeExecutionState.Failed, null,
                "native_process_scope_unavailable", cancellationToken).ConfigureAwait(false);
        }
        // Registered before the proof call, so a cancel arriving meanwhile can reach the process.
        _running[identity.ExecutionId] = new OwnedScope(claim.ClaimId, process);
        // The proof is recorded only when the store accepts proofs and the process reports a
        // verified binding. A refused proof ends the process, and supervision still completes the
        // execution.
        if (store is IDurableNativeExecutionStartedIsolationProofClient proofs && process.VerifiedIsolationBinding is { } actual
            && !await proofs.RecordStartedIsolationProofAsync(identity, claim.ClaimId, pin, actual, process.ProcessScopeId!, process.ProcessId,
                new DateTimeOffset(process.StartedAtUtc).ToUnixTimeMilliseconds(), cancellationToken, null!, process.StartedMxcScopeEvidence!).ConfigureAwait(false))
            process.Terminate();
        // Release follows the proof attempt, so the process is released only after the proof is
        // recorded or the process is terminated.
        await process.ReleaseExecutionAsync(cancellationToken).ConfigureAwait(false);
        _ = Task.Run(() => SuperviseAsync(binding, request, claim.ClaimId, process));
        return claim.Record;
    }

    /// <summary>The isolated scope's memory when the binding names none: 1 GiB.</summary>
    private const long DefaultIsolatedMemoryLimitBytes = 1L << 30;

    public async Task<ExecutionNativeProcessTerminationResponse> ObserveProcessTerminationProofAsync(
        DurableNativeExecutionTargetScope scope, ExecutionNativeProcessTerminationRequest request, CancellationToken cancellationToken)
    {
        // The digest is computed before validation, so even an "unavailable" answer echoes it.
        var digest = ExecutionNativeProcessTerminationProtocol.ComputeRequestDigest(request);
        string? owner = null;
        try
        {
            // A request that does not match the scope yields an "unavailable" answer, not an
            // error.
            ExecutionNativeProcessTerminationProtocol.RequireRequest(request, scope.AccountId, scope.MachineId, scope.TargetId);
            if ((await GetReadinessAsync(scope, cancellationToken).ConfigureAwait(false)).IsReady)
                owner = await ProveEmptyAsync(request.ExecutionId, request.ClaimId, digest, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException) { }
        // Proof kind, observation time and owner generation are set only on a proven outcome.
        return new()
        {
            ContractVersion = "dramenex.native-process-termination.v1", RequestNonce = request.RequestNonce,
            RequestDigest = digest,
            AccountId = request.AccountId, MachineId = request.MachineId, TargetId = request.TargetId,
            ExecutionId = request.ExecutionId, ClaimId = request.ClaimId,
            Outcome = owner is null ? ExecutionNativeProcessTerminationProtocol.OutcomeUnavailable : ExecutionNativeProcessTerminationProtocol.OutcomeProven,
            ProofKind = owner is null ? null : ExecutionNativeProcessTerminationProtocol.ProofKindRetainedKernelScopeEmpty,
            ObservedAtUnixMilliseconds = owner is null ? null : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            OwnerGeneration = owner,
        };
    }

    public async Task<ExecutionNativeProcessTerminationAcknowledgementResponse> AcknowledgeProcessTerminationProofAsync(
        DurableNativeExecutionTargetScope scope, ExecutionNativeProcessTerminationAcknowledgementRequest request, CancellationToken cancellationToken)
    {
        // Acceptance needs readiness, a matching scope and a proof this host gave under the same
        // owner generation.
        var ready = (await GetReadinessAsync(scope, cancellationToken).ConfigureAwait(false)).IsReady;
        return new()
        {
            ContractVersion = "dramenex.native-process-termination.v1", RequestNonce = request.RequestNonce,
            RequestDigest = request.RequestDigest, AccountId = request.AccountId, MachineId = request.MachineId,
            TargetId = request.TargetId, ExecutionId = request.ExecutionId, ClaimId = request.ClaimId,
            OwnerGeneration = request.OwnerGeneration,
            Accepted = ready && request.AccountId == scope.AccountId && request.MachineId == scope.MachineId && request.TargetId == scope.TargetId
                && Acknowledge(request.ExecutionId, request.ClaimId, request.OwnerGeneration, request.RequestDigest),
        };
    }

    public async Task<ExecutionNativeAtStartCleanupChallengeResponse> ObserveAtStartCleanupProofAsync(
        ExecutionNativeWorkRouteBinding route, ExecutionNativeAtStartCleanupChallengeRequest request, CancellationToken cancellationToken)
    {
        var digest = ExecutionNativeAtStartCleanupProtocol.ComputeRequestDigest(request);
        string? owner = null;
        try
        {
            ExecutionNativeAtStartCleanupProtocol.RequireRequest(request, route);
            // The claim to check comes from the request's pin, and the execution from the route.
            if ((await GetReadinessAsync(ToScope(route), cancellationToken).ConfigureAwait(false)).IsReady)
                owner = await ProveEmptyAsync(route.ExecutionId, request.Pin.ClaimId, digest, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException) { }
        return new()
        {
            ContractVersion = "dramenex.native-at-start-cleanup.v1", RequestNonce = request.RequestNonce,
            RequestDigest = digest,
            PinDigest = request.PinDigest, AccountId = route.AccountId, MachineId = route.MachineId,
            TargetId = route.TargetId, ExecutionId = route.ExecutionId, ClaimId = request.Pin.ClaimId,
            Outcome = owner is null ? ExecutionNativeAtStartCleanupProtocol.OutcomeUnavailable : ExecutionNativeAtStartCleanupProtocol.OutcomeProven,
            ProofKind = owner is null ? null : ExecutionNativeAtStartCleanupProtocol.ProofKindRetainedKernelScopeEmpty,
            ObservedAtUnixMilliseconds = owner is null ? null : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            OwnerGeneration = owner,
        };
    }

    public async Task<ExecutionNativeAtStartCleanupAcknowledgementResponse> AcknowledgeAtStartCleanupProof(
        ExecutionNativeWorkRouteBinding route, ExecutionNativeAtStartCleanupAcknowledgementRequest request, CancellationToken cancellationToken)
    {
        // Beyond the termination acknowledgement, the execution id must also match the route.
        var ready = (await GetReadinessAsync(ToScope(route), cancellationToken).ConfigureAwait(false)).IsReady;
        return new()
        {
            ContractVersion = "dramenex.native-at-start-cleanup.v1", RequestNonce = request.RequestNonce,
            RequestDigest = request.RequestDigest, PinDigest = request.PinDigest, AccountId = request.AccountId,
            MachineId = request.MachineId, TargetId = request.TargetId, ExecutionId = request.ExecutionId,
            ClaimId = request.ClaimId, OwnerGeneration = request.OwnerGeneration,
            Accepted = ready && request.AccountId == route.AccountId && request.MachineId == route.MachineId
                && request.TargetId == route.TargetId && request.ExecutionId == route.ExecutionId
                && Acknowledge(request.ExecutionId, request.ClaimId, request.OwnerGeneration, request.RequestDigest),
        };
    }

    /// <summary>
    /// Proven while the pinned claim's process runs in a scope that offers kernel-scope proof; the
    /// running root process is the scope's one counted process.
    /// </summary>
    public async Task<ExecutionNativeLiveScopeResponse> ObserveLiveScopeProofAsync(
        ExecutionNativeWorkRouteBinding route, ExecutionNativeLiveScopeRequest request, CancellationToken cancellationToken)
    {
        // Unlike the termination and cleanup observations, an unavailable live scope is thrown
        // rather than answered.
        var normalized = ExecutionNativeLiveScopeProtocol.RequireDaemonRequest(request, route);
        if (!(await GetReadinessAsync(ToScope(route), cancellationToken).ConfigureAwait(false)).IsReady
            || !_running.TryGetValue(route.ExecutionId, out var owned) || owned.ClaimId != normalized.Pin.ClaimId
            || owned.Exited || !owned.Process.KernelScopeProofAvailable)
            throw new InvalidOperationException("native_live_scope_unavailable");
        return new()
        {
            ContractVersion = ExecutionNativeLiveScopeProtocol.ContractVersion, RequestEcho = normalized,
            RequestDigest = ExecutionNativeLiveScopeProtocol.ComputeRequestDigest(normalized), PinDigest = normalized.PinDigest,
            ProofKind = ExecutionNativeLiveScopeProtocol.ProofKindLiveKernelScope, State = ExecutionNativeLiveScopeProtocol.StateLive,
            KernelScopeProcessCount = 1, ObservedAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            OwnerGeneration = owned.OwnerGeneration,
        };
    }

    /// <summary>
    /// The owner generation when the claim's retained scope has exited and is empty; the request
    /// digest is remembered for the acknowledgement.
    /// </summary>
    private async Task<string?> ProveEmptyAsync(string executionId, string claimId, string requestDigest, CancellationToken cancellationToken)
    {
        // The scope is given up to 5 seconds to empty. A timeout, a different claim or a
        // still-running process gives no proof.
        if (!_running.TryGetValue(executionId, out var owned) || owned.ClaimId != claimId || !owned.Exited
            || !owned.Process.KernelScopeProofAvailable
            || !await owned.Process.WaitForScopeEmptyAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
            return null;
        // Remembered under the request digest so that only an acknowledgement naming this proof
        // can release the scope.
        _proven[requestDigest] = owned.OwnerGeneration;
        return owned.OwnerGeneration;
    }

    /// <summary>
    /// Accepts a proof this host gave under the same owner generation and releases the retained
    /// scope; a repeat of an accepted acknowledgement is accepted again.
    /// </summary>
    private bool Acknowledge(string executionId, string claimId, string ownerGeneration, string requestDigest)
    {
        // The digest must map to exactly the generation being acknowledged.
        if (!_proven.TryGetValue(requestDigest, out var owner) || owner != ownerGeneration) return false;
        // Removal takes only this exact entry, so a newer scope under the same execution id stays.
        // A repeat finds nothing to remove and still returns true.
        if (_running.TryGetValue(executionId, out var owned) && owned.OwnerGeneration == ownerGeneration && owned.ClaimId == claimId
            && _running.TryRemove(new KeyValuePair<string, OwnedScope>(executionId, owned)))
            owned.Process.Dispose();
        return true;
    }

    private static DurableNativeExecutionTargetScope ToScope(ExecutionNativeWorkRouteBinding route) =>
        new(route.AccountId, route.MachineId, route.TargetId);

    /// <summary>
    /// Resolves the scope's binding; when it is not ready the readiness is the answer. The identity
    /// must belong to the scope, and the binding's authority must allow the operation.
    /// </summary>
    private async Task<DurableNativeExecutionHostResult<T>> WithBindingAsync<T>(
        DurableNativeExecutionTargetScope scope,
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken,
        Func<DurableNativeExecutionWorkerBinding, Task<T>> action)
    {
        var resolution = await _bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false);
        var readiness = new DurableNativeExecutionWorkerReadiness(resolution.Status, resolution.Reason);
        // A binding that is not ready is returned as a result carrying a default value, not
        // thrown.
        if (!readiness.IsReady || resolution.Binding is not { } binding)
            return new(readiness, default!);
        // An identity outside the scope, or an operation the authority refuses, throws rather than
        // returning a result.
        if (!string.Equals(identity.AccountId, scope.AccountId, StringComparison.Ordinal)
            || !string.Equals(identity.MachineId, scope.MachineId, StringComparison.Ordinal)
            || !string.Equals(identity.TargetId, scope.TargetId, StringComparison.Ordinal)
            || !await binding.Authority.IsAuthorizedAsync(identity, operation, cancellationToken).ConfigureAwait(false))
            throw new UnauthorizedAccessException("native_execution_not_authorized");
        return new(readiness, await action(binding).ConfigureAwait(false));
    }

    private async Task SuperviseAsync(
        DurableNativeExecutionWorkerBinding binding,
        DurableNativeExecutionRequest request,
        string claimId,
        IDurableNativeExecutionOwnedProcessScope process)
    {
        var store = binding.Store;
        var identity = request.Identity;
        try
        {
            // Standard input is closed at once, so the process reads end-of-input and is never
            // given input.
            process.StandardInput.Dispose();
            var pumps = Task.WhenAll(
                PumpAsync(store, identity, claimId, "stdout", process.StandardOutput, binding.Options.MaxOutputBytesPerStream),
                PumpAsync(store, identity, claimId, "stderr", process.StandardError, binding.Options.MaxOutputBytesPerStream));
            // A timeout of zero or below means no limit (Timeout.Infinite).
            using var timeout = new CancellationTokenSource(request.TimeoutMs > 0 ? request.TimeoutMs : Timeout.Infinite);
            var exit = process.WaitForExitAsync(timeout.Token);
            // The claim is renewed each heartbeat; a cancel requested meanwhile ends the process.
            while (!exit.IsCompleted)
            {
                // The loop wakes on exit or once per heartbeat, whichever comes first.
                await Task.WhenAny(exit, Task.Delay(binding.Options.EffectiveHeartbeatInterval)).ConfigureAwait(false);
                if (exit.IsCompleted) break;
                // The caller's token is not available to this detached task, so store calls use
                // CancellationToken.None.
                await store.RenewClaimAsync(identity, claimId, binding.Options.EffectiveClaimLease, CancellationToken.None).ConfigureAwait(false);
                if ((await store.GetAsync(identity, CancellationToken.None).ConfigureAwait(false)).CancelRequested)
                    process.Terminate();
            }

            string state;
            int? exitCode = null;
            try
            {
                // The timeout cancels the wait, which throws OperationCanceledException and leads
                // to TimedOut.
                exitCode = await exit.ConfigureAwait(false);
                var record = await store.GetAsync(identity, CancellationToken.None).ConfigureAwait(false);
                // A requested cancel outranks the exit code. Otherwise exit code 0 succeeds and
                // anything else fails.
                state = record.CancelRequested ? DurableNativeExecutionState.Cancelled
                    : exitCode == 0 ? DurableNativeExecutionState.Succeeded : DurableNativeExecutionState.Failed;
            }
            catch (OperationCanceledException)
            {
                process.Terminate();
                state = DurableNativeExecutionState.TimedOut;
            }
            // Both pumps finish before completion, so all capped output is appended before the
            // record is completed.
            await pumps.ConfigureAwait(false);
            await store.CompleteAsync(identity, claimId, state, exitCode, null, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            process.Terminate();
            await store.CompleteAsync(identity, claimId, DurableNativeExecutionState.Failed, null, "native_process_failed", CancellationToken.None)
                .ConfigureAwait(false);
        }
        finally
        {
            // A scope with kernel-scope proof stays until its termination proof is acknowledged.
            if (_running.TryGetValue(identity.ExecutionId, out var owned) && owned.Process == process && process.KernelScopeProofAvailable)
                owned.Exited = true;
            else
            {
                // Without kernel-scope proof, or once the entry belongs to another process,
                // nothing needs to be kept.
                _running.TryRemove(identity.ExecutionId, out _);
                process.Dispose();
            }
        }
    }

    private static async Task PumpAsync(
        IDurableNativeExecutionStore store, DurableNativeExecutionIdentity identity, string claimId,
        string stream, Stream source, int maxBytes)
    {
        // The cap counts characters read, not encoded bytes.
        using var reader = new StreamReader(source);
        var buffer = new char[4096];
        var written = 0;
        int read;
        while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            // Past the cap, reads continue so the pipe keeps draining, but nothing more is stored.
            // With a cap of 10 and reads of 8 and 8, 8 characters are appended, then 2 marked as
            // the last, then the rest is dropped.
            if (written >= maxBytes) continue;
            var text = new string(buffer, 0, Math.Min(read, maxBytes - written));
            written += text.Length;
            // The flag is true only on the append that reaches the cap.
            await store.AppendOutputAsync(identity, claimId, stream, text, written >= maxBytes, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
