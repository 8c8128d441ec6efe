/*
 * JSON request for a directory tree; a missing maxDepth key deserializes as 0.
 */
namespace Dramenex.Daemon.Sessions;

using System.Text.Json.Serialization;

public sealed record GetDirectoryTreeRequest(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("maxDepth")] int MaxDepth);
