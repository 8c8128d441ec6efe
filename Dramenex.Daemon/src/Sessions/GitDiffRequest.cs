/*
 * Request naming a path to diff, with an optional working directory.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

public sealed record GitDiffRequest(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("cwd")] string? Cwd = null);
