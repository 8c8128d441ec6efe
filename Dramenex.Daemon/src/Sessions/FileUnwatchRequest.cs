using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Request to stop one host-side filesystem watcher owned by a session.
/// </summary>
public sealed record FileUnwatchRequest(
    [property: JsonPropertyName("watchId")] string WatchId);
