using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

// ─── command.run ─────────────────────────────────────────────────────────────

// The cell's remote run-command (DaemonRunCommandRequest): a command line, or a program with its
// arguments, run by the machine's bash handler in the workspace directory.
public sealed record CommandRunRequest(
    [property: JsonPropertyName("commandName")] string? CommandName = null,
    [property: JsonPropertyName("workingDirectory")] string? WorkingDirectory = null,
    [property: JsonPropertyName("args")] IReadOnlyList<string>? Args = null,
    [property: JsonPropertyName("timeoutSeconds")] int? TimeoutSeconds = null)
{
    public BashRequest ToBashRequest() => Args is { Count: > 0 }
        ? new BashRequest(Cwd: WorkingDirectory, Timeout: TimeoutSeconds * 1000, Argv: [CommandName ?? "", .. Args])
        : new BashRequest(Command: CommandName, Cwd: WorkingDirectory, Timeout: TimeoutSeconds * 1000);
}

// The cell reads it as DaemonRunCommandResult; a command that could not start answers exit code -1
// with the reason on stderr.
public sealed record CommandRunResponse(
    [property: JsonPropertyName("exitCode")] int ExitCode,
    [property: JsonPropertyName("timedOut")] bool TimedOut,
    [property: JsonPropertyName("stdout")] string? Stdout,
    [property: JsonPropertyName("stderr")] string? Stderr,
    [property: JsonPropertyName("durationMs")] long DurationMs)
{
    public static CommandRunResponse From(BashResponse response, long durationMs) => new(
        response.ExitCode ?? (response.Success ? 0 : -1),
        response.TimedOut == true,
        response.Stdout,
        string.IsNullOrEmpty(response.Error) ? response.Stderr : string.Concat(response.Stderr, response.Error),
        durationMs);
}
