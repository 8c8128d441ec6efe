/*
 * JSON reply for a ripgrep run: success flag, optional process exit code, captured stdout and
 * stderr text, and an error message.
 */
namespace Dramenex.Daemon.Sessions;

using System.Text.Json.Serialization;

public sealed record RipgrepResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("exitCode")] int? ExitCode = null,
    [property: JsonPropertyName("stdout")] string? Stdout = null,
    [property: JsonPropertyName("stderr")] string? Stderr = null,
    [property: JsonPropertyName("error")] string? Error = null);
