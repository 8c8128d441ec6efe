using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Filesystem change event reported by a session file watcher.
/// </summary>
public sealed record FileSystemChangeEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("watchId")] string WatchId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("oldPath")] string? OldPath,
    [property: JsonPropertyName("t")] long T);
