/*
 * Routes permission approvals and user-input answers to per-session registries, matched by exact
 * ordinal session id with no fallback. A slot is claimed first-come through TryRegister, or
 * TryReserve followed by the lease's Activate, and the returned lease later stops and removes it.
 * WaitExactSessionAsync counts each in-flight waiter on the slot. Stopping cancels the slot's
 * lifetime token and waits for that count to reach zero before the slot leaves the map. Lookups,
 * deposits and JSON-RPC resolves act only on an activated slot that is not stopping. User-input
 * registries live in a separate map with no lease or lifetime.
 */
using System.Collections.Concurrent;
using Dramenex.CodeAgent;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Daemon.Http;

/// <summary>
/// Routes pending approval registries by exact session id.
/// </summary>
public sealed class PermissionRoutingHub
{
    /// <summary>
    /// One claim on a session id; every mutable field is read and written under _lifetimeLock so
    /// activation, stopping and waiter counting see one consistent state.
    /// </summary>
    internal sealed class Registration(
        string sessionId,
        long generation,
        PendingPermissionRegistry? registry,
        Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>>? waiter)
    {
        private readonly object _lifetimeLock = new();
        /// <summary>
        /// Completes once stopping is set and the active waiter count is zero; asynchronous
        /// continuations keep StopAndDrainAsync awaiters from running inline inside the
        /// ReleaseWaiter caller.
        /// </summary>
        private readonly TaskCompletionSource _drained =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _activeWaiters;
        private bool _stopping;
        /// <summary>
        /// Slots built with a registry start activated, while a reservation built with null stays
        /// inactive until TryActivate succeeds.
        /// </summary>
        private bool _activated = registry is not null;

        public string SessionId { get; } = sessionId;
        public long Generation { get; } = generation;
        public PendingPermissionRegistry? Registry { get; private set; } = registry;
        public Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>>? Waiter { get; private set; } = waiter;
        public CancellationTokenSource Lifetime { get; } = new();

        public bool TryActivate(
            PendingPermissionRegistry registry,
            Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>> waiter)
        {
            lock (_lifetimeLock)
            {
                // Activation happens at most once and never after stop, so a second call, or one
                // on a slot built with a registry, returns false.
                if (_stopping || _activated) return false;
                Registry = registry;
                Waiter = waiter;
                _activated = true;
                return true;
            }
        }

        /// <summary>
        /// On true the caller owns one count and must call ReleaseWaiter exactly once. A slot from
        /// Register has a null waiter and always returns false here.
        /// </summary>
        public bool TryAcquireWaiter(
            out Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>>? waiter)
        {
            lock (_lifetimeLock)
            {
                waiter = Waiter;
                if (_stopping || !_activated || waiter is null)
                    return false;
                _activeWaiters++;
                return true;
            }
        }

        public bool TryGetRegistry(out PendingPermissionRegistry? registry)
        {
            lock (_lifetimeLock)
            {
                registry = Registry;
                return !_stopping && _activated && registry is not null;
            }
        }

        public void ReleaseWaiter()
        {
            bool drained;
            lock (_lifetimeLock)
            {
                // Decrement and drain check share the lock, so a stop racing the last release
                // signals once: stop with 2 waiters sees no drain, the first release leaves 1, the
                // second reaches 0 and completes the task.
                _activeWaiters--;
                drained = _stopping && _activeWaiters == 0;
            }
            if (drained) _drained.TrySetResult();
        }

        public Task StopAndDrainAsync()
        {
            bool drained;
            lock (_lifetimeLock)
            {
                // Only the first stop decides whether the slot is already drained; later calls
                // just return the same task.
                if (!_stopping)
                {
                    _stopping = true;
                    drained = _activeWaiters == 0;
                }
                else
                {
                    drained = false;
                }
            }
            if (drained) _drained.TrySetResult();
            // Cancelling after the lock wakes in-flight waiters through their linked token so they
            // release and let the drain finish; any exception from Cancel is ignored.
            try { Lifetime.Cancel(); }
            catch { }
            return _drained.Task;
        }
    }

    /// <summary>
    /// Handle for one claimed slot; once disposed, _owner is null and Activate returns false while
    /// StopAsync completes at once.
    /// </summary>
    public sealed class RegistrationLease : IAsyncDisposable
    {
        private PermissionRoutingHub? _owner;
        private readonly Registration _registration;

        internal RegistrationLease(PermissionRoutingHub owner, Registration registration)
        {
            _owner = owner;
            _registration = registration;
        }

        public string SessionId => _registration.SessionId;
        public long Generation => _registration.Generation;

        public bool Activate(
            PendingPermissionRegistry registry,
            Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>> waiter)
        {
            ArgumentNullException.ThrowIfNull(registry);
            ArgumentNullException.ThrowIfNull(waiter);
            var current = Volatile.Read(ref _owner);
            // Succeeds only while this lease's registration is still the one mapped for its id.
            return current is not null && current.Activate(_registration, registry, waiter);
        }

        public Task StopAsync()
        {
            var current = Volatile.Read(ref _owner);
            return current is null ? Task.CompletedTask : current.StopAsync(_registration);
        }

        public ValueTask DisposeAsync()
        {
            // Exchange makes concurrent or repeated disposal unregister only once.
            var current = Interlocked.Exchange(ref _owner, null);
            return current is null
                ? ValueTask.CompletedTask
                : new(current.UnregisterAsync(_registration));
        }
    }

    /// <summary>
    /// First TryAdd for an id wins; the generation counter advances for every built registration,
    /// including ones that lose the race.
    /// </summary>
    private readonly ConcurrentDictionary<string, Registration> _bySession =
        new(StringComparer.Ordinal);
    private long _nextGeneration;
    private readonly ConcurrentDictionary<string, PendingUserInputRegistry> _userInputBySession =
        new(StringComparer.Ordinal);

    /// <summary>Live snapshot for <c>GET /permission/pending</c>; empty if no live registry.</summary>
    public IReadOnlyList<PermissionRequest> Pending(string sessionId)
    {
        // A reserved but unactivated slot, or one that is stopping, reports an empty list.
        if (!_bySession.TryGetValue(sessionId, out var registration) ||
            !registration.TryGetRegistry(out var registry))
            return Array.Empty<PermissionRequest>();
        return registry!.Snapshot();
    }

    /// <summary>
    /// Answers one pending request of the session's live registry; false when the session has no
    /// live registry or the request is not pending (including one already answered).
    /// </summary>
    public bool Deposit(string sessionId, string requestId, PermissionAnswer answer)
        => _bySession.TryGetValue(sessionId, out var registration)
            && registration.TryGetRegistry(out var registry)
            && registry!.Resolve(requestId, answer);

    /// <summary>Compatibility handoff; an existing slot is kept.</summary>
    public void Register(string sessionId, PendingPermissionRegistry registry)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(registry);
        // TryAdd keeps any existing slot, and no lease is returned.
        _bySession.TryAdd(
            sessionId,
            new(
                sessionId,
                Interlocked.Increment(ref _nextGeneration),
                registry,
                null));
    }

    /// <summary>
    /// Race reservation: returns null when another live handoff owns the same
    /// session id.
    /// </summary>
    public RegistrationLease? TryRegister(
        string sessionId,
        PendingPermissionRegistry registry,
        Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>> waiter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(waiter);
        var registration = new Registration(
            sessionId,
            Interlocked.Increment(ref _nextGeneration),
            registry,
            waiter);
        if (_bySession.TryAdd(sessionId, registration)) return new(this, registration);
        // The losing registration was never published, so its token source is disposed here.
        registration.Lifetime.Dispose();
        return null;
    }

    /// <summary>Reserve a session slot before an expensive route/authority snapshot opens.</summary>
    public RegistrationLease? TryReserve(string sessionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        var registration = new Registration(
            sessionId,
            Interlocked.Increment(ref _nextGeneration),
            null,
            null);
        if (_bySession.TryAdd(sessionId, registration)) return new(this, registration);
        registration.Lifetime.Dispose();
        return null;
    }

    /// <summary>
    /// The reference check stops a stale lease from activating a newer slot that reuses the same
    /// id.
    /// </summary>
    private bool Activate(
        Registration registration,
        PendingPermissionRegistry registry,
        Func<PermissionRequest, CancellationToken, Task<PermissionAnswer>> waiter) =>
        _bySession.TryGetValue(registration.SessionId, out var current) &&
        ReferenceEquals(current, registration) &&
        registration.TryActivate(registry, waiter);

    /// <summary>
    /// Connector / app workflow permission, routed to the exact session that
    /// started the call; there is no global queue.
    /// </summary>
    public async Task<PermissionAnswer> WaitExactSessionAsync(
        string sessionId,
        PermissionRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Blank id, no slot, or no acquirable waiter all fall through to the Deny answer.
        if (!string.IsNullOrWhiteSpace(sessionId) &&
            _bySession.TryGetValue(sessionId, out var registration) &&
            registration.TryAcquireWaiter(out var waiter))
        {
            try
            {
                // The linked token fires when either the caller or the slot's lifetime cancels, so
                // a stop interrupts the waiter.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    ct, registration.Lifetime.Token);
                // Lifetime is checked before the caller token, so when both are cancelled the
                // result is Deny, not Abort.
                if (registration.Lifetime.IsCancellationRequested)
                    return UnavailablePermissionAnswer();
                if (ct.IsCancellationRequested) return CancelledPermissionAnswer();
                try
                {
                    var answer = await waiter!(request, linked.Token).ConfigureAwait(false);
                    // An answer that arrives after the slot began stopping is replaced by Deny.
                    if (registration.Lifetime.IsCancellationRequested)
                        return UnavailablePermissionAnswer();
                    return ct.IsCancellationRequested ? CancelledPermissionAnswer() : answer;
                }
                catch (OperationCanceledException) when (
                    registration.Lifetime.IsCancellationRequested)
                {
                    return UnavailablePermissionAnswer();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return CancelledPermissionAnswer();
                }
            }
            finally { registration.ReleaseWaiter(); }
        }
        return UnavailablePermissionAnswer();
    }

    private static PermissionAnswer UnavailablePermissionAnswer() =>
        new(PermissionDecision.Deny, "The originating live session is unavailable for permission approval.");

    private static PermissionAnswer CancelledPermissionAnswer() =>
        new(PermissionDecision.Abort, "The workflow permission request was cancelled.");

    public void RegisterUserInput(string sessionId, PendingUserInputRegistry registry)
    {
        // Last registration for an id overwrites any earlier one.
        _userInputBySession[sessionId] = registry;
    }

    public void UnregisterUserInput(string sessionId, PendingUserInputRegistry registry)
    {
        // Removes only when the stored registry is this one, so an older owner cannot remove a
        // newer registration.
        _userInputBySession.TryRemove(new KeyValuePair<string, PendingUserInputRegistry>(sessionId, registry));
    }

    /// <summary>
    /// Draining before removal keeps the id claimed until in-flight waiters finish; removing the
    /// exact pair leaves a newer slot untouched, and only a successful removal disposes the token
    /// source.
    /// </summary>
    private async Task UnregisterAsync(Registration registration)
    {
        if (_bySession.TryGetValue(registration.SessionId, out var current) &&
            ReferenceEquals(current, registration))
        {
            await registration.StopAndDrainAsync().ConfigureAwait(false);
            if (_bySession.TryRemove(new KeyValuePair<string, Registration>(registration.SessionId, registration)))
                registration.Lifetime.Dispose();
        }
    }

    /// <summary>
    /// Stops and drains but leaves the slot mapped, so the id stays claimed until the lease is
    /// disposed.
    /// </summary>
    private Task StopAsync(Registration registration)
    {
        if (!_bySession.TryGetValue(registration.SessionId, out var current) ||
            !ReferenceEquals(current, registration))
            return Task.CompletedTask;
        return registration.StopAndDrainAsync();
    }

    /// <summary>
    /// Returns false for blank ids or an unknown session, otherwise whatever the registry's
    /// ResolveAsync reports.
    /// </summary>
    public async Task<bool> ResolveUserInputAsync(
        string sessionId,
        string requestId,
        UserInputAnswer answer)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(requestId))
            return false;
        var handled = _userInputBySession.TryGetValue(sessionId, out var registry)
            && await registry.ResolveAsync(requestId, answer).ConfigureAwait(false);
        return handled;
    }

    /// <summary>Resolve by session + JSON-RPC id.</summary>
    public bool Resolve(string sessionId, Dramenex.Daemon.Sessions.PermissionRpcMessage message)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;
        // The answer is mapped before the lookup, and the message id is used as the pending
        // request id.
        var answer = Dramenex.Daemon.Sessions.PermissionRpcRouter.MapAnswer(message);
        return _bySession.TryGetValue(sessionId, out var registration) &&
               registration.TryGetRegistry(out var registry) &&
               registry!.Resolve(message.Id, answer);
    }
}
