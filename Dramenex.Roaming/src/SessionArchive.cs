/*
 * Declares two async contracts: one reads session data by id, and the other sets up a project
 * workspace and imports a session with its messages.
 */
using System.Text.Json;

namespace Dramenex.Roaming;

public interface IRoamingSessionReader
{
    Task<RoamingSessionData> ReadAsync(string sessionId, CancellationToken ct);
}

public interface IRoamingSessionWriter
{
    Task<string> EnsureWorkspaceAsync(string projectId, string projectTitle, CancellationToken ct);
    Task<string> ImportSessionAsync(ResumeBundleSession session, IReadOnlyList<ResumeBundleMessage> messages, string projectId, CancellationToken ct);
}
