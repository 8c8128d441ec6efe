/*
 * Dispatches refresh callbacks keyed by session or event type, and tracks a connection signal that
 * callers can await. Three concurrent maps hold the callbacks: session refreshes, event-type
 * handlers and project-intelligence handlers keyed by session. Registering under an existing key
 * replaces the earlier callback. The returned disposable removes the entry only if that same
 * callback is still stored. ReconcileAllAsync awaits every callback in all three maps one at a
 * time, and connection state lives in a lock-guarded TaskCompletionSource that is swapped on
 * disconnect.
 */
using System.Collections.Concurrent;

namespace Dramenex.Daemon.Transport;

public sealed record ProjectIntelligenceControlInvalidation(
    string? ProjectId,
    string RecordKind,
    string? RecordId,
    string? SessionId);

public sealed class MachineControlEventBus
{
    private readonly ConcurrentDictionary<string, Func<CancellationToken, Task>> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Func<CancellationToken, Task>> _handlers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Func<ProjectIntelligenceControlInvalidation, CancellationToken, Task>> _projectIntelligenceHandlers = new(StringComparer.Ordinal);
    private readonly object _connectionGate = new();
    /// <summary>
    /// A completed task means connected. Each waiter awaits whichever instance was current when it
    /// started waiting.
    /// </summary>
    private TaskCompletionSource _connected = NewConnectionSignal();

    public bool IsConnected
    {
        get
        {
            lock (_connectionGate)
            {
                return _connected.Task.IsCompletedSuccessfully;
            }
        }
    }

    /// <summary>
    /// Connecting completes the current signal, and repeated calls have no further effect because
    /// TrySetResult ignores an already-completed task. Disconnecting swaps in a fresh signal only
    /// when the current one has completed. An uncompleted signal is kept, so existing waiters still
    /// get released by the next connect.
    /// </summary>
    public void SetConnected(bool connected)
    {
        lock (_connectionGate)
        {
            if (connected)
            {
                _connected.TrySetResult();
                return;
            }

            if (_connected.Task.IsCompleted)
            {
                _connected = NewConnectionSignal();
            }
        }
    }

    /// <summary>
    /// The task is read under the lock but awaited outside it, so waiting never blocks
    /// SetConnected. Cancelling ends only this wait, leaving the signal unchanged.
    /// </summary>
    public async Task WaitUntilConnectedAsync(CancellationToken cancellationToken = default)
    {
        Task connected;
        lock (_connectionGate)
        {
            connected = _connected.Task;
        }

        await connected.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public IDisposable Register(string sessionId, Func<CancellationToken, Task> refresh)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(refresh);
        // The last registration for a key wins, and a sessionId with no registration is ignored by
        // PublishAsync.
        _sessions[sessionId] = refresh;
        return new Registration(_sessions, sessionId, refresh);
    }

    public Task PublishAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // Returns the callback's own task, so its faults reach the caller, and returns an
        // already-completed task when nothing is registered.
        return _sessions.TryGetValue(sessionId, out var refresh) ? refresh(cancellationToken) : Task.CompletedTask;
    }

    public IDisposable RegisterHandler(string eventType, Func<CancellationToken, Task> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        ArgumentNullException.ThrowIfNull(handler);
        _handlers[eventType] = handler;
        return new Registration(_handlers, eventType, handler);
    }

    public Task PublishHandlerAsync(string eventType, CancellationToken cancellationToken = default)
    {
        return _handlers.TryGetValue(eventType, out var handler) ? handler(cancellationToken) : Task.CompletedTask;
    }

    public IDisposable RegisterProjectIntelligenceHandler(
        string sessionId,
        Func<ProjectIntelligenceControlInvalidation, CancellationToken, Task> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(handler);
        _projectIntelligenceHandlers[sessionId] = handler;
        return new ProjectIntelligenceRegistration(_projectIntelligenceHandlers, sessionId, handler);
    }

    public async Task PublishProjectIntelligenceAsync(
        ProjectIntelligenceControlInvalidation invalidation,
        CancellationToken cancellationToken = default)
    {
        // Handlers run sequentially, so a fault in one stops the rest from running for this
        // invalidation.
        foreach (var handler in _projectIntelligenceHandlers.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await handler(invalidation, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ReconcileAllAsync(CancellationToken cancellationToken = default)
    {
        foreach (var refresh in _sessions.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await refresh(cancellationToken).ConfigureAwait(false);
        }

        // Order is fixed: session refreshes, then event-type handlers, then project-intelligence
        // handlers, with a cancellation check before each callback.
        foreach (var handler in _handlers.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await handler(cancellationToken).ConfigureAwait(false);
        }

        foreach (var handler in _projectIntelligenceHandlers.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Project-intelligence handlers receive null here instead of an invalidation record,
            // so they must accept a null argument.
            await handler(null!, cancellationToken).ConfigureAwait(false);
        }
    }

    private static TaskCompletionSource NewConnectionSignal()
    {
        // Continuations run asynchronously so that awaiters resumed by TrySetResult do not run
        // inline while SetConnected still holds the lock.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Registration : IDisposable
    {
        private readonly ConcurrentDictionary<string, Func<CancellationToken, Task>> _sessions;
        private readonly string _sessionId;
        private readonly Func<CancellationToken, Task> _refresh;

        public Registration(
            ConcurrentDictionary<string, Func<CancellationToken, Task>> sessions,
            string sessionId,
            Func<CancellationToken, Task> refresh)
        {
            _sessions = sessions;
            _sessionId = sessionId;
            _refresh = refresh;
        }

        public void Dispose()
        {
            // The reference check stops a stale registration from removing a newer callback for
            // the same key. For example, Register("a", f) then Register("a", g): disposing the
            // first registration leaves g in place.
            if (_sessions.TryGetValue(_sessionId, out var current) && ReferenceEquals(current, _refresh))
            {
                _sessions.TryRemove(_sessionId, out _);
            }
        }
    }

    private sealed class ProjectIntelligenceRegistration : IDisposable
    {
        private readonly ConcurrentDictionary<string, Func<ProjectIntelligenceControlInvalidation, CancellationToken, Task>> _handlers;
        private readonly string _sessionId;
        private readonly Func<ProjectIntelligenceControlInvalidation, CancellationToken, Task> _handler;

        public ProjectIntelligenceRegistration(
            ConcurrentDictionary<string, Func<ProjectIntelligenceControlInvalidation, CancellationToken, Task>> handlers,
            string sessionId,
            Func<ProjectIntelligenceControlInvalidation, CancellationToken, Task> handler)
        {
            _handlers = handlers;
            _sessionId = sessionId;
            _handler = handler;
        }

        public void Dispose()
        {
            // Same ownership rule as Registration.Dispose. Only the registration whose handler is
            // still stored can remove its session entry.
            if (_handlers.TryGetValue(_sessionId, out var current) && ReferenceEquals(current, _handler))
            {
                _handlers.TryRemove(_sessionId, out _);
            }
        }
    }
}
