/*
 * JSON reply to a file-watch request: a success flag, plus optional watch id, path, root and error
 * text.
 */
namespace Dramenex.Daemon.Sessions;

using System.Text.Json.Serialization;

public sealed record FileWatchResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("watchId")] string? WatchId = null,
    [property: JsonPropertyName("path")] string? Path = null,
    [property: JsonPropertyName("root")] string? Root = null,
    [property: JsonPropertyName("error")] string? Error = null);
