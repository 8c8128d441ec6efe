/*
 * Runs one native dependency as a supervised contained process and talks to it over an
 * authenticated local IPC pipe. A NativeDependencySupervisedService is the caller's handle onto a
 * shared NativeDependencyBindingState, and it forwards every call to the supervisor with that
 * state. NativeDependencySupervisedSession owns the process and its IPC server. It allows one call
 * at a time on the pipe and tears down the process before the IPC endpoint.
 * NativeDependencySupervisorReadStream turns a streaming reply into a Stream: the first frame
 * answers the request, each later chunk is fetched with a StreamPull frame, and every size bound
 * is checked. It reports exactly one terminal outcome per stream through FinishStreamingAsync.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Contracts;
using Dramenex.NativeProcessIsolation;
using Dramenex.Wire;

namespace Dramenex.ServiceCatalog;

/// <summary>Live handle for one supervised native dependency activation.</summary>
public sealed class NativeDependencySupervisedService : IAsyncDisposable
{
    private readonly NativeDependencyProcessSupervisor _supervisor;
    private readonly NativeDependencyBindingState _state;
    /// <summary>
    /// Serializes DisposeAsync so that release runs at most once at a time; a concurrent second
    /// caller waits here and then sees the disposed flag.
    /// </summary>
    private readonly SemaphoreSlim _disposeGate = new(1, 1);
    /// <summary>
    /// Handed to every streaming read as its owner lifetime, so cancelling it on disposal lets open
    /// streams classify their end as the handle going away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Zero while live and one once disposal has completed; it is read and written with Volatile
    /// because invocations check it without taking the gate.
    /// </summary>
    private int _disposed;

    internal NativeDependencySupervisedService(
        NativeDependencyProcessSupervisor supervisor,
        NativeDependencyBindingState state)
    {
        _supervisor = supervisor;
        _state = state;
    }

    /// <summary>
    /// The supervisor's form: the timeout and body limit are the binding request's own, which
    /// every invocation already reads from the state.
    /// </summary>
    internal NativeDependencySupervisedService(
        SemaphoreSlim lifecycleGate,
        NativeDependencyBindingState state,
        NativeDependencyProcessSupervisor supervisor,
        TimeSpan? requestTimeout,
        int maximumRequestBodyBytes)
        : this(supervisor, state)
    {
    }

    public NativeDependencyProcessState State => _state.State;
    public int RestartCount => _state.RestartCount;
    public int? ProcessId
    {
        get
        {
            // Read once into a local so HasExited and ProcessId come from the same session even if
            // the state's Session is replaced concurrently.
            var session = _state.Session;
            return session is null || session.HasExited ? null : session.ProcessId;
        }
    }
    public bool IsProcessRunning => _state.Session is { HasExited: false };

    public Task<byte[]> InvokeAsync(
        string operation,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        // Rejects calls only once a disposal has fully completed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return _supervisor.InvokeAsync(_state, operation, payload, cancellationToken);
    }

    public Task<Stream> InvokeStreamingAsync(
        string operation,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The handle's lifetime token is passed as well as the caller's, so a stream still open
        // when the handle is disposed stops with an owner-disposed outcome.
        return _supervisor.InvokeStreamingAsync(
            _state,
            operation,
            payload,
            cancellationToken,
            _lifetime.Token);
    }

    public async ValueTask DisposeAsync()
    {
        await _disposeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Cancelled before the release so any open streams see the owner stop before the
            // binding is released.
            _lifetime.Cancel();
            await _supervisor.ReleaseAsync(_state).ConfigureAwait(false);
            // Set only after ReleaseAsync returns; if the release throws, the flag stays zero and
            // a later DisposeAsync runs the release again.
            Volatile.Write(ref _disposed, 1);
            _lifetime.Dispose();
        }
        finally
        {
            _disposeGate.Release();
        }
    }
}

/// <summary>
/// Mutable state of one binding, shared by every handle that uses it; the handle itself holds no
/// process state and reads State, RestartCount and Session from here.
/// </summary>
internal sealed class NativeDependencyBindingState
{
    public int OwnerCount;
    public CancellationTokenSource? ActiveStreamLifetime;

    public NativeDependencyBindingState(
        string bindingId,
        string fingerprint,
        NativeDependencySupervisorRequest request)
    {
        BindingId = bindingId;
        Fingerprint = fingerprint;
        // Keeps a `with` copy of the request whose HostBootstrap is that object's Clone() result,
        // or null when none was given.
        Request = request with
        {
            HostBootstrap = request.HostBootstrap?.Clone()
        };
        // One-slot semaphore owned by the binding.
        Gate = new SemaphoreSlim(1, 1);
        // Starts from the request's machine id but, unlike the other request fields, can be
        // reassigned afterwards.
        MachineId = request.MachineId;
    }

    public string AccountId => Request.AccountId;
    public string ApplicationId => Request.ApplicationId;
    public string OwnerId => Request.OwnerId;
    public string PackageId => Request.PackageId;
    public string GenerationId => Request.GenerationId;
    public string Rid => Request.Rid;
    public string MachineId { get; set; }
    /// <summary>The AppContainer profile of a binding is derived from its binding id.</summary>
    public string ApplicationIdentity => BindingId;
    public NativeDependencyAppContainerIdentityOwner IdentityOwner { get; } = new();
    public DateTimeOffset? IdleExpiresUtc { get; set; }
    public int FailureCount { get; set; }

    public string BindingId { get; }
    public string Fingerprint { get; }
    public NativeDependencySupervisorRequest Request { get; }
    public SemaphoreSlim Gate { get; }
    public NativeDependencySupervisedSession? Session { get; set; }
    public int RestartCount { get; set; }
    public bool Retired { get; set; }
    public NativeDependencyProcessState State { get; set; }
}

/// <summary>
/// Adapts a NativeWindowsContainedProcess to INativeDependencySessionProcess, so the session's
/// teardown sequence runs against the interface and the internal constructor can supply any
/// implementation.
/// </summary>
internal sealed class NativeDependencySessionProcess :
    INativeDependencySessionProcess
{
    private readonly NativeWindowsContainedProcess _process;

    public NativeDependencySessionProcess(NativeWindowsContainedProcess process)
    {
        _process = process;
    }

    public bool HasExited => _process.HasExited;
    public void Kill() => _process.Kill();
    public void CloseJobForShutdownFallback() => _process.CloseJobForShutdownFallback();
    public Task WaitForExitAsync(CancellationToken cancellationToken) =>
        _process.WaitForExitAsync(cancellationToken);
    public void Dispose() => _process.Dispose();
}

/// <summary>
/// Owns one running helper process and its IPC server. Invocations are serialized on the pipe, and
/// disposal kills the process, confirms it exited, then disposes the process and the IPC endpoint.
/// </summary>
internal sealed class NativeDependencySupervisedSession : IAsyncDisposable
{
    /// <summary>
    /// Each exit wait is bounded by this; with the job-close fallback, a teardown can wait up to
    /// two such periods, about ten seconds, before failing.
    /// </summary>
    private static readonly TimeSpan ProcessExitTimeout = TimeSpan.FromSeconds(5);
    private readonly INativeDependencySessionProcess _process;
    private readonly Func<ValueTask> _disposeIpc;
    private readonly object _disposeSync = new();
    /// <summary>
    /// The single teardown task that concurrent DisposeAsync callers share.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// These flags record which teardown steps have finished, so a retried disposal after a failure
    /// skips them and resumes at the first unfinished step.
    /// </summary>
    private bool _processExitConfirmed;
    private bool _processDisposed;
    private bool _ipcDisposed;

    private readonly SemaphoreSlim _invokeGate = new(1, 1);

    public NativeDependencySupervisedSession(
        NativeDependencyStagingResult staged,
        NativeDependencyLocalIpcServer ipc,
        NativeWindowsContainedProcess process)
        : this(process, ipc)
    {
    }

    public NativeDependencySupervisedSession(
        NativeWindowsContainedProcess process,
        NativeDependencyLocalIpcServer ipc)
        : this(
            new NativeDependencySessionProcess(process),
            ipc.DisposeAsync)
    {
        // Only this form sets Ipc; the internal form below leaves it null and is used for teardown
        // only.
        Ipc = ipc;
        ProcessId = process.ProcessId;
    }

    internal NativeDependencySupervisedSession(
        INativeDependencySessionProcess process,
        Func<ValueTask> disposeIpc)
    {
        _process = process;
        _disposeIpc = disposeIpc;
        // Sessions built this way have no IPC server object; only their disposal path, which uses
        // the supplied delegate, is exercised.
        Ipc = null!;
    }

    public int ProcessId { get; }
    public bool HasExited => _process.HasExited;

    /// <summary>
    /// Disposes what a failed start had already made. The staged content is content-addressed and
    /// shared, so it stays.
    /// </summary>
    public static async Task DisposePartialAsync(
        NativeDependencyStagingResult? staged,
        NativeDependencyLocalIpcServer? endpoint,
        NativeWindowsContainedProcess? process)
    {
        if (process is not null)
        {
            // Builds a throwaway session so a partial start goes through the same kill, wait and
            // dispose sequence, with the endpoint disposed as its final step when the block ends.
            await using var session = new NativeDependencySupervisedSession(
                new NativeDependencySessionProcess(process),
                () => endpoint?.DisposeAsync() ?? ValueTask.CompletedTask);
        }
        else if (endpoint is not null)
        {
            // With no process started, only the IPC endpoint needs disposing.
            await endpoint.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One call at a time on the pipe. A plain call answers with one frame; a streaming call is
    /// read to its completion frame (pulling each chunk after the first) within the stream bounds.
    /// </summary>
    public async Task<byte[]> InvokeAsync(
        byte[] operationUtf8,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken,
        bool streaming = false)
    {
        string operation = System.Text.Encoding.UTF8.GetString(operationUtf8);
        // The wait can be cancelled; the gate is released only in the finally below, which is
        // reached only after it was acquired.
        await _invokeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A fresh request id per call is what RequireMatch later checks each response frame
            // against; plain calls carry no frame kind.
            var request = new NativeDependencyLocalIpcFrame(
                Guid.NewGuid(),
                operation,
                payload.ToArray(),
                streaming ? NativeDependencyLocalIpcFrameKind.StreamRequest : null);
            try
            {
                await Ipc.WriteAuthenticatedFrameAsync(request, cancellationToken).ConfigureAwait(false);
                if (!streaming)
                {
                    // A plain call expects exactly one frame, capped at the service response frame
                    // size.
                    var response = await Ipc.ReadAuthenticatedFrameAsync(
                        cancellationToken,
                        NativeDependencyLocalIpc.MaximumServiceResponseFrameBytes).ConfigureAwait(false);
                    RequireMatch(request, response);
                    return response.Payload;
                }

                using var body = new MemoryStream();
                bool first = true;
                while (true)
                {
                    // The first chunk answers the request frame itself, and every later chunk
                    // needs a StreamPull with the same id and operation and an empty payload.
                    if (!first)
                    {
                        await Ipc.WriteAuthenticatedFrameAsync(
                            request with { Payload = Array.Empty<byte>(), Kind = NativeDependencyLocalIpcFrameKind.StreamPull },
                            cancellationToken).ConfigureAwait(false);
                    }
                    first = false;
                    var chunk = await Ipc.ReadAuthenticatedFrameAsync(
                        cancellationToken,
                        NativeDependencyLocalIpc.MaximumServiceResponseFrameBytes).ConfigureAwait(false);
                    RequireMatch(request, chunk);
                    // Completion ends the stream only with an empty payload; a completion carrying
                    // data is not a StreamChunk, so the check below rejects it.
                    if (chunk.Kind == NativeDependencyLocalIpcFrameKind.StreamComplete && chunk.Payload.Length == 0)
                        return body.ToArray();
                    // Each chunk must hold between one byte and the chunk maximum, and the running
                    // total must stay within the stream maximum; the subtraction form compares
                    // totals without any addition that could overflow.
                    if (chunk.Kind != NativeDependencyLocalIpcFrameKind.StreamChunk ||
                        chunk.Payload.Length is 0 or > NativeDependencyLocalIpc.MaximumServiceResponseChunkBytes ||
                        body.Length > NativeDependencyLocalIpc.MaximumServiceStreamResponseBytes - chunk.Payload.Length)
                    {
                        // The rejected chunk is zeroed before throwing, so its bytes do not stay
                        // in memory.
                        CryptographicOperations.ZeroMemory(chunk.Payload);
                        throw new InvalidDataException(
                            "Native-service stream chunk is empty or exceeds the configured response bound.");
                    }
                    body.Write(chunk.Payload);
                    // After copying into the body, the frame's own buffer is zeroed, so each
                    // chunk's bytes exist once in the frame and are then held only in the
                    // accumulated body.
                    CryptographicOperations.ZeroMemory(chunk.Payload);
                }
            }
            catch (Exception exception) when (exception is IOException and not NativeDependencyLocalIpcException)
            {
                // Only IO failures that are not already IPC exceptions are wrapped; data errors
                // and cancellations propagate unchanged.
                throw new NativeDependencyLocalIpcException("Native-service IPC channel failed.", exception);
            }
        }
        finally
        {
            _invokeGate.Release();
        }
    }

    /// <summary>
    /// Ordinal match on both the request id and the operation; a mismatched payload is zeroed
    /// before the error is thrown.
    /// </summary>
    private static void RequireMatch(NativeDependencyLocalIpcFrame request, NativeDependencyLocalIpcFrame response)
    {
        if (response.RequestId != request.RequestId ||
            !string.Equals(response.Operation, request.Operation, StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(response.Payload);
            throw new InvalidDataException(
                "Native-service response does not match its request id and operation.");
        }
    }
    public NativeDependencyLocalIpcServer Ipc { get; }

    public ValueTask DisposeAsync()
    {
        lock (_disposeSync)
        {
            // A running or completed teardown is shared, while a faulted or cancelled one is
            // replaced, so a later call retries from the steps the flags show as unfinished.
            if (_disposeTask is null ||
                _disposeTask.IsFaulted ||
                _disposeTask.IsCanceled)
            {
                _disposeTask = DisposeCoreAsync();
            }

            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        try
        {
            // Kill failures are remembered rather than thrown, because the process may still exit;
            // the error is only surfaced as the inner exception if both exit waits time out.
            if (!_processExitConfirmed)
            {
                Exception? terminationFailure = null;
                try
                {
                    _process.Kill();
                }
                catch (Win32Exception error)
                {
                    terminationFailure = error;
                }

                try
                {
                    await WaitForProcessExitAsync(ProcessExitTimeout).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // When the process outlives the first wait, closing its job is the fallback
                    // before one more bounded wait.
                    _process.CloseJobForShutdownFallback();
                    try
                    {
                        await WaitForProcessExitAsync(ProcessExitTimeout).ConfigureAwait(false);
                    }
                    catch (TimeoutException error)
                    {
                        throw new TimeoutException(
                            "Native service did not exit after the kill-on-close shutdown fallback.",
                            terminationFailure ?? error);
                    }
                }

                // Set only after an exit has been observed, so a retry after a timeout kills and
                // waits again.
                _processExitConfirmed = true;
            }

            if (!_processDisposed)
            {
                _process.Dispose();
                _processDisposed = true;
            }
        }
        finally
        {
            // The IPC endpoint is disposed even when process teardown throws, and its flag is set
            // only once that disposal succeeds.
            if (!_ipcDisposed)
            {
                await _disposeIpc().ConfigureAwait(false);
                _ipcDisposed = true;
            }
        }
    }

    private async Task WaitForProcessExitAsync(TimeSpan timeout)
    {
        // The timeout is this method's own token, so the filter below can tell its expiry apart
        // from other cancellations.
        using var waitTimeout = new CancellationTokenSource(timeout);
        try
        {
            await _process.WaitForExitAsync(waitTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (waitTimeout.IsCancellationRequested)
        {
            // A process that exits just as the timer fires counts as exited rather than as a
            // timeout.
            if (!_process.HasExited)
            {
                throw new TimeoutException(
                    "Native service did not exit within the shutdown wait.");
            }
        }
    }
}

/// <summary>
/// Read-only, forward-only stream over one streaming reply on a session's pipe. Every way it ends
/// goes through FinishAsync, which calls the supervisor's FinishStreamingAsync exactly once, and
/// buffered chunk bytes are zeroed whenever a chunk is consumed or the stream ends.
/// </summary>
internal sealed class NativeDependencySupervisorReadStream : Stream
{
    private readonly NativeDependencyProcessSupervisor _supervisor;
    private readonly NativeDependencyBindingState _state;
    private readonly NativeDependencySupervisedSession _session;
    private readonly NativeDependencyLocalIpcFrame _request;
    private readonly CancellationTokenSource _lifetime;
    /// <summary>
    /// Captured at construction so it can still be checked after the lifetime source itself has
    /// been disposed, when reading its Token property would throw.
    /// </summary>
    private readonly CancellationToken _lifetimeToken;
    /// <summary>
    /// The caller and owner tokens are used to classify how the stream ended and whether a restart
    /// is charged.
    /// </summary>
    private readonly CancellationToken _callerToken;
    private readonly CancellationToken _ownerLifetime;
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private readonly object _terminalSync = new();
    private CancellationTokenRegistration _cancellationRegistration;
    /// <summary>
    /// Holds the one FinishStreamingAsync call; its presence marks the stream as terminal.
    /// </summary>
    private Task? _terminalTask;
    private byte[] _chunk = Array.Empty<byte>();
    private int _chunkOffset;
    /// <summary>
    /// Running total of accepted chunk bytes, checked against the stream cap in ReadResponseAsync.
    /// </summary>
    private int _totalBytes;
    /// <summary>
    /// The first frame answers the original request, so no pull is sent before it.
    /// </summary>
    private bool _firstResponse = true;
    private bool _eof;
    private bool _disposed;

    public NativeDependencySupervisorReadStream(
        NativeDependencyProcessSupervisor supervisor,
        NativeDependencyBindingState state,
        NativeDependencySupervisedSession session,
        NativeDependencyLocalIpcFrame request,
        CancellationTokenSource lifetime,
        CancellationToken callerToken,
        CancellationToken ownerLifetime)
    {
        _supervisor = supervisor;
        _state = state;
        _session = session;
        _request = request;
        _lifetime = lifetime;
        _lifetimeToken = lifetime.Token;
        _callerToken = callerToken;
        _ownerLifetime = ownerLifetime;
    }

    public override bool CanRead => !_disposed && !_eof;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Must be called after construction: when the stream's lifetime fires, the stream finishes as
    /// failed and its buffered chunk is zeroed once the terminal work and any active read are done.
    /// </summary>
    public void StartCancellationMonitoring()
    {
        var registration = _lifetime.Token.Register(
            static state =>
            {
                var stream = (NativeDependencySupervisorReadStream)state!;
                _ = stream.FinishAsync(
                    failed: true,
                    chargeRestart: stream.ShouldChargeRestart());
                _ = stream.ClearChunkAfterTerminationAsync();
            },
            this);
        // Registering on an already cancelled token runs the callback at once, before the
        // registration is stored; in that case, or any other where finishing came first, the
        // registration is removed here because FinishAsync could not pass it on.
        lock (_terminalSync)
        {
            _cancellationRegistration = registration;
            if (_terminalTask is not null) _cancellationRegistration.Unregister();
        }
    }

    /// <summary>
    /// A restart is charged only when the stop came from neither the caller nor the owning handle,
    /// that is, from the stream's own lifetime.
    /// </summary>
    private bool ShouldChargeRestart() =>
        !_callerToken.IsCancellationRequested &&
        !_ownerLifetime.IsCancellationRequested;

    public override int Read(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException(
            "Native-service IPC streams support asynchronous reads only.");

    public override Task<int> ReadAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Written as a subtraction to avoid overflow: with a 10-byte buffer, offset 8 and count 4
        // gives 8 > 6 and throws.
        if (offset > buffer.Length - count)
            throw new ArgumentException("Read offset and count exceed the supplied buffer.");
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override async ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        // Fast path for a disposed stream, a stream at EOF, or a token already cancelled on entry.
        if (_disposed || !CanRead || cancellationToken.IsCancellationRequested)
        {
            // Any cancellation source ends this response without marking it failed or charging a
            // restart; otherwise a disposed or finished stream simply reports end of data.
            if (cancellationToken.IsCancellationRequested ||
                _callerToken.IsCancellationRequested ||
                _ownerLifetime.IsCancellationRequested)
            {
                await FinishAsync(failed: false, chargeRestart: false)
                    .ConfigureAwait(false);
                throw new OperationCanceledException(cancellationToken)
                {
                    Source = nameof(NativeDependencySupervisorReadStream)
                };
            }

            return 0;
        }
        // After a terminal outcome, the read waits for the supervisor's finish work and then
        // throws an exception chosen by GetTerminalReadException.
        if (IsTerminal())
        {
            await GetTerminalTask().ConfigureAwait(false);
            throw GetTerminalReadException();
        }
        // An empty buffer returns without sending a pull or reading a frame.
        if (buffer.Length == 0) return 0;

        // Either the stream's host deadline or the caller's token stops this read.
        using var callerOrHost = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetimeToken,
            cancellationToken);
        // Frames of this request must be consumed in order, so only one read at a time may pull
        // and read.
        await _readGate.WaitAsync(callerOrHost.Token).ConfigureAwait(false);
        try
        {
            // Re-checked under the gate, because another read may have reached EOF or a terminal
            // state while this one waited.
            if (_eof) return 0;
            if (IsTerminal())
            {
                await GetTerminalTask().ConfigureAwait(false);
                throw GetTerminalReadException();
            }
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (callerOrHost.IsCancellationRequested)
            {
                // User cancels stop only this response. Killing the
                // supervised process would cancel every unrelated operation
                // sharing the auto-recycled dependency binding.
                await FinishAsync(failed: false, chargeRestart: false).ConfigureAwait(false);
                throw new OperationCanceledException(callerOrHost.Token)
                {
                    Source = nameof(NativeDependencySupervisorReadStream)
                };
            }

            try
            {
                // A new frame is fetched only when the buffered chunk is used up; empty chunks are
                // rejected in ReadResponseAsync, so one fetched chunk always yields data.
                while (_chunkOffset == _chunk.Length)
                {
                    var response = await ReadResponseAsync(
                        sendPull: !_firstResponse,
                        callerOrHost.Token).ConfigureAwait(false);
                    _firstResponse = false;
                    if (response.Kind == NativeDependencyLocalIpcFrameKind.StreamComplete)
                    {
                        _eof = true;
                        await FinishAsync(failed: false).ConfigureAwait(false);
                        return 0;
                    }

                    // The consumed chunk is zeroed before its array is replaced.
                    ClearChunk();
                    _chunk = response.Payload;
                    _chunkOffset = 0;
                }

                var available = _chunk.Length - _chunkOffset;
                // A read copies at most what remains of the current chunk: a 16384-byte chunk read
                // into a 4096-byte buffer takes four reads, and the last one clears the chunk.
                var copied = Math.Min(buffer.Length, available);
                _chunk.AsSpan(_chunkOffset, copied).CopyTo(buffer.Span);
                _chunkOffset += copied;
                if (_chunkOffset == _chunk.Length) ClearChunk();
                return copied;
            }
            catch (OperationCanceledException) when (
                callerOrHost.IsCancellationRequested)
            {
                // A caller stop can race with the final authenticated chunk
                // or EOF frame. Prefer that already-delivered terminal state
                // over reporting a spurious caller cancellation.
                try
                {
                    // The retry sends no pull and uses no token, so it takes only the helper's
                    // answer to the last pull, which a caller stop cannot cut off.
                    var response = await ReadResponseAsync(
                        sendPull: false,
                        CancellationToken.None).ConfigureAwait(false);
                    if (response.Kind == NativeDependencyLocalIpcFrameKind.StreamComplete)
                    {
                        _eof = true;
                        await FinishAsync(failed: false).ConfigureAwait(false);
                        return 0;
                    }

                    ClearChunk();
                    _chunk = response.Payload;
                    _chunkOffset = 0;
                    var available = _chunk.Length - _chunkOffset;
                    var copied = Math.Min(buffer.Length, available);
                    _chunk.AsSpan(_chunkOffset, copied).CopyTo(buffer.Span);
                    _chunkOffset += copied;
                    if (_chunkOffset == _chunk.Length) ClearChunk();
                    // Marked only after the retried frame is accepted, so the next read sends a
                    // pull.
                    _firstResponse = false;
                    return copied;
                }
                catch (OperationCanceledException) when (
                    callerOrHost.IsCancellationRequested)
                {
                    // No response data was delivered, so it is safe to cancel
                    // cooperatively without terminating the shared binding.
                    await FinishAsync(failed: false, chargeRestart: false)
                        .ConfigureAwait(false);
                    throw;
                }
                catch
                {
                    // Any other failure of the retry finishes the stream as failed; cleanup errors
                    // are swallowed so the read's own exception is the one rethrown.
                    await FinishFailedIgnoringCleanupAsync()
                        .ConfigureAwait(false);
                    throw;
                }
            }
            catch
            {
                // Invalid frames, IPC failures and any exception outside the linked-token filter
                // end the stream as failed, with a restart charged by default.
                await FinishFailedIgnoringCleanupAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _readGate.Release();
        }
    }

    public override async ValueTask DisposeAsync()
    {
        // Already terminal: after the finish work completes, the gate is taken so no read is
        // copying from the chunk while it is zeroed.
        if (IsTerminal())
        {
            await GetTerminalTask().ConfigureAwait(false);
            await _readGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ClearChunk();
                _disposed = true;
                GC.SuppressFinalize(this);
            }
            finally
            {
                _readGate.Release();
            }
            return;
        }

        // A read still holds the gate, so the stream is finished first without a restart charge,
        // and only then does disposal wait for that read to release the gate.
        if (!_readGate.Wait(0))
        {
            await FinishAsync(failed: true, chargeRestart: false).ConfigureAwait(false);
            await _readGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ClearChunk();
                _disposed = true;
                GC.SuppressFinalize(this);
            }
            finally
            {
                _readGate.Release();
            }
            return;
        }
        try
        {
            // Re-checked under the gate, since a read may have ended the stream between the first
            // check and taking the gate.
            if (!IsTerminal())
            {
                // The host lifetime has already fired but no finish ran yet, so this finishes as
                // failed with the same restart rule as the cancellation callback.
                if (_lifetime.IsCancellationRequested)
                {
                    await FinishAsync(
                        failed: true,
                        chargeRestart: !_callerToken.IsCancellationRequested &&
                            !_ownerLifetime.IsCancellationRequested)
                        .ConfigureAwait(false);
                    ClearChunk();
                    return;
                }

                try
                {
                    await CancelAndDrainAsync().ConfigureAwait(false);
                    _eof = true;
                    // Disposing the caller's response stream is treated as a
                    // caller abort: cancel and drain this response without
                    // terminating other operations on the shared binding.
                    await FinishAsync(
                        failed: false,
                        chargeRestart: true).ConfigureAwait(false);
                    ClearChunk();
                }
                catch
                {
                    // If the cancel frame or drain fails, the stream is finished as failed with a
                    // restart charged, and cleanup errors are swallowed.
                    await FinishFailedIgnoringCleanupAsync(chargeRestart: true)
                        .ConfigureAwait(false);
                    ClearChunk();
                }
            }
        }
        finally
        {
            _readGate.Release();
            // Set in the finally, so every path through the gated branch leaves the stream
            // disposed.
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Synchronous disposal cannot await, so finishing and chunk zeroing are started as
        // background tasks whose results are discarded.
        if (disposing && !_disposed)
        {
            _disposed = true;
            _ = FinishAsync(failed: true, chargeRestart: false);
            _ = ClearChunkAfterTerminationAsync();
        }
        base.Dispose(disposing);
    }

    public override void Flush() => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException();

    private async Task<NativeDependencyLocalIpcFrame> ReadResponseAsync(
        bool sendPull,
        CancellationToken cancellationToken)
    {
        // The pull is written before the read, so each later frame answers exactly one pull.
        if (sendPull)
        {
            var pull = new NativeDependencyLocalIpcFrame(
                _request.RequestId,
                _request.Operation,
                Array.Empty<byte>(),
                NativeDependencyLocalIpcFrameKind.StreamPull);
            // The pull is bounded by the host lifetime only, so a caller stop never leaves the
            // helper without the pull whose answer a later read waits for.
            await _session.Ipc.WriteAuthenticatedFrameAsync(pull, _lifetimeToken)
                .ConfigureAwait(false);
        }

        var response = await _session.Ipc.ReadAuthenticatedFrameAsync(
            cancellationToken,
            196608).ConfigureAwait(false);
        // A frame for a different request id or operation is zeroed and rejected, which ends the
        // stream through the read's catch.
        if (response.RequestId != _request.RequestId ||
            !string.Equals(response.Operation, _request.Operation, StringComparison.Ordinal))
        {
            ClearResponsePayload(response.Payload);
            throw new InvalidDataException(
                "Native-service stream response does not match its request id and operation.");
        }
        // Completion is accepted only without data; its payload does not count toward the total.
        if (response.Kind == NativeDependencyLocalIpcFrameKind.StreamComplete)
        {
            if (response.Payload.Length != 0)
            {
                ClearResponsePayload(response.Payload);
                throw new InvalidDataException(
                    "Native-service stream completion cannot contain a payload.");
            }
            return response;
        }
        // Chunks must be 1 to 16384 bytes and keep the total at or under 131072, so at most eight
        // full chunks fit: with 122880 bytes already read, another 16384-byte chunk gives 122880 >
        // 114688 and is rejected.
        if (response.Kind != NativeDependencyLocalIpcFrameKind.StreamChunk ||
            response.Payload.Length is 0 or > 16384 ||
            _totalBytes > 131072 -
                response.Payload.Length)
        {
            ClearResponsePayload(response.Payload);
            throw new InvalidDataException(
                "Native-service stream chunk is empty or exceeds the configured response bound.");
        }

        // Added only after validation, so a rejected chunk never counts toward the total.
        _totalBytes += response.Payload.Length;
        return response;
    }

    /// <summary>
    /// Asks the helper to stop this response, then accepts at most one chunk that may already be in
    /// flight for an earlier pull, zeroes it, and requires completion next; every step is bounded
    /// by the stream's lifetime.
    /// </summary>
    private async Task CancelAndDrainAsync()
    {
        var cancel = new NativeDependencyLocalIpcFrame(
            _request.RequestId,
            _request.Operation,
            Array.Empty<byte>(),
            NativeDependencyLocalIpcFrameKind.StreamCancel);
        await _session.Ipc.WriteAuthenticatedFrameAsync(cancel, _lifetime.Token).ConfigureAwait(false);
        var response = await ReadResponseAsync(false, _lifetime.Token).ConfigureAwait(false);
        if (response.Kind == NativeDependencyLocalIpcFrameKind.StreamChunk)
        {
            ClearResponsePayload(response.Payload);
            response = await ReadResponseAsync(false, _lifetime.Token).ConfigureAwait(false);
        }
        if (response.Kind != NativeDependencyLocalIpcFrameKind.StreamComplete)
            throw new InvalidDataException(
                "Native-service did not complete a cancelled stream.");
    }

    private void ClearChunk()
    {
        // The shared empty array is never zeroed; only a real chunk is.
        if (_chunk.Length != 0)
            CryptographicOperations.ZeroMemory(_chunk);
        _chunk = Array.Empty<byte>();
        // Resetting the offset to zero against an empty chunk makes the next read's refill loop
        // fetch a new frame.
        _chunkOffset = 0;
    }

    private async Task ClearChunkAfterTerminationAsync()
    {
        try
        {
            // Waits for the finish work and then the gate, so the chunk is not zeroed while a read
            // is copying from it.
            await GetTerminalTask().ConfigureAwait(false);
            await _readGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ClearChunk();
            }
            finally
            {
                _readGate.Release();
            }
        }
        catch
        {
            // Disposal is terminal and must remain idempotent and nonthrowing.
        }
    }

    private static void ClearResponsePayload(byte[] payload)
    {
        if (payload.Length != 0)
            CryptographicOperations.ZeroMemory(payload);
    }

    private Task FinishAsync(
        bool failed,
        bool chargeRestart = true)
    {
        lock (_terminalSync)
        {
            // The first caller's flags decide the outcome; later callers, whatever flags they
            // pass, get the same task.
            if (_terminalTask is not null) return _terminalTask;
            // The registration passed is whatever StartCancellationMonitoring has stored so far;
            // if none, that method unregisters on seeing this task.
            _terminalTask = _supervisor.FinishStreamingAsync(
                _state,
                _session,
                _lifetime,
                _cancellationRegistration,
                failed,
                chargeRestart);
            return _terminalTask;
        }
    }

    private async Task FinishFailedIgnoringCleanupAsync(
        bool chargeRestart = true)
    {
        try
        {
            await FinishAsync(failed: true, chargeRestart: chargeRestart)
                .ConfigureAwait(false);
        }
        catch
        {
            // Preserve the original read fault.
        }
    }

    private bool IsTerminal()
    {
        lock (_terminalSync) return _terminalTask is not null;
    }

    private Exception GetTerminalReadException()
    {
        // Checked in this order, so when several sources are set the caller's cancellation wins,
        // then owner disposal, then the host deadline; with none set, the stream counts as
        // terminated before its authenticated EOF.
        if (_callerToken.IsCancellationRequested)
            return new OperationCanceledException(_callerToken);
        if (_ownerLifetime.IsCancellationRequested)
            return new ObjectDisposedException(nameof(NativeDependencySupervisedService));
        if (_lifetimeToken.IsCancellationRequested)
            return new NativeDependencySupervisorException(
                "request_timeout",
                "Native-service stream exceeded its host deadline.");
        return new NativeDependencySupervisorException(
            "stream_terminated",
            "Native-service stream was terminated before authenticated EOF.");
    }

    private Task GetTerminalTask()
    {
        // Before any finish, this returns a completed task, so awaiting it does not block.
        lock (_terminalSync) return _terminalTask ?? Task.CompletedTask;
    }
}
