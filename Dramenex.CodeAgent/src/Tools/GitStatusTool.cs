/*
 * Runs "git status --short --branch" in the session working directory as a read-only tool that
 * takes no inputs. It returns git's output, "(clean)", or a readable error string, and it never
 * sets the error sink, so every outcome reaches the caller as ordinary text.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

public static class GitStatusTool
{
    /// <summary>
    /// This value is in milliseconds; the timeout message divides it by 1000 to report it in
    /// seconds.
    /// </summary>
    private const int StatusTimeoutMs = 15 * 1000;

    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse(
            """
            { "type": "object", "properties": {} }
            """);
        return new ToolDefinition
        {
            Name = "code_git_status",
            Description = "Show git status (short format + branch) for the session working directory. Read-only.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = static _ => "git status",
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement _, ToolCallContext ctx)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "git",
            ArgumentList = { "status", "--short", "--branch" },
            WorkingDirectory = ctx.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        try
        {
            var r = await ProcessExec.RunAsync(psi, StatusTimeoutMs, ctx.CancellationToken, 4 * 1024 * 1024).ConfigureAwait(false);

            if (r.TimedOut)
                return $"git status timed out after {StatusTimeoutMs / 1000}s — it may be blocked on an index lock or a credential prompt.";

            // A non-zero exit returns stderr with the exit code. A successful run with empty
            // stdout is shown as "(clean)".
            return r.ExitCode == 0
                ? string.IsNullOrEmpty(r.Stdout) ? "(clean)" : r.Stdout
                : $"git exit {r.ExitCode}: {r.Stderr}";
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Win32Exception is what Process.Start throws when the executable cannot be found or
            // started. Any other exception propagates.
            return $"git not available on PATH: {ex.Message}";
        }
    }
}
