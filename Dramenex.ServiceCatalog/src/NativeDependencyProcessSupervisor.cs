/*
 * Admits, starts and supervises one contained native-service process per binding, where a binding
 * is keyed by a SHA-256 of the request's identity fields, and routes operation calls to that
 * process over local IPC. AcquireAsync snapshots, validates and admits a request. Then, holding
 * the supervisor-wide lifecycle gate and the binding's own gate, it counts an owner and calls
 * EnsureRunningAsync, which retries LaunchAndHealthCheckAsync with backoff and quarantines after
 * repeated failures. InvokeAsync and InvokeStreamingAsync check the operation allowlist and body
 * limit, and mark the session failed when the session call throws; a streaming call keeps the
 * binding gate until its returned stream's completion runs FinishStreamingAsync. ReleaseAsync and
 * DisposeAsync cancel any active stream, stop sessions, remove bindings and dispose host bootstrap
 * material.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Pipes;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Owns digest-bound native-service containment and its RID-specific local IPC.
/// Methods for one binding serialize concurrent access.
/// </summary>
public sealed class NativeDependencyProcessSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Bounds how long a launched process has to connect to its IPC endpoint; an IOException from
    /// that connection wait is reported as startup_health_timeout.
    /// </summary>
    public static readonly TimeSpan StartupHealthTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// RestartCount may equal this value and still launch; the binding is quarantined once the
    /// count exceeds it, so from a count of zero EnsureRunningAsync makes one initial attempt plus
    /// three backed-off retries.
    /// </summary>
    public const int MaximumRestarts = 3;
    public const int MaximumRejectedClientsPerStartup = 8;
    /// <summary>
    /// Indexed by RestartCount - 1 before each relaunch, so counts 1, 2 and 3 wait 100 ms, 500 ms
    /// and 2 s; the MaximumRestarts check runs first, so the index never passes the third entry.
    /// </summary>
    public static readonly TimeSpan[] RestartBackoff =
    [
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(2)
    ];

    // Native adapters fail closed with these codes when the host-owned, unexported credential/bootstrap pipe
    // cannot provide a usable startup contract.
    private const string BootstrapCredentialsUnavailableCode = "native_service_credentials_unavailable";
    /// <summary>
    /// These two are the only failure codes ValidateHostBootstrapResponse accepts, and
    /// EnsureRunningAsync quarantines a binding at once when startup throws either one, skipping
    /// the remaining backoff retries.
    /// </summary>
    private const string BootstrapNetworkUnavailableCode = "native_network_unavailable";
    private readonly NativeDependencyArtifactStager _stager;
    private readonly INativeDependencyApprovalRegistry _approvalRegistry;
    /// <summary>
    /// Normalized to a full path once in the constructor and then passed into every process
    /// security grant.
    /// </summary>
    private readonly string _privateDataRoot;
    /// <summary>
    /// Keyed by the hashed id from ComputeBindingId; entries are removed with the key/value
    /// overload of TryRemove, which removes an entry only while the stored value still equals the
    /// state being torn down.
    /// </summary>
    private readonly ConcurrentDictionary<string, NativeDependencyBindingState> _bindings = new(StringComparer.Ordinal);
    /// <summary>
    /// Supervisor-wide serializer held for the whole of AcquireAsync and DisposeCoreAsync, so
    /// disposal cannot interleave with an acquisition; release and streaming use only each state's
    /// own Gate.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards creation of _disposeTask so that concurrent DisposeAsync calls share one shutdown
    /// task.
    /// </summary>
    private readonly object _disposeSync = new();
    private Task? _disposeTask;
    /// <summary>
    /// Set to 1 before shutdown starts and read by AcquireAsync under the lifecycle gate; nothing
    /// resets it, so a retried dispose still refuses new acquisitions.
    /// </summary>
    private int _disposed;

    public NativeDependencyProcessSupervisor(
        NativeDependencyArtifactStager stager,
        INativeDependencyApprovalRegistry approvalRegistry,
        string privateDataRoot)
    {
        _stager = stager ?? throw new ArgumentNullException(nameof(stager));
        _approvalRegistry = approvalRegistry ?? throw new ArgumentNullException(nameof(approvalRegistry));
        ArgumentException.ThrowIfNullOrWhiteSpace(privateDataRoot);
        // Relative roots resolve against the current directory at construction time, not when a
        // process is later launched.
        _privateDataRoot = Path.GetFullPath(privateDataRoot);
    }

    /// <summary>
    /// Acquires a reference-counted service session. Disposing the final service reference terminates that
    /// service's owned containment/process.
    /// </summary>
    public async Task<NativeDependencySupervisedService> AcquireAsync(
        NativeDependencySupervisorRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Replaces the caller's request with a copy whose allowlist is frozen with ordinal
        // comparison, so later edits to the caller's set cannot change validation, hashing or
        // invocation checks.
        request = SnapshotRequest(request);
        ValidateRequest(request);
        // Asks the trust policy and approval registry whether this manifest, RID, digest and
        // version may run; a refusal throws with the policy's own code before any gate is taken.
        EvaluateAdmission(request);
        // The binding id hashes only identity fields, while the fingerprint also covers version,
        // ABI, limits, timeout, staging root and the serialized manifest; the same id with a
        // different fingerprint is rejected below as binding_mismatch.
        string bindingId = ComputeBindingId(request);
        string fingerprint = ComputeFingerprint(request);

        // Held across the whole acquisition, including a possible launch with backoff delays, so
        // acquisitions run one at a time and disposal waits for them.
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked only after taking the gate, so an acquisition queued behind DisposeCoreAsync
            // fails instead of adding a binding to a supervisor that has already shut down.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, typeof(NativeDependencyProcessSupervisor));
            // GetOrAdd builds a state from this request only when the id is new; an existing state
            // keeps the request and fingerprint it was created with.
            NativeDependencyBindingState state = _bindings.GetOrAdd(
                bindingId,
                _ => new NativeDependencyBindingState(bindingId, fingerprint, request));
            // AcquireAsync and DisposeCoreAsync both take the lifecycle gate before a binding
            // gate, and no path in this class takes them in the opposite order.
            await state.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The binding gate must be released by hand here because the try that releases it on
            // failure starts only after the owner is counted.
            if (!string.Equals(state.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                state.Gate.Release();
                throw new NativeDependencySupervisorException(
                    "binding_mismatch",
                    "A native-service binding id cannot be rebound to different code, identity, credential, or resource material.");
            }

            // The owner is counted before startup so the catch below can tell whether this caller
            // was the only owner; clearing IdleExpiresUtc drops any pending idle deadline.
            state.OwnerCount++;
            state.IdleExpiresUtc = null;
            try
            {
                // Reuses a healthy live session or launches one; a quarantined binding throws here
                // without launching, because its RestartCount stays above the limit.
                await EnsureRunningAsync(state, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // When the failing caller was the only owner, its host bootstrap is disposed and
                // the binding is removed, so the next acquisition builds a new state; with other
                // owners the state, including any quarantine, is kept.
                state.OwnerCount--;
                if (state.OwnerCount == 0)
                {
                    if (state.Request.HostBootstrap is not null)
                    {
                        state.Request.HostBootstrap.Dispose();
                    }

                    _bindings.TryRemove(new KeyValuePair<string, NativeDependencyBindingState>(bindingId, state));
                }

                state.Gate.Release();
                throw;
            }

            // The binding gate is released before returning, and the lifecycle gate in the
            // finally; the returned service receives this supervisor, the lifecycle gate, and the
            // request's timeout and body limit.
            state.Gate.Release();
            return new NativeDependencySupervisedService(
                _lifecycleGate,
                state,
                this,
                request.RequestTimeout,
                request.MaximumRequestBodyBytes);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// A shutdown that is running or has succeeded is shared by every later caller; only after a
    /// faulted shutdown does a new call start another attempt over whatever bindings remain.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeSync)
        {
            if (_disposeTask is not null && !_disposeTask.IsFaulted)
            {
                return new ValueTask(_disposeTask);
            }

            // The flag is set before shutdown is queued, so acquisitions waiting on the lifecycle
            // gate see it as soon as they get in.
            Interlocked.Exchange(ref _disposed, 1);
            _disposeTask = DisposeCoreAsync();
            return new ValueTask(_disposeTask);
        }
    }

    /// <summary>
    /// Stops every binding in the snapshot and collects failures instead of stopping at the first
    /// one; a binding whose stop throws stays in the dictionary, so a retried dispose tries it
    /// again.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            KeyValuePair<string, NativeDependencyBindingState>[] bindings = _bindings.ToArray();
            List<Exception>? failures = null;
            foreach (KeyValuePair<string, NativeDependencyBindingState> entry in bindings)
            {
                NativeDependencyBindingState state = entry.Value;
                // Cancelling the active stream's lifetime first lets an in-flight streaming call
                // that holds this binding's gate stop and release it before the wait below.
                CancelActiveStream(state);
                await state.Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Retired and a zero owner count are set before stopping, so a streaming call
                    // that gets the gate afterwards sees a retired binding and fails as
                    // native_service_unavailable.
                    state.Retired = true;
                    state.OwnerCount = 0;
                    await StopSessionAsync(state).ConfigureAwait(false);
                    state.State = NativeDependencyProcessState.Stopped;
                    _bindings.TryRemove(new KeyValuePair<string, NativeDependencyBindingState>(entry.Key, state));
                    state.Request.HostBootstrap?.Dispose();
                }
                catch (Exception exception)
                {
                    (failures ??= []).Add(exception);
                }
                finally
                {
                    state.Gate.Release();
                }
            }

            if (failures is not null)
            {
                throw new AggregateException("One or more native-service bindings failed to stop during supervisor shutdown.", failures);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Runs one request/response call on the binding's current session without taking the binding
    /// gate. The call is cancelled by the caller's token, the optional per-request timeout, or
    /// cancellation of an active stream's lifetime. Failures from the session call are mapped to
    /// supervisor codes.
    /// </summary>
    internal async Task<byte[]> InvokeAsync(
        NativeDependencyBindingState state,
        string operation,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        ValidateInvocation(state, operation, payload);
        try
        {
            using CancellationTokenSource timeout = state.Request.RequestTimeout is { } configured
                ? new CancellationTokenSource(configured)
                : new CancellationTokenSource();
            // When a stream on this binding is already being cancelled, the call fails at once
            // with ObjectDisposedException instead of linking to a cancelled token.
            CancellationTokenSource? activeLifetime = Volatile.Read(ref state.ActiveStreamLifetime);
            if (activeLifetime is { IsCancellationRequested: true })
            {
                throw new ObjectDisposedException(nameof(NativeDependencyProcessSupervisor));
            }

            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeout.Token, activeLifetime?.Token ?? CancellationToken.None);
            // The session is read once into a local, so the failure path marks exactly the session
            // this call used; MarkSessionFailedAsync ignores it if a replacement has been
            // installed meanwhile.
            NativeDependencySupervisedSession? session = state.Session;
            if (session is null || session.HasExited)
            {
                throw new NativeDependencySupervisorException("native_service_not_ready", "Native service is not running.");
            }

            try
            {
                // Any exception from the call, including the caller's cancellation or the timeout,
                // marks the session failed and charges a restart; later calls get
                // native_service_not_ready until AcquireAsync runs EnsureRunningAsync again.
                byte[] response = await session.InvokeAsync(Encoding.UTF8.GetBytes(operation), payload, linked.Token).ConfigureAwait(false);
                // Only FailureCount resets on success; nothing in this class lowers RestartCount,
                // so restarts accumulate toward quarantine over the binding's life.
                state.FailureCount = 0;
                return response;
            }
            catch (Exception)
            {
                await MarkSessionFailedAsync(state, session).ConfigureAwait(false);
                throw;
            }
        }
        catch (NativeDependencyProcessIsolationException exception)
        {
            // By the time these catches run for an error from the session call, the inner catch
            // has already marked the session failed; the original exception is kept as the inner
            // exception.
            throw new NativeDependencySupervisorException("native_policy_violation", "The contained native-service process violated transport policy.", exception);
        }
        catch (NativeDependencyLocalIpcException exception)
        {
            throw new NativeDependencySupervisorException("native_service_unavailable", "The native-service process is unavailable.", exception);
        }
        catch (InvalidDataException exception)
        {
            throw new NativeDependencySupervisorException("invalid_response", "The native-service process returned an invalid response frame.", exception);
        }
    }

    // Streaming invocations retain one binding's serialized transport until the explicit abort/complete event.
    internal async Task<Stream> InvokeStreamingAsync(
        NativeDependencyBindingState state,
        string operation,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken,
        CancellationToken ownerLifetime)
    {
        // This stream's own lifetime source: it is published as ActiveStreamLifetime so that
        // ReleaseAsync and DisposeCoreAsync can cancel it, and it is also cancelled when
        // ownerLifetime is.
        CancellationTokenSource sourceLifetime = new();
        CancellationTokenSource? ownerRegistration = null;
        CancellationTokenRegistration cancellationRegistration = default;
        try
        {
            // The transport's owner ExecuteAsync/StopAsync token must cancel established remote stream readers
            // before Release waits for the binding gate to become idle.
            ownerRegistration = CancellationTokenSource.CreateLinkedTokenSource(ownerLifetime);
            CancellationToken transportLifetime = ownerRegistration.Token;
            // An owner token that is already cancelled cancels the source directly instead of
            // registering a callback.
            if (transportLifetime.IsCancellationRequested)
            {
                sourceLifetime.Cancel();
            }
            else
            {
                // UnsafeRegister does not capture the execution context; FinishStreamingAsync
                // unregisters this callback before it disposes the source.
                cancellationRegistration = transportLifetime.UnsafeRegister(static state =>
                    ((CancellationTokenSource)state!).Cancel(), sourceLifetime);
            }

            using CancellationTokenSource timeout = state.Request.RequestTimeout is { } configured
                ? new CancellationTokenSource(configured)
                : new CancellationTokenSource();
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeout.Token, sourceLifetime.Token);
            CancellationToken token = linked.Token;
            // Validation runs after the cancellation wiring exists, so a rejected operation or
            // oversized body still reaches the outer catch-all, which disposes the new sources and
            // registration.
            ValidateInvocation(state, operation, payload);

            // Hold the binding serializer while transferring the response-body pipe from the isolated process.
            await state.Gate.WaitAsync(token).ConfigureAwait(false);
            // Captured while the gate is held; both the completion callback and the failure path
            // hand this same session to FinishStreamingAsync.
            NativeDependencySupervisedSession? session = state.Session;
            try
            {
                // A binding that is retired, stopped or quarantined refuses new streams even when
                // a session object is still present. Every exception from here on goes through the
                // catch below, which calls FinishStreamingAsync with failed set; that call marks
                // the captured session failed if it is still current, and releases the gate.
                if (state.Retired || state.State is NativeDependencyProcessState.Stopped or NativeDependencyProcessState.Quarantined)
                {
                    throw new NativeDependencySupervisorException(
                        "native_service_unavailable",
                        "The native-service stream was cancelled by its binding lifetime.");
                }

                if (session is null || session.HasExited)
                {
                    throw new NativeDependencySupervisorException("native_service_not_ready", "Native service is not running.");
                }

                // Publishing with CompareExchange against null allows one published stream
                // lifetime per binding; FinishStreamingAsync clears ActiveStreamLifetime only when
                // it holds this call's source, so a refusal here leaves the other stream's
                // lifetime in place.
                if (!object.ReferenceEquals(
                        Interlocked.CompareExchange(
                            ref state.ActiveStreamLifetime,
                            sourceLifetime,
                            null),
                        null))
                {
                    throw new NativeDependencySupervisorException(
                        "stream_already_active",
                        "Only one native-service stream can be active for a binding.");
                }

                // The whole response is received before returning, and the stream below hands out
                // those buffered bytes.
                byte[] response = await session.InvokeAsync(Encoding.UTF8.GetBytes(operation), payload, token, streaming: true).ConfigureAwait(false);
                state.FailureCount = 0;
                // Keep the binding serializer owned by the stream until the streaming acknowledgement has completed
                // and the caller explicitly releases the response pipe.
                return new NativeDependencyRentedReadOnlyStream(
                    new Func<CancellationToken, ValueTask<byte[]>>((_) => new ValueTask<byte[]>(response)),
                    response.Length,
                    async (_, _) =>
                    {
                        // Completion runs FinishStreamingAsync as a success, which clears and
                        // disposes the lifetime, releases the binding gate and restores Healthy
                        // when the session is still current; the owner link is disposed afterwards
                        // either way.
                        try
                        {
                            await FinishStreamingAsync(
                                state, session, sourceLifetime, cancellationRegistration, failed: false, chargeRestart: true).ConfigureAwait(false);
                        }
                        finally
                        {
                            ownerRegistration?.Dispose();
                        }
                    });
            }
            catch (Exception exception)
            {
                // Non-cancellation failures always charge a restart. A cancellation charges one
                // only when the stream's lifetime source is cancelled while the linked token is
                // not; otherwise MarkSessionFailedAsync moves a still-current session's binding to
                // Restarting without counting.
                bool chargeRestart = exception is not OperationCanceledException ||
                    (!token.IsCancellationRequested && sourceLifetime.IsCancellationRequested);
                await FinishStreamingAsync(
                    state, session, sourceLifetime, cancellationRegistration, failed: true, chargeRestart).ConfigureAwait(false);
                ownerRegistration?.Dispose();
                bool activeLifetimeCancelled = exception is OperationCanceledException &&
                    object.ReferenceEquals(sourceLifetime, Volatile.Read(ref state.ActiveStreamLifetime)) &&
                    sourceLifetime.IsCancellationRequested && !token.IsCancellationRequested;
                // Failures seen while the binding is retired, stopped or quarantined are reported
                // as native_service_unavailable; any other exception is rethrown to the outer
                // catches, which map transport errors to supervisor codes.
                if (state.Retired || state.State is NativeDependencyProcessState.Stopped or NativeDependencyProcessState.Quarantined ||
                    activeLifetimeCancelled)
                {
                    throw new NativeDependencySupervisorException(
                        "native_service_unavailable",
                        "The native-service stream was cancelled by its binding lifetime.");
                }

                throw;
            }
        }
        catch (NativeDependencyProcessIsolationException exception)
        {
            throw new NativeDependencySupervisorException("native_policy_violation", "The contained native-service process violated transport policy.", exception);
        }
        catch (NativeDependencyLocalIpcException exception)
        {
            throw new NativeDependencySupervisorException("native_service_unavailable", "The native-service process is unavailable.", exception);
        }
        catch (InvalidDataException exception)
        {
            throw new NativeDependencySupervisorException("invalid_response", "The native-service process returned an invalid response frame.", exception);
        }
        catch (OperationCanceledException) when (state.Retired || state.State is NativeDependencyProcessState.Stopped or NativeDependencyProcessState.Quarantined || sourceLifetime.IsCancellationRequested)
        {
            // Cancellation that reaches here is reported as the binding's lifetime ending when the
            // binding is retired, stopped or quarantined, or when this stream's source was
            // cancelled.
            throw new NativeDependencySupervisorException(
                "native_service_unavailable",
                "The native-service stream was cancelled by its binding lifetime.");
        }
        catch
        {
            // Reached by exceptions no translating catch takes, such as validation failures or a
            // gate wait cancelled by the caller or the timeout; repeated Dispose calls on a
            // CancellationTokenSource or registration are harmless.
            sourceLifetime.Dispose();
            ownerRegistration?.Dispose();
            cancellationRegistration.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks the operation against the binding's frozen allowlist, using that set's ordinal
    /// comparer, and the payload against MaximumRequestBodyBytes; a zero limit rejects any
    /// non-empty payload.
    /// </summary>
    private static void ValidateInvocation(NativeDependencyBindingState state, string operation, ReadOnlyMemory<byte> payload)
    {
        if (!NativeServiceOperationId.IsWellFormed(operation) || !state.Request.AllowedOperations.Contains(operation))
        {
            throw new NativeDependencySupervisorException("operation_not_allowed", "Native-service operation is not in the host-issued binding allowlist.");
        }

        if (payload.Length > state.Request.MaximumRequestBodyBytes)
        {
            throw new NativeDependencySupervisorException("request_body_too_large", "Native-service request exceeds this binding's body limit.");
        }
    }

    /// <summary>
    /// Ends every streaming call that got the binding gate, on success and on failure. It drops the
    /// owner registration and marks the session failed or healthy. Then, in the finally, it clears
    /// ActiveStreamLifetime only if that still holds this call's source, disposes the source and
    /// releases the gate. Callers must hold the gate, because the release here is unconditional.
    /// </summary>
    internal async Task FinishStreamingAsync(
        NativeDependencyBindingState state,
        NativeDependencySupervisedSession session,
        CancellationTokenSource lifetime,
        CancellationTokenRegistration cancellationRegistration,
        bool failed,
        bool chargeRestart)
    {
        try
        {
            cancellationRegistration.Unregister();
            if (failed)
            {
                await MarkSessionFailedAsync(state, session, chargeRestart).ConfigureAwait(false);
            }
            else if (ReferenceEquals(state.Session, session) && !session.HasExited)
            {
                state.State = NativeDependencyProcessState.Healthy;
            }
        }
        finally
        {
            Interlocked.CompareExchange(ref state.ActiveStreamLifetime, null, lifetime);
            lifetime.Dispose();
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Reads the published lifetime without the binding gate, because that gate may belong to the
    /// very stream being cancelled.
    /// </summary>
    private static void CancelActiveStream(NativeDependencyBindingState state)
    {
        CancellationTokenSource? active = Volatile.Read(ref state.ActiveStreamLifetime);
        if (active is null)
        {
            return;
        }

        try
        {
            active.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A concurrent completion already retired this one-shot source.
        }
    }

    internal async ValueTask ReleaseAsync(NativeDependencyBindingState state)
    {
        // The count is read before taking the gate because an active stream holds that gate until
        // it completes; when this may be the last owner, cancelling the stream first lets the wait
        // below proceed. With two or more owners the stream keeps running.
        if (Volatile.Read(ref state.OwnerCount) <= 1)
        {
            CancelActiveStream(state);
        }

        await state.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disposal sets the count to zero, so a release arriving afterwards leaves it at zero
            // instead of driving it negative.
            if (state.OwnerCount > 0)
            {
                state.OwnerCount--;
            }

            if (state.OwnerCount == 0)
            {
                state.Retired = true;
                await StopSessionAsync(state).ConfigureAwait(false);
                state.State = NativeDependencyProcessState.Stopped;
                _bindings.TryRemove(new KeyValuePair<string, NativeDependencyBindingState>(state.BindingId, state));
                state.Request.HostBootstrap?.Dispose();
            }
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Called with the binding gate held. A healthy live session is reused; otherwise any old
    /// session is stopped, and launches are retried with backoff until one passes its checks or the
    /// restart limit quarantines the binding.
    /// </summary>
    private async Task EnsureRunningAsync(NativeDependencyBindingState state, CancellationToken cancellationToken)
    {
        if (state.Session is { HasExited: false } &&
            state.State == NativeDependencyProcessState.Healthy)
        {
            state.State = NativeDependencyProcessState.Healthy;
            return;
        }

        // A leftover session is stopped before relaunching. When the state still reads Healthy,
        // the process exited without being marked failed, and that exit is charged as a restart;
        // in other states no restart is charged at this point.
        if (state.Session is not null)
        {
            await StopSessionAsync(state).ConfigureAwait(false);
            if (state.State == NativeDependencyProcessState.Healthy)
            {
                state.RestartCount++;
            }
        }

        while (true)
        {
            // Checked at the top, so a binding already over the limit, for example one quarantined
            // by an earlier call, fails without another launch.
            if (state.RestartCount > MaximumRestarts)
            {
                state.State = NativeDependencyProcessState.Quarantined;
                throw new NativeDependencySupervisorException("restart_limit_exceeded", "Native-service binding exceeded its bounded restart limit and is quarantined.");
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A binding with a zero count launches immediately; a relaunch waits
                // RestartBackoff[count - 1], for example 500 ms when RestartCount is 2, and the
                // wait honors cancellation.
                if (state.RestartCount > 0)
                {
                    state.State = NativeDependencyProcessState.Restarting;
                    await Task.Delay(RestartBackoff[state.RestartCount - 1], cancellationToken).ConfigureAwait(false);
                }

                state.State = NativeDependencyProcessState.Starting;
                // The state becomes Healthy only after LaunchAndHealthCheckAsync returns a session
                // that passed the launch-evidence and health exchanges.
                state.Session = await LaunchAndHealthCheckAsync(state, cancellationToken).ConfigureAwait(false);
                state.State = NativeDependencyProcessState.Healthy;
                return;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation is not charged as a restart; an OperationCanceledException
                // raised while the caller's token is not cancelled falls to the general catch and
                // is charged.
                state.State = NativeDependencyProcessState.Stopped;
                throw;
            }
            catch (NativeDependencySupervisorException exception) when (
                exception.Code is BootstrapCredentialsUnavailableCode or BootstrapNetworkUnavailableCode)
            {
                // Bootstrap credential and network refusals push RestartCount past the limit and
                // quarantine at once, skipping the remaining retries; the host bootstrap is
                // disposed here only when the owner count is zero.
                state.RestartCount = MaximumRestarts + 1;
                state.State = NativeDependencyProcessState.Quarantined;
                if (state.OwnerCount == 0)
                {
                    state.Request.HostBootstrap?.Dispose();
                }

                throw;
            }
            catch (Exception exception)
            {
                // Any other failure, including an evidence or health mismatch, costs one restart
                // and loops for a backed-off retry. From zero, the fourth consecutive failure
                // raises the count to 4 and quarantines with health_failed_quarantined, with the
                // last error as the inner exception.
                state.RestartCount++;
                if (state.RestartCount > MaximumRestarts)
                {
                    state.State = NativeDependencyProcessState.Quarantined;
                    if (state.OwnerCount == 0)
                    {
                        state.Request.HostBootstrap?.Dispose();
                    }

                    throw new NativeDependencySupervisorException("health_failed_quarantined", "Native-service failed its bounded startup/health retries and is quarantined.", exception);
                }
            }
        }
    }

    /// <summary>
    /// Builds one contained process. It acquires an app-container identity, stages the artifact and
    /// creates an IPC server from a generated endpoint pair and contract. It may start the server
    /// with host bootstrap and client-identity material, then launches the process, waits for it to
    /// connect and checks launch evidence and health. The returned session takes over staging,
    /// endpoint and process only after every check passes; before that the finally releases
    /// whatever was acquired.
    /// </summary>
    private async Task<NativeDependencySupervisedSession> LaunchAndHealthCheckAsync(
        NativeDependencyBindingState state,
        CancellationToken cancellationToken)
    {
        NativeWindowsAppContainerIdentity? containerIdentity = null;
        NativeDependencyLocalIpcServer? endpoint = null;
        NativeDependencyStagingResult staged = default;
        NativeWindowsContainedProcess? process = null;
        bool transferred = false;
        try
        {
            containerIdentity = await state.IdentityOwner.AcquireAsync(
                state.ApplicationIdentity,
                state.AccountId,
                state.ApplicationId,
                cancellationToken).ConfigureAwait(false);
            // Staging runs again on every launch attempt, not once per binding.
            staged = await _stager.StageAsync(state.Request.ArtifactManifest, state.Request.Rid, state.Request.StagingRoot, cancellationToken).ConfigureAwait(false);
            NativeDependencyLocalIpcEndpointPair endpoints = NativeDependencyLocalIpcEndpointPair.Create(
                state.AccountId,
                state.ApplicationId,
                state.OwnerId,
                state.PackageId,
                state.GenerationId,
                state.MachineId,
                state.Rid,
                staged.ArtifactDigest,
                state.Fingerprint,
                state.RestartCount);
            NativeDependencyLocalIpcContract contract = endpoints.Contract;
            endpoint = NativeDependencyLocalIpcServer.CreateGeneratedServer(
                endpoints.HostServerEndpoint,
                endpoints.NativeEndpoint,
                contract);
            // Derived from the contract and handed to the process through its environment; the
            // launch-evidence check later compares the process's reply with this nonce's expected
            // SHA-256.
            NativeLaunchEvidenceNonce evidenceNonce = NativeLaunchEvidenceNonce.Create(contract);
            NativeWindowsContainedProcessStartInfo startInfo = new(
                Path.Combine(staged.DeploymentDirectory, staged.StartCommand.RelativePath),
                staged.StartCommand.FilePath,
                state.Request.StartCommandArguments)
            {
                WorkingDirectory = staged.DeploymentDirectory,
                MaximumProcesses = state.Request.MaximumProcesses,
                MaximumMemoryBytes = state.Request.MemoryLimitBytes,
                CpuHardCapPercent = state.Request.CpuRatePercent,
                EvidenceNonce = evidenceNonce.EncodeForProcessEnvironment(),
                EnvironmentVariables =
                {
                    [NativeServiceEnvironment.AbiVersionVariable] = state.Request.ServiceAbi,
                    [NativeServiceEnvironment.EndpointVariable] = endpoints.NativeEndpoint
                }
            };
            state.Request.EnvironmentVariables.Replace(startInfo.EnvironmentVariables);
            NativeServiceEnvironment.AppendVariables(startInfo.EnvironmentVariables, staged.ArtifactRoot);
            // Blank entries are skipped and case-insensitive duplicates collapse, so each
            // configured data, temporary or cache folder is created and added to
            // WriteableDirectories once.
            foreach (string directory in new[]
                     {
                         state.Request.PublicDataRoot,
                         state.Request.PrivateTemporaryRoot,
                         state.Request.PublicCacheRoot
                     }.Where(static path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(directory!);
                startInfo.WriteableDirectories.Add(Path.GetFullPath(directory!));
            }

            // Bootstrap work runs when the binding has a credential id other than "none", a host
            // bootstrap, or a client identity proof binding; without any of these, this block,
            // including the endpoint's StartAsync call, is skipped.
            if (state.Request.CredentialBindingId != "none" ||
                state.Request.HostBootstrap is not null ||
                state.Request.ClientIdentityProofBinding is not null)
            {
                bool materializationScopeOpen = false;
                try
                {
                    // An enrollment is created only when a client identity proof binding is
                    // requested.
                    NativeDependencyClientIdentityProofEnrollment? clientEnrollment = state.Request.ClientIdentityProofBinding is not null
                        ? await NativeDependencyClientIdentityBootstrap
                            .CreateEnrollmentForClientWithoutPublicMaterializationAsync(
                                state.Request.ClientIdentityProofBinding,
                                cancellationToken)
                            .ConfigureAwait(false)
                        : null;
                    // preBootstrap keeps the caller's bootstrap; a bootstrap is built from the
                    // enrollment only when the request carries none, so at most one of the two is
                    // set.
                    NativeDependencyHostBootstrap? preBootstrap = state.Request.HostBootstrap;
                    string? clientNonce = clientEnrollment?.Authority.Nonce;
                    NativeDependencyHostBootstrap? bootstrap = state.Request.HostBootstrap is null && clientEnrollment is not null
                        ? NativeDependencyClientIdentityBootstrap.CreateHostBootstrapWithoutPublicWindow(
                            clientEnrollment,
                            state.Request.CredentialBindingId)
                        : null;
                    NativeDependencyClientIdentityProof? clientProof = null;
                    // Whichever bootstrap is present drives the proof ceremony and is disposed
                    // when the using block ends; if neither exists, the failure uses the
                    // credentials-unavailable code, which EnsureRunningAsync treats as immediate
                    // quarantine.
                    if (clientEnrollment is not null)
                    {
                        using NativeDependencyHostBootstrap ceremonyBootstrap = preBootstrap ?? bootstrap
                            ?? throw new NativeDependencySupervisorException(
                                "native_service_credentials_unavailable",
                                "The client identity proof ceremony lost its bootstrap material.");
                        clientProof = await NativeDependencyClientIdentityBootstrap.CreateFromEnrollmentAsync(
                            clientEnrollment,
                            ceremonyBootstrap,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // A caller bootstrap is bundled with compareSha256 on together with any proof
                    // material; a bootstrap built from the enrollment is bundled only with that
                    // enrollment, with compareSha256 off; with neither, StartAsync receives no
                    // bundle.
                    NativeDependencyHostBootstrapBundle? bootstrapBundle = state.Request.HostBootstrap is not null
                        ? new NativeDependencyHostBootstrapBundle(
                            preBootstrap!,
                            state.Request.ClientIdentityProofBinding,
                            clientNonce,
                            clientProof,
                            compareSha256: true)
                        : clientEnrollment is not null && bootstrap is not null
                            ? new NativeDependencyHostBootstrapBundle(
                                bootstrap,
                                state.Request.ClientIdentityProofBinding!,
                                clientNonce!,
                                clientProof!,
                                compareSha256: false)
                            : null;
                    // The materialization scope is opened only around StartAsync with a bundle,
                    // and the finally closes it even when StartAsync throws.
                    if (bootstrapBundle is not null)
                    {
                        NativeDependencyHostBootstrapBundle.OpenMaterializationScope();
                        materializationScopeOpen = true;
                    }

                    // Once bundled, the caller's bootstrap is detached from the request and
                    // disposed. Later cleanup paths therefore find nothing to dispose, and a
                    // relaunch starts the server without a bundle unless a client proof binding
                    // supplies one.
                    if (bootstrapBundle is not null && state.Request.HostBootstrap is not null)
                    {
                        state.Request.HostBootstrap = null;
                        preBootstrap!.Dispose();
                    }

                await endpoint.StartAsync(bootstrapBundle, startInfo, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    if (materializationScopeOpen)
                    {
                        NativeDependencyHostBootstrapBundle.CloseMaterializationScope();
                    }
                }
            }

            // The process starts only after the server side exists. A missing public, private or
            // temporary root throws before launch, and the grant's credential flag is true when
            // the request still has a bootstrap, a proof binding or a credential id other than
            // "none".
            process = new NativeWindowsContainedProcess();
            await process.StartAsync(
                startInfo,
                new NativeWindowsAppContainerSecurityGrant(
                    state.AccountId,
                    state.ApplicationId,
                    state.PackageId,
                    state.GenerationId,
                    staged.ArtifactDigest,
                    staged.ArtifactRoot,
                    state.Request.PublicDataRoot
                        ?? throw new InvalidOperationException("Supervised service path manifest was not initialized."),
                    state.Request.PrivateDataRoot
                        ?? throw new InvalidOperationException("Supervised service private path manifest was not initialized."),
                    state.Request.PrivateTemporaryRoot
                        ?? throw new InvalidOperationException("Supervised service temporary path manifest was not initialized."),
                    state.Request.PublicCacheRoot,
                    _stager,
                    _privateDataRoot,
                    containerIdentity.SidString,
                    state.Request.HostBootstrap is not null ||
                        state.Request.ClientIdentityProofBinding is not null ||
                        state.Request.CredentialBindingId != "none",
                    CredentialGrant: state.Request.RuntimeCredentialGrant)).ConfigureAwait(false);
            // observedReady becomes true only after the health check, and the timer is disposed
            // when the connection wait returns, so the timer can act only during that wait.
            bool observedReady = false;
            // The timer fires once after StartupHealthTimeout, and disposes the server endpoint
            // only if no remote endpoint has connected by then.
            using (Timer readyTimeout = new(_ =>
                {
                    if (!observedReady && !endpoint.HasRemoteEndpoint)
                    {
                        endpoint.Dispose();
                    }
                }, state: null, StartupHealthTimeout, Timeout.InfiniteTimeSpan))
            {
                try
                {
                    await endpoint.WaitForRemoteEndpointAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (IOException exception)
                {
                    throw new NativeDependencySupervisorException(
                        "startup_health_timeout",
                        "Native-service did not connect to its restricted IPC contract within the startup-health deadline.",
                        exception);
                }
            }

            state.MachineId = "local-native-launch-evidence";
            // Request id 1 sends the host prelude. The reply must carry the same id, the response
            // kind and the same operation, and a payload the contract matches against the nonce's
            // expected SHA-256; otherwise the launch fails and EnsureRunningAsync charges it as an
            // ordinary failure.
            NativeDependencyLocalIpcFrame launchEvidenceRequest = new(
                1,
                NativeDependencyLocalIpcFrameKind.LaunchEvidenceRequest,
                "machine.launch-evidence",
                contract.EncodeHostPreludePayload());
            NativeDependencyLocalIpcFrame launchEvidenceResponse =
                await endpoint.ExchangeAsync(launchEvidenceRequest, launchEvidenceRequest.Payload.Length, cancellationToken).ConfigureAwait(false);
            if (launchEvidenceResponse.RequestId != launchEvidenceRequest.RequestId ||
                launchEvidenceResponse.Kind != NativeDependencyLocalIpcFrameKind.LaunchEvidenceResponse ||
                !string.Equals(launchEvidenceResponse.Operation, "machine.launch-evidence", StringComparison.Ordinal) ||
                !contract.MatchesHostEvidencePayload(launchEvidenceResponse.Payload, evidenceNonce.ExpectedEvidenceSha256))
            {
                throw new NativeDependencySupervisorException(
                    "native_launch_evidence_invalid",
                    "Native-service did not return truthful contained-process launch evidence.");
            }

            // Request id 2 is the health probe; only a matching id, kind and operation with the
            // single-byte payload 1 counts as healthy, so an empty or two-byte payload fails as
            // health_check_failed.
            NativeDependencyLocalIpcFrame healthRequest = new(2, NativeDependencyLocalIpcFrameKind.HealthRequest, "health.status");
            NativeDependencyLocalIpcFrame healthResponse = await endpoint.ExchangeAsync(healthRequest, 0, cancellationToken).ConfigureAwait(false);
            if (healthResponse.RequestId != healthRequest.RequestId ||
                healthResponse.Kind != NativeDependencyLocalIpcFrameKind.HealthResponse ||
                !string.Equals(healthResponse.Operation, "health.status", StringComparison.Ordinal) ||
                healthResponse.Payload.Length != 1 || healthResponse.Payload[0] != 1)
            {
                throw new NativeDependencySupervisorException("health_check_failed", "Native-service health contract returned an invalid acknowledgement.");
            }

            // transferred is set only after the session object holds the staging result, endpoint
            // and process, so the finally leaves them alone on success.
            observedReady = true;
            NativeDependencySupervisedSession session = new(staged, endpoint, process);
            transferred = true;
            return session;
        }
        finally
        {
            if (!transferred)
            {
                // On failure, a grant owned by the executor is cleared from the request, the
                // container identity goes back to its owner, and DisposePartialAsync tears down
                // whatever exists; a cleanup error replaces the startup error with
                // native_partial_startup_cleanup_failed.
                try
                {
                    if (state.Request.CredentialGrantOwnedByExecutor)
                    {
                        state.Request.RuntimeCredentialGrant = null;
                    }

                    if (containerIdentity is not null)
                    {
                        state.IdentityOwner.Release(containerIdentity);
                    }

                    await NativeDependencySupervisedSession.DisposePartialAsync(staged, endpoint, process).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    throw new NativeDependencySupervisorException("native_partial_startup_cleanup_failed", "Native-service startup failed and cleanup was not proven.", exception);
                }
            }
        }
    }

    /// <summary>
    /// Validates a process's reply to host.bootstrap. The id, operation and kind must match, and
    /// the payload must be 1 to 1024 bytes forming a JSON object with only the known fields, each
    /// at most once. A ready reply returns normally. A not-ready reply throws a supervisor
    /// exception carrying one of the two bootstrap codes, and any other reply throws
    /// InvalidDataException.
    /// </summary>
    internal static void ValidateHostBootstrapResponse(
        NativeDependencyLocalIpcFrame request,
        NativeDependencyLocalIpcFrame response)
    {
        if (response.RequestId != request.RequestId ||
            !string.Equals(response.Operation, "host.bootstrap", StringComparison.Ordinal) ||
            response.Kind != NativeDependencyLocalIpcFrameKind.HostBootstrapResponse ||
            response.Payload.Length is 0 or > 1024)
        {
            throw new InvalidDataException("Native-service returned an invalid host-bootstrap acknowledgement frame.");
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(response.Payload);
            // Malformed JSON surfaces as JsonException and is rethrown as InvalidDataException by
            // the outer catch.
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Native-service host-bootstrap acknowledgement must be an object.");
            }

            // The seen flags reject a repeated property, which JsonDocument itself accepts, and
            // the default branch rejects any unknown name.
            bool schemaSeen = false;
            bool readySeen = false;
            bool codeSeen = false;
            int schema = 0;
            bool ready = false;
            string? code = null;
            foreach (JsonProperty property in root.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "schemaVersion":
                        // Fractional numbers and values outside Int32 fail TryGetInt32, so a
                        // schemaVersion of 1.5 is rejected here rather than at the schema check.
                        if (schemaSeen || !property.Value.TryGetInt32(out schema))
                        {
                            throw new InvalidDataException("Native-service host-bootstrap acknowledgement has an unsupported field.");
                        }

                        schemaSeen = true;
                        break;
                    case "ready":
                        if (readySeen || property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        {
                            throw new InvalidDataException("Native-service host-bootstrap acknowledgement has an unsupported field.");
                        }

                        ready = property.Value.GetBoolean();
                        readySeen = true;
                        break;
                    case "code":
                        if (codeSeen || property.Value.ValueKind != JsonValueKind.String)
                        {
                            throw new InvalidDataException("Native-service host-bootstrap acknowledgement has an unsupported field.");
                        }

                        code = property.Value.GetString();
                        codeSeen = true;
                        break;
                    default:
                        throw new InvalidDataException("Native-service host-bootstrap acknowledgement has an unsupported field.");
                }
            }

            // For example, {"schemaVersion":1,"ready":true} passes. Adding a code to that reply,
            // or sending ready false without one of the two bootstrap codes, is rejected.
            if (!schemaSeen || schema != 1 || !readySeen)
            {
                throw new InvalidDataException("Native-service host-bootstrap acknowledgement schema is invalid.");
            }

            if (ready)
            {
                if (codeSeen)
                {
                    throw new InvalidDataException("Successful host-bootstrap acknowledgement cannot contain an error code.");
                }

                return;
            }

            if (!codeSeen || code is not (BootstrapCredentialsUnavailableCode or BootstrapNetworkUnavailableCode))
            {
                throw new InvalidDataException("Failed host-bootstrap acknowledgement has an unsupported error code.");
            }

            // The reply's code becomes the exception's code, so it matches the quarantine filter
            // in EnsureRunningAsync.
            throw new NativeDependencySupervisorException(
                code!,
                code == BootstrapCredentialsUnavailableCode
                    ? "Native-service credentials could not be loaded from the host bootstrap."
                    : "Native-service could not reach its configured upstream during bootstrap.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Native-service host-bootstrap acknowledgement is invalid JSON.", exception);
        }
    }

    /// <summary>
    /// Does nothing when the binding has moved to another session, so a late report can neither
    /// count twice nor tear down a replacement. A charged failure raises RestartCount and gives
    /// Unhealthy, or Quarantined once the count passes MaximumRestarts (3 becoming 4); an uncharged
    /// one gives Restarting. The session is then disposed, and cleared only if still current.
    /// </summary>
    private async Task MarkSessionFailedAsync(
        NativeDependencyBindingState state,
        NativeDependencySupervisedSession session,
        bool chargeRestart = true)
    {
        if (!ReferenceEquals(state.Session, session))
        {
            return;
        }

        if (chargeRestart)
        {
            state.RestartCount++;
            state.State = state.RestartCount > MaximumRestarts
                ? NativeDependencyProcessState.Quarantined
                : NativeDependencyProcessState.Unhealthy;
        }
        else
        {
            state.State = NativeDependencyProcessState.Restarting;
        }

        await session.DisposeAsync().ConfigureAwait(false);
        if (ReferenceEquals(state.Session, session))
        {
            state.Session = null;
        }
    }

    /// <summary>
    /// A null session is a no-op; the session is cleared only if no other one was installed during
    /// the await, and state and counters are left to the caller.
    /// </summary>
    private static async Task StopSessionAsync(NativeDependencyBindingState state)
    {
        NativeDependencySupervisedSession? session = state.Session;
        if (session is not null)
        {
            await session.DisposeAsync().ConfigureAwait(false);
            if (ReferenceEquals(state.Session, session))
            {
                state.Session = null;
            }
        }
    }

    private void EvaluateAdmission(NativeDependencySupervisorRequest request)
    {
        NativeDependencyAdmissionResult admission = NativeDependencyTrustPolicy.Evaluate(
            new NativeDependencyAdmissionRequest(
                NativeDependencyPackageClass.NativeDependency,
                request.ArtifactManifest,
                request.Rid,
                request.ArtifactDigest,
                request.Version),
            _approvalRegistry);
        if (!admission.Allowed)
        {
            throw new NativeDependencySupervisorException(admission.Code, admission.Message);
        }
    }

    internal static NativeDependencySupervisorRequest SnapshotRequest(NativeDependencySupervisorRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.AllowedOperations);
        // The with expression copies the other members as they are, so reference members such as
        // the host bootstrap are shared. Clearing HostBootstrap on the snapshot leaves the
        // caller's record unchanged, but disposing the shared object affects both.
        return request with
        {
            AllowedOperations = request.AllowedOperations.ToFrozenSet(StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Runs before admission and hashing, so a non-Windows host fails before any policy lookup.
    /// Each listed identity or path field must be non-blank, at most 256 characters and free of
    /// control characters.
    /// </summary>
    private static void ValidateRequest(NativeDependencySupervisorRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Native-service process isolation is not qualified on this operating system.");
        }

        foreach ((string value, string name) in new[]
                 {
                     (request.AccountId, nameof(request.AccountId)),
                     (request.ApplicationId, nameof(request.ApplicationId)),
                     (request.OwnerId, nameof(request.OwnerId)),
                     (request.PackageId, nameof(request.PackageId)),
                     (request.GenerationId, nameof(request.GenerationId)),
                     (request.MachineId, nameof(request.MachineId)),
                     (request.Rid, nameof(request.Rid)),
                     (request.Version, nameof(request.Version)),
                     (request.ArtifactDigest, nameof(request.ArtifactDigest)),
                     (request.ServiceAbi, nameof(request.ServiceAbi)),
                     (request.StagingRoot, nameof(request.StagingRoot))
                 })
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
            if (value.Length > 256 || value.Any(char.IsControl))
            {
                throw new ArgumentException($"{name} is invalid.", name);
            }
        }

        ArgumentNullException.ThrowIfNull(request.ArtifactManifest);
        ArgumentNullException.ThrowIfNull(request.AllowedOperations);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CredentialBindingId);
        if (request.CredentialBindingId.Length > 256 || request.CredentialBindingId.Any(char.IsControl))
        {
            throw new ArgumentException("Credential binding id is invalid.", nameof(request));
        }

        // A supplied bootstrap must name the same credential binding id and carry between 1 byte
        // and 512 KiB of payload.
        if (request.HostBootstrap is not null &&
            !string.Equals(request.HostBootstrap.CredentialBindingId, request.CredentialBindingId, StringComparison.Ordinal))
        {
            throw new ArgumentException("Host bootstrap credential binding does not match the service request identity.", nameof(request));
        }

        if (request.HostBootstrap is { PayloadLength: <= 0 or > 512 * 1024 })
        {
            throw new ArgumentException("Host bootstrap payload is unavailable or exceeds the IPC bound.", nameof(request));
        }

        // With the id "none", a bootstrap is still allowed, but only if it also names "none", per
        // the check above.
        if (request.CredentialBindingId != "none" && request.HostBootstrap is null)
        {
            // Every distinct credential remains its own binding/process.  A service with no credentials must
            // stay unbound to any credential id rather than creating an artificially unique identity per credential.
            throw new ArgumentException("Config-specific native-service bindings require a matching host credential bootstrap.", nameof(request));
        }

        // The manifest's Id and Version must equal PackageId and Version exactly, so admission,
        // staging and hashing all see one package.
        if (!string.Equals(request.ArtifactManifest.Id, request.PackageId, StringComparison.Ordinal) ||
            !string.Equals(request.ArtifactManifest.Version, request.Version, StringComparison.Ordinal))
        {
            throw new ArgumentException("Supervisor artifact manifest does not match the requested package and version.", nameof(request));
        }

        // Only the literal machine id "local" passes, and that value is part of the binding id.
        if (!string.Equals(request.MachineId, "local", StringComparison.Ordinal))
        {
            throw new PlatformNotSupportedException("This supervisor only accepts the authenticated local machine target.");
        }

        if (request.AllowedOperations.Count == 0 || request.AllowedOperations.Any(static op => !NativeServiceOperationId.IsWellFormed(op)))
        {
            throw new ArgumentException("Supervisor operation allowlist must contain valid operation ids.", nameof(request));
        }

        // Zero is allowed and admits only empty payloads; the ceiling is 1020 KiB, which is
        // 1,044,480 bytes.
        if (request.MaximumRequestBodyBytes is < 0 or > 1020 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Supervisor request-body limit exceeds the IPC frame budget.");
        }

        // A timeout, when given, must be positive and at most two minutes; null leaves calls
        // bounded only by their own tokens.
        if (request.RequestTimeout is { } timeout && (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2)))
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Supervisor request timeout is outside the supported bound.");
        }

        // Memory must be at least 64 MiB (67,108,864 bytes), CPU between 1 and 100 percent, and
        // processes between 1 and 64.
        if (request.MemoryLimitBytes < 64L * 1024 * 1024 ||
            request.CpuRatePercent is < 1 or > 100 ||
            request.MaximumProcesses is < 1 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Supervisor resource limits are outside the supported bound.");
        }

        // Only the staging root is required to be fully qualified; the data roots are checked for
        // presence later, when the security grant is built.
        if (!Path.IsPathFullyQualified(request.StagingRoot))
        {
            throw new ArgumentException("Native staging root must be absolute.", nameof(request));
        }
    }

    /// <summary>
    /// Serializing the fields as a JSON array keeps their boundaries, so "ab","c" and "a","bc" hash
    /// differently. Version and limits are left out, so a change to them under the same id is
    /// caught as a fingerprint mismatch rather than forming a new binding.
    /// </summary>
    private static string ComputeBindingId(NativeDependencySupervisorRequest request)
    {
        string material = JsonSerializer.Serialize(new[]
        {
            request.AccountId,
            request.ApplicationId,
            request.OwnerId,
            request.PackageId,
            request.GenerationId,
            request.MachineId,
            request.Rid,
            request.ArtifactDigest,
            request.CredentialBindingId
        });
        return "native-binding-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// The allowlist is sorted ordinally so set order cannot change the hash; {"b","a"} and
    /// {"a","b"} give the same fingerprint. The manifest is embedded as its own serialized string,
    /// and the hex digest is lower-cased.
    /// </summary>
    private static string ComputeFingerprint(NativeDependencySupervisorRequest request)
    {
        string[] allowedOperations = request.AllowedOperations.OrderBy(static item => item, StringComparer.Ordinal).ToArray();
        var material = new
        {
            request.AccountId,
            request.ApplicationId,
            request.OwnerId,
            request.PackageId,
            request.GenerationId,
            request.MachineId,
            request.Rid,
            request.Version,
            request.ArtifactDigest,
            request.CredentialBindingId,
            request.ServiceAbi,
            AllowedOperations = allowedOperations,
            request.MaximumRequestBodyBytes,
            RequestTimeoutTicks = request.RequestTimeout?.Ticks,
            Staging = Path.GetFullPath(request.StagingRoot),
            request.MemoryLimitBytes,
            request.CpuRatePercent,
            request.MaximumProcesses,
            ArtifactManifest = JsonSerializer.Serialize(request.ArtifactManifest)
        };
        string serialized = JsonSerializer.Serialize(material);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serialized))).ToLowerInvariant();
    }
}
