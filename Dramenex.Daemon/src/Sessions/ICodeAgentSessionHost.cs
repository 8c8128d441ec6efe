using Dramenex.CodeAgent;
using Dramenex.Wire;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Daemon-owned boundary for providers that host their own native session.
/// </summary>
public interface ICodeAgentSessionHost
{
    /// <summary>
    /// Starts one native session rooted at workingDirectory and returns it tracked.
    /// </summary>
    Task<NativeTrackedSession> StartAsync(
        string workingDirectory,
        SpawnSessionOptions options,
        CancellationToken ct);
}
