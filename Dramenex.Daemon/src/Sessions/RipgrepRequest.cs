/*
 * JSON request carrying raw ripgrep argument strings and an optional working directory.
 */
namespace Dramenex.Daemon.Sessions;

using System.Text.Json.Serialization;

public sealed record RipgrepRequest(
    [property: JsonPropertyName("args")] IReadOnlyList<string> Args,
    [property: JsonPropertyName("cwd")] string? Cwd = null);
