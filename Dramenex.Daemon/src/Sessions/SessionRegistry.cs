/*
 * Keeps a concurrent map of running native sessions keyed by session id. Adding a session also
 * starts a background watcher that removes the entry once the session's runner task ends, whether
 * it completes or faults. StopAllAsync stops the sessions in a snapshot one at a time and removes
 * each, so sessions added after the snapshot are not stopped by it.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Dramenex.Daemon.Sessions;

/// <summary>Authoritative daemon-side inventory of in-flight native sessions.</summary>
public sealed class SessionRegistry
{
    private readonly ConcurrentDictionary<string, NativeTrackedSession> _bySessionId = new(StringComparer.Ordinal);

    public void Add(NativeTrackedSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // TryAdd rejects a duplicate id instead of overwriting, so an existing entry and its
        // watcher stay paired.
        if (!_bySessionId.TryAdd(session.SessionId, session))
        {
            throw new InvalidOperationException($"Session {session.SessionId} is already registered.");
        }

        // The watcher is not awaited; it catches the runner's exceptions itself.
        _ = ObserveAndRemoveNativeAsync(session);
    }

    public bool TryGet(string sessionId, out NativeTrackedSession? session)
    {
        return _bySessionId.TryGetValue(sessionId, out session);
    }

    public bool Remove(string sessionId, out NativeTrackedSession? session)
    {
        return _bySessionId.TryRemove(sessionId, out session);
    }

    /// <summary>Point-in-time snapshot for authenticated inventory RPCs.</summary>
    public IReadOnlyList<NativeTrackedSession> Snapshot() =>
        [.. _bySessionId.Values];

    /// <summary>Deterministic supervisor shutdown: stop every native CodeAgent engine proactively.</summary>
    public async Task StopAllAsync(CancellationToken ct)
    {
        var snapshot = Snapshot();
        foreach (var session in snapshot)
        {
            try
            {
                await session.StopAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Continue draining; OpenTelemetry/shutdown must still run in the outer host.
            }

            // Removal runs even when StopAsync threw, so one failing session does not stay listed.
            _bySessionId.TryRemove(session.SessionId, out _);
        }
    }

    private async Task ObserveAndRemoveNativeAsync(NativeTrackedSession session)
    {
        try
        {
            await session.RunnerTask.ConfigureAwait(false);
        }
        catch
        {
            // Observed solely to trigger removal.
        }

        // The reference check stops a finished watcher from evicting a newer session later
        // registered under the same id.
        if (_bySessionId.TryGetValue(session.SessionId, out var current) && ReferenceEquals(current, session))
        {
            _bySessionId.TryRemove(session.SessionId, out _);
        }
    }
}
