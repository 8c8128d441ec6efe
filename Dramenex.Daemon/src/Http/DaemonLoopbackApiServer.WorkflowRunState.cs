/*
 * Holds the live state of one workflow run for the loopback API server, plus a bounded log sink
 * and two deployment records. WorkflowRunState keeps an event list, per-step message channels,
 * terminal fields and a cancellation source behind one lock. Each mutator invokes the optional
 * changed callback after releasing that lock, so observers can take a snapshot or DTO of the new
 * state. Cancel only flags the run and signals the token, and Running stays true until Complete,
 * Fail or MarkCancelled ends it. TargetExtensionLogSink writes through a shared character budget
 * and a one-at-a-time gate, and it turns permanently discard-only after its first I/O fault.
 */
using System.Threading.Channels;
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.Daemon.ServerClient;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    internal sealed partial class WorkflowRunState : IDisposable
    {
        /// <summary>
        /// One lock guards the event list, the step channel map, the active step and the terminal
        /// fields (Running, finish time, error, cancelled flag), so readers always see them
        /// together.
        /// </summary>
        private readonly Lock _lock = new();
        private readonly List<object> _events = [];
        private readonly Dictionary<string, Channel<string>> _stepChannels = new(StringComparer.Ordinal);
        private readonly CancellationTokenSource _cts = new();
        public bool Running { get; private set; } = true;
        public WorkflowRunState(string runId, string workspaceId, string slug, PendingWorkflowGateBroker gateBroker, Action<WorkflowRunState>? changed = null, long? startedAt = null, string? checkpointRunId = null)
        {
            RunId = runId;
            // A fresh run checkpoints under its own id unless the caller passes a different
            // checkpoint id.
            CheckpointRunId = checkpointRunId ?? runId;
            WorkspaceId = workspaceId;
            Slug = slug;
            GateBroker = gateBroker;
            _changed = changed;
            StartedAt = startedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        public static WorkflowRunState Restore(WorkflowRunSnapshot snapshot, Action<WorkflowRunState>? changed = null)
        {
            // A restored run gets a new, empty gate broker, so no pending gate survives a restore.
            // The initializer sets the terminal fields after the constructor has run.
            var state = new WorkflowRunState(snapshot.RunId, snapshot.WorkspaceId, snapshot.Slug, new(), changed, snapshot.StartedAt, snapshot.CheckpointRunId)
            {
                Running = snapshot.Running,
                _finishedAt = snapshot.FinishedAt,
                _error = snapshot.Error,
                _cancelled = snapshot.Cancelled
            };
            // The snapshot carries no events, so one terminal event is synthesized from the
            // restored fields; a run restored as still running gets none.
            state.AddRestoredTerminalEvent();
            return state;
        }
        public string RunId { get; }
        public string CheckpointRunId { get; }
        public string WorkspaceId { get; }
        public string Slug { get; }
        public PendingWorkflowGateBroker GateBroker { get; }
        public long StartedAt { get; }
        /// <summary>
        /// Precedence is running, then cancelled, then error. Cancel stores its reason in the error
        /// field, yet a cancelled run still reports CANCELLED rather than FAILED.
        /// </summary>
        public string Status { get { lock (_lock) return Running ? "RUNNING" : _cancelled ? "CANCELLED" : _error is null ? "COMPLETED" : "FAILED"; } }
        public WorkflowMafRunHandle? MafRunHandle { get; set; }
        public CancellationToken CancellationToken => _cts.Token;
        public string? SessionId { get; init; }
        public string? IntegrationAccountId { get; init; }
        public string? CredentialSessionId { get; init; }
        public string? RequestModel { get; init; }
        /// <summary>Agent session a snapshot-based resume continues from.</summary>
        public string? SnapshotSessionId { get; init; }
        public string? BackgroundTaskId { get; set; }
        public IDisposable? BackgroundTaskCancellationRegistration { get; set; }
        public void AddEvent(object evt)
        {
            // A duplicate gate request is dropped before the callback, so observers are not
            // notified for it.
            lock (_lock)
            {
                if (IsDuplicateGateRequested(evt)) return;
                _events.Add(evt);
            }
            // Runs after the lock is released, so the handler never executes while this state's
            // lock is held.
            _changed?.Invoke(this);
        }

        /// <summary>
        /// Reads the "type" and "correlationId" properties by reflection, since events are
        /// arbitrary objects. An event lacking either property, or with an empty correlation id, is
        /// never a duplicate. A second gate_requested with correlationId "c1" is rejected if one
        /// with "c1" exists. The caller must hold the lock, because it scans the list linearly.
        /// </summary>
        private bool IsDuplicateGateRequested(object evt)
        {
            var type = evt.GetType().GetProperty("type")?.GetValue(evt) as string;
            if (type != "gate_requested") return false;
            var correlationId = evt.GetType().GetProperty("correlationId")?.GetValue(evt) as string;
            if (string.IsNullOrEmpty(correlationId)) return false;
            foreach (var existing in _events)
            {
                var t = existing.GetType().GetProperty("type")?.GetValue(existing) as string;
                if (t != "gate_requested") continue;
                if (existing.GetType().GetProperty("correlationId")?.GetValue(existing) as string == correlationId)
                    return true;
            }
            return false;
        }
        public ChannelReader<string> RegisterStepChannel(string stepId)
        {
            lock (_lock)
            {
                // SingleReader means exactly one consumer is expected to drain each step's
                // messages.
                var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
                // Registering an existing step id replaces its map entry, and the newest
                // registration becomes the default target for untargeted messages.
                _stepChannels[stepId] = channel;
                _activeStepId = stepId;
                return channel.Reader;
            }
        }
        public void UnregisterStepChannel(string stepId)
        {
            lock (_lock)
            {
                if (_stepChannels.TryGetValue(stepId, out var channel))
                {
                    // Completing the writer lets the step's reader finish its loop. Removal under
                    // the same lock means a later TryEnqueueUserMessage cannot find a completed
                    // channel.
                    channel.Writer.TryComplete();
                    _stepChannels.Remove(stepId);
                }
                // Clears the active step only if it is this one, so unregistering an older step
                // leaves a newer active step in place.
                if (string.Equals(_activeStepId, stepId, StringComparison.Ordinal))
                    _activeStepId = null;
            }
        }
        public bool TryEnqueueUserMessage(string? stepId, string text)
        {
            lock (_lock)
            {
                // A null or empty step id routes to the active step. The call returns false when
                // no step is active or the target has no registered channel.
                var target = string.IsNullOrEmpty(stepId) ? _activeStepId : stepId;
                if (target is null || !_stepChannels.TryGetValue(target, out var channel))
                    return false;
                return channel.Writer.TryWrite(text);
            }
        }
        public string? ActiveStepId { get { lock (_lock) return _activeStepId; } }
        public void Complete()
        {
            lock (_lock)
            {
                // No event is appended here, unlike Fail and MarkCancelled, so a completed live
                // run carries no synthesized "finished" event.
                Running = false;
                _finishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            _changed?.Invoke(this);
        }
        public void Fail(string error)
        {
            lock (_lock)
            {
                Running = false;
                _error = error;
                _finishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The failure event duplicates the message as both errorMessage and error, with
                // Slug used for both step and agent ids.
                _events.Add(new
                {
                    type = "run_failed",
                    stepId = Slug,
                    agentId = Slug,
                    errorMessage = error,
                    recoverable = false,
                    error
                });
            }
            // Pending gates are cancelled outside the lock, after the failure is recorded.
            GateBroker.CancelAll();
            _changed?.Invoke(this);
        }
        public void Cancel(string? reason)
        {
            lock (_lock)
            {
                // A run that already finished keeps its outcome. The reason defaults when null,
                // and Running is left true for MarkCancelled to clear.
                if (!Running) return;
                _error = reason ?? "Cancelled by user.";
                _cancelled = true;
            }

            // Cancel can throw if the source is disposed or a registered callback throws.
            // Swallowing that still lets gates be cancelled and observers notified.
            try { _cts.Cancel(); } catch { /* best effort */ }
            GateBroker.CancelAll();
            _changed?.Invoke(this);
        }

        /// <summary>
        /// Sets the cancelled flag even without a prior Cancel, in which case the error stays null.
        /// It always appends a terminal "finished" event with finalOutput "cancelled".
        /// </summary>
        public void MarkCancelled()
        {
            lock (_lock)
            {
                Running = false;
                _finishedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (!_cancelled)
                    _cancelled = true;
                _events.Add(new { type = "finished", stepId = Slug, agentId = Slug, finalOutput = "cancelled", isTerminal = true });
            }
            _changed?.Invoke(this);
        }
        public object ToDto()
        {
            // The event list is copied to an array under the lock, so serializing the result
            // cannot race with AddEvent. The event objects themselves are shared.
            lock (_lock) return new
            {
                ok = true,
                runId = RunId,
                workflowSlug = Slug,
                executionMode = "runner",
                running = Running,
                startedAt = StartedAt,
                finishedAt = _finishedAt,
                error = _error,
                events = _events.ToArray()
            };
        }
        public void Dispose() => _cts.Dispose();

        /// <summary>
        /// Events, step channels, the run handle and the init-only properties are not captured.
        /// Restore rebuilds only the terminal fields and one terminal event.
        /// </summary>
        public WorkflowRunSnapshot ToSnapshot()
        {
            lock (_lock)
                return new WorkflowRunSnapshot(
                    RunId, WorkspaceId, Slug,
                    Running: Running,
                    StartedAt: StartedAt,
                    FinishedAt: _finishedAt,
                    Error: _error,
                    Cancelled: _cancelled,
                    CheckpointRunId: CheckpointRunId);
        }

        private void AddRestoredTerminalEvent()
        {
            lock (_lock)
            {
                if (Running) return;
                // Uses the same precedence as Status (cancelled, then error, then completed), so
                // the synthesized event matches the reported status.
                if (_cancelled)
                {
                    _events.Add(new { type = "finished", stepId = Slug, agentId = Slug, finalOutput = "cancelled", isTerminal = true });
                    return;
                }
                if (_error is not null)
                {
                    _events.Add(new
                    {
                        type = "run_failed",
                        stepId = Slug,
                        agentId = Slug,
                        errorMessage = _error,
                        recoverable = false,
                        error = _error
                    });
                    return;
                }
                _events.Add(new { type = "finished", stepId = Slug, agentId = Slug, finalOutput = "completed", isTerminal = true });
            }
        }

        public object ToHistoryItem()
        {
            lock (_lock)
            {
                var startedAt = DaemonLoopbackApiServer.FormatUnixMillis(StartedAt);
                // Computed inline with the same ordering as Status, because the lock is already
                // held here.
                var status = Running ? "RUNNING" : _cancelled ? "CANCELLED" : _error is null ? "COMPLETED" : "FAILED";
                return new
                {
                    runId = RunId,
                    checkpointRunId = CheckpointRunId,
                    workflowSlug = Slug,
                    status,
                    executionMode = "runner",
                    error = _cancelled ? null : _error,
                    startedAt,
                    completedAt = _finishedAt is { } completedAt ? DaemonLoopbackApiServer.FormatUnixMillis(completedAt) : null,
                    lastStatusChangeAt = startedAt
                };
            }
        }
    }

    /// <summary>
    /// A character allowance shared across concurrent writers. With 100 remaining, requests of 60
    /// and then 60 grant 60 and then 40, and every later request gets 0.
    /// </summary>
    private sealed class TargetExtensionLogBudget
    {
        private int _remaining;

        public TargetExtensionLogBudget(int remaining) => _remaining = remaining;

        public int Reserve(int requested)
        {
            while (true)
            {
                var current = Volatile.Read(ref _remaining);
                if (current <= 0) return 0;
                var grant = Math.Min(current, requested);
                // If another thread changed the count between the read and the exchange, the loop
                // retries, so concurrent grants never exceed the total.
                if (Interlocked.CompareExchange(ref _remaining, current - grant, current) == current)
                    return grant;
            }
        }
    }

    private sealed class TargetExtensionLogSink : IDisposable
    {
        private readonly TextWriter _writer;
        private readonly SemaphoreSlim _gate;
        private readonly TargetExtensionLogBudget _budget;
        /// <summary>
        /// Set to 1 once a write or flush fails and never reset; it is read with Volatile and set
        /// with Interlocked.
        /// </summary>
        private int _discardOnly;

        public TargetExtensionLogSink(TextWriter writer, int budget)
        {
            _writer = writer;
            _gate = new SemaphoreSlim(1, 1);
            _budget = new(budget);
        }

        public async Task TryWriteAsync(ReadOnlyMemory<char> value)
        {
            // Checked before reserving, so a dead sink stops consuming budget. A write that fails
            // the later check has already spent its share.
            if (Volatile.Read(ref _discardOnly) != 0) return;
            var allowed = _budget.Reserve(value.Length);
            if (allowed <= 0) return;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Rechecked after the gate is acquired, because a writer that held the gate may
                // have failed meanwhile.
                if (Volatile.Read(ref _discardOnly) != 0) return;
                // Output is truncated to the grant. With 40 characters left, a 100-character value
                // writes only its first 40.
                try { await _writer.WriteAsync(value[..allowed]).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
                {
                    // Diagnostics may fail after their durable file closes. These best-effort sinks
                    // must never convert that observer fault into an extension lifecycle fault.
                    Interlocked.Exchange(ref _discardOnly, 1);
                }
            }
            finally { _gate.Release(); }
        }

        public async Task FlushAsync()
        {
            // Flushing consumes no budget but follows the same discard checks and gate.
            if (Volatile.Read(ref _discardOnly) != 0) return;
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (Volatile.Read(ref _discardOnly) != 0) return;
                try { await _writer.FlushAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
                {
                    Interlocked.Exchange(ref _discardOnly, 1);
                }
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Only the gate is disposed here; the writer is not disposed.
        /// </summary>
        public void Dispose() => _gate.Dispose();
    }

    /// <summary>
    /// Every field is resolved and most are non-null, with a materialization timestamp. The push
    /// request record below carries comparable fields, all nullable, plus a base64 package zip.
    /// </summary>
    private sealed record TargetExtensionDeploymentDescriptor(
        string ModuleId,
        string Name,
        string Version,
        string? ComponentId,
        string? MachineId,
        string Runtime,
        string Command,
        IReadOnlyList<string> Args,
        string PackageDirectory,
        string? WorkingDirectory,
        string? HealthPath,
        IReadOnlyList<string> Requires,
        IReadOnlyList<string> Capabilities,
        string SourceInstallDirectory,
        string SourceDescriptorPath,
        string TargetHomeDirectory,
        DateTimeOffset MaterializedAt);

    private sealed partial record TargetExtensionDeploymentPushRequest(
        string? ModuleId,
        string? Name,
        string? Version,
        string? ComponentId,
        string? MachineId,
        string? Runtime,
        string? Command,
        IReadOnlyList<string>? Args,
        string? PackageRelativeWorkingDirectory,
        string? HealthPath,
        IReadOnlyList<string>? Requires,
        IReadOnlyList<string>? Capabilities,
        string? SourceInstallDirectory,
        string? SourceDescriptorPath,
        string? PackageZipBase64);
}
