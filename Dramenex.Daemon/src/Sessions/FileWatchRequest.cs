/*
 * JSON shape of a request to watch a path, with optional recursion and depth limit.
 */
namespace Dramenex.Daemon.Sessions;

using System.Text.Json.Serialization;

public sealed record FileWatchRequest(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("recursive")] bool? Recursive = null,
    [property: JsonPropertyName("maxDepth")] int? MaxDepth = null);
