using System.Collections.Concurrent;
using Dramenex.Wire;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Maps session IDs to <see cref="DaemonCodeAgentSession"/> instances so daemon POST endpoints can
/// deliver envelopes into an active native CodeAgent session (stdin pipe or Unix socket).
/// </summary>
public sealed class SessionEnvelopeBus
{
    /// <summary>
    /// Ordinal comparison, so IDs differing only in case are separate sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, DaemonCodeAgentSession> _sessions = new(StringComparer.Ordinal);

    public void Register(string sessionId, DaemonCodeAgentSession session)
    {
        // The indexer overwrites, so registering an existing ID replaces the earlier session.
        _sessions[sessionId] = session;
    }

    public void Unregister(string sessionId)
    {
        // Removes by key alone; an unknown ID is a no-op.
        _sessions.TryRemove(sessionId, out _);
    }

    /// <summary>Delivers an envelope if a session with <paramref name="sessionId"/> is active.</summary>
    public bool TrySend(string sessionId, SessionEnvelope envelope)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return false;
        }

        // Any exception from the send is reported as false, the same as a missing session. The
        // session stays registered.
        try
        {
            session.SendEnvelope(envelope);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
