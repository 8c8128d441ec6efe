/*
 * Wraps one already-started process behind a lock-guarded handle: its identity and three standard
 * streams are stored as given, while process counting, termination, exit waiting and execution
 * release are delegated to callbacks passed to the internal constructor. WaitForExitAsync caches
 * the first exit code it observes, ReleaseExecutionAsync runs its callback at most once, and
 * WaitForScopeEmptyAsync polls the count callback until it reports zero or the timeout passes.
 * Dispose closes the streams, and any method that checks disposal throws afterwards. The
 * kernel-proof, provenance, evidence and availability members return fixed values.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.NativeProcessIsolation;

public sealed class NativeMxcMacProcessScope : IDisposable
{
    /// <summary>
    /// Upper bound on the sleep between count checks in WaitForScopeEmptyAsync; a shorter sleep is
    /// used when less time remains.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    private readonly string _processScopeId;
    private readonly ExecutionNativeIsolationBinding _binding;
    private readonly int _processId;
    private readonly DateTime _startedAtUtc;
    private readonly Stream _standardInput;
    private readonly Stream _standardOutput;
    private readonly Stream _standardError;
    private readonly Func<int> _activeProcessCountProvider;
    private readonly Action _terminateAction;
    private readonly Func<CancellationToken, Task<int>> _waitForExitFunc;
    private readonly Func<CancellationToken, ValueTask>? _releaseExecutionAction;
    private readonly object _sync = new();
    /// <summary>
    /// Null until a wait completes; after that, later waits return this value without calling the
    /// wait callback again.
    /// </summary>
    private int? _observedExitCode;
    private bool _released;
    private bool _disposed;

    /// <summary>
    /// Every argument except releaseExecutionAction must be non-null, and processId must be
    /// positive; startedAtUtc is stored without any check.
    /// </summary>
    internal NativeMxcMacProcessScope(
        string processScopeId,
        ExecutionNativeIsolationBinding binding,
        int processId,
        DateTime startedAtUtc,
        Stream standardInput,
        Stream standardOutput,
        Stream standardError,
        Func<int> activeProcessCountProvider,
        Action terminateAction,
        Func<CancellationToken, Task<int>> waitForExitFunc,
        Func<CancellationToken, ValueTask>? releaseExecutionAction = null)
    {
        _processScopeId = processScopeId ?? throw new ArgumentNullException(nameof(processScopeId));
        _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        if (processId <= 0) { throw new ArgumentOutOfRangeException(nameof(processId)); }
        _processId = processId;
        _startedAtUtc = startedAtUtc;
        _standardInput = standardInput ?? throw new ArgumentNullException(nameof(standardInput));
        _standardOutput = standardOutput ?? throw new ArgumentNullException(nameof(standardOutput));
        _standardError = standardError ?? throw new ArgumentNullException(nameof(standardError));
        _activeProcessCountProvider = activeProcessCountProvider ?? throw new ArgumentNullException(nameof(activeProcessCountProvider));
        _terminateAction = terminateAction ?? throw new ArgumentNullException(nameof(terminateAction));
        _waitForExitFunc = waitForExitFunc ?? throw new ArgumentNullException(nameof(waitForExitFunc));
        _releaseExecutionAction = releaseExecutionAction;
    }

    public bool KernelScopeProofAvailable => false;
    /// <summary>
    /// The with expression returns a new instance on each read, so callers never receive the stored
    /// field itself, though any reference-typed members inside it are shared.
    /// </summary>
    public ExecutionNativeIsolationBinding VerifiedIsolationBinding => _binding with { };
    public string ProcessScopeId => _processScopeId;
    public ExecutionNativeStartedMxcScopeEvidence? StartedMxcScopeEvidence => null;
    public bool IsolationProvenanceVerified => false;
    public int ProcessId => _processId;
    public DateTime StartedAtUtc => _startedAtUtc;
    public Stream StandardInput => _standardInput;
    public Stream StandardOutput => _standardOutput;
    public Stream StandardError => _standardError;
    public static bool IsPrimitiveAvailable() => false;

    public int GetActiveScopeProcessCount()
    {
        // The callback runs inside the lock, so it cannot overlap Terminate, Dispose or another
        // count query; a negative result is treated as an unavailable count and is never returned.
        lock (_sync)
        {
            ThrowIfDisposed();
            var count = _activeProcessCountProvider();
            if (count < 0) { throw new InvalidOperationException("scope_process_count_unavailable"); }
            return count;
        }
    }

    public async ValueTask ReleaseExecutionAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Only the flag flip is locked and the callback is awaited outside the lock, so a
            // second caller returns at once even while the first is still awaiting, and a callback
            // that throws is never retried.
            if (_released) { return; }
            _released = true;
        }
        if (_releaseExecutionAction is not null) { await _releaseExecutionAction(cancellationToken).ConfigureAwait(false); }
    }

    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Two callers that arrive before any exit is recorded each invoke the wait callback,
            // and whichever finishes last overwrites the cached value.
            if (_observedExitCode is int observed) { return observed; }
        }
        var exitCode = await _waitForExitFunc(cancellationToken).ConfigureAwait(false);
        lock (_sync) { _observedExitCode = exitCode; return exitCode; }
    }

    public async Task<bool> WaitForScopeEmptyAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A zero timeout still performs one count check. With a 120 ms timeout and a count that
        // stays above zero, checks run at about 0, 50 and 100 ms, the next sleep shrinks to the 20
        // ms left, and the check after it returns false.
        if (timeout < TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(timeout), "Scope-empty wait must be bounded by a non-negative timeout."); }
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            // Cancellation is checked on both sides of the count, so a token cancelled during the
            // callback takes precedence over a zero count; Task.Delay also throws on cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            // Throws if the scope is disposed or the count is negative, and that exception ends
            // the loop.
            var count = GetActiveScopeProcessCount();
            cancellationToken.ThrowIfCancellationRequested();
            if (count == 0) { return true; }
            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero) { return false; }
            await Task.Delay(remaining < PollInterval ? remaining : PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Terminate()
    {
        // The terminate callback runs while the lock is held, which blocks every other locked
        // member until it returns.
        lock (_sync) { ThrowIfDisposed(); _terminateAction(); }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Repeat calls return here; afterwards ThrowIfDisposed fails, but property getters
            // still return the stored values and the now-disposed streams.
            if (_disposed) { return; }
            _disposed = true;
            _standardInput.Dispose();
            _standardOutput.Dispose();
            _standardError.Dispose();
        }
    }

    /// <summary>
    /// Reads _disposed without locking, and every caller in this class calls it while already
    /// holding _sync.
    /// </summary>
    private void ThrowIfDisposed() { if (_disposed) { throw new ObjectDisposedException(nameof(NativeMxcMacProcessScope)); } }
}
