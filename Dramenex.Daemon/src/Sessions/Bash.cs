using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

// ─── Bash ────────────────────────────────────────────────────────────────────

// shellDialect is carried on the wire as an optional field.
public sealed record BashRequest(
    [property: JsonPropertyName("command")] string? Command = null,
    [property: JsonPropertyName("cwd")] string? Cwd = null,
    [property: JsonPropertyName("timeout")] int? Timeout = null,
    [property: JsonPropertyName("argv")] IReadOnlyList<string>? Argv = null,
    [property: JsonPropertyName("shellDialect")] string? ShellDialect = null);

// `timedOut`, `cancelled`, and `killed` are distinct outcomes, each carried on its
// own nullable wire field.  Responses that omit them deserialize to null
// ("not applicable").
public sealed record BashResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("stdout")] string? Stdout = null,
    [property: JsonPropertyName("stderr")] string? Stderr = null,
    [property: JsonPropertyName("exitCode")] int? ExitCode = null,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("timedOut")] bool? TimedOut = null,
    [property: JsonPropertyName("cancelled")] bool? Cancelled = null,
    [property: JsonPropertyName("killed")] bool? Killed = null);
