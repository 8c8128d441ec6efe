/*
 * Builds the code_bash tool and runs its shell commands, either in the foreground through the
 * context's shell executor or as an owned background task. Before it runs, a command goes through
 * a user permission prompt unless it counts as read-only. A command counts as read-only when it
 * has no shell control syntax, is not a writing git form, and starts with an allowed prefix.
 * File-reading commands skip the prompt only in modes that let work escape the working directory.
 * Values from the vaults, the session and the tool environment are layered into the child process
 * environment.
 */
using System.Diagnostics;
using System.Text.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.Wire;

namespace Dramenex.CodeAgent.Tools;

public static class BashTool
{
    /// <summary>
    /// ReadOnly is false because commands can change the workspace, so IsReadOnly below decides per
    /// command whether the prompt can be skipped.
    /// </summary>
    public static ToolDefinition Build()
    {
        // The schema's timeout minimum of 100 matches the lower bound of the Math.Clamp calls in
        // ExecuteAsync.
        var schema = JsonSchemas.Parse(
            /*lang=json,strict*/
            """
            {
              "type": "object",
              "required": ["command", "description"],
              "properties": {
                "command":     { "type": "string",  "description": "Shell command to run." },
                "description": { "type": "string",  "description": "Short imperative summary (3-7 words) of what this command does, shown in the UI in place of a generic \"Run shell command\" label. E.g. \"Build the daemon\", \"Run app typecheck\", \"List components directory\"." },
                "timeout_ms":  { "type": "integer", "description": "Hard timeout in milliseconds. Foreground default: 60000 (Android: 900000). Background default and maximum: 86400000; Android maximum: 900000.", "minimum": 100 },
                "background": { "type": "boolean", "default": false, "description": "Set true for persistent servers (npm run server/dev/start), watchers, or work that must continue after this turn. Returns an owned task ID immediately. Read/cancel it with code_background_task; verify server readiness then finish the turn without waiting for the server to exit." }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "code_bash",
            Description = "Run a shell command in the session working directory. Use background=true for persistent servers and watchers so they do not hold the turn open. Always set a short imperative description. Commands remain subject to the user's permission mode.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = BuildTitle,
            Execute = ExecuteAsync
        };
    }

    /// <summary>
    /// The title is the first line of the command, trimmed and cut to 80 characters, so "npm
    /// test\nnpm run lint" becomes "npm test"; a missing or blank command becomes "bash".
    /// </summary>
    private static string BuildTitle(JsonElement input)
    {
        var command = JsonSchemas.GetString(input, "command");
        if (string.IsNullOrEmpty(command))
        {
            return "bash";
        }

        var firstLine = command.Split('\n', 2)[0].Trim();
        if (firstLine.Length == 0)
        {
            return "bash";
        }

        return firstLine.Length > 80 ? firstLine[..80] : firstLine;
    }

    /// <summary>
    /// Each entry matches a command that equals it or starts with it followed by a space, so "ls
    /// -la" matches "ls" but "lsof" does not.
    /// </summary>
    private static readonly string[] ReadOnlyPrefixes =
    [
        "ls",
        "cat",
        "head",
        "tail",
        "rg",
        "grep",
        "pwd",
        "echo",
        "wc",
        "git status",
        "git log",
        "git diff",
        "git show",
        "git branch",
        "git remote",
        "node -v",
        "npm -v",
        "yarn -v",
        "pnpm -v",
        "tsc --version",
        "python --version",
        "python3 --version",
        "dotnet --version",
        "dotnet --info"
    ];

    /// <summary>
    /// These entries also appear in ReadOnlyPrefixes and can read files outside the working
    /// directory, so they skip the prompt only when the permission mode allows escape.
    /// </summary>
    private static readonly string[] FileReadPrefixes =
    [
        "ls",
        "cat",
        "head",
        "tail",
        "rg",
        "grep",
        "wc"
    ];

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var command = JsonSchemas.GetString(input, "command") ?? throw new ArgumentException("`command` is required");
        var android = RuntimeHostPlatform.IsNativeAndroid;
        // Only the JSON literal true enables background mode; a string "true" or a missing
        // property means foreground.
        var background = input.TryGetProperty("background", out var bg) && bg.ValueKind == JsonValueKind.True;
        // Defaults are 900000 ms on Android in both modes, otherwise 86400000 ms in background and
        // 60000 ms in foreground.
        var timeoutMs = JsonSchemas.GetInt(input, "timeout_ms") ?? (android ? 900000 : background ? 86400000 : 60000);
        if (background) timeoutMs = Math.Clamp(timeoutMs, 100, 86400000);
        // The Android clamp runs after the background clamp, so an Android background request of
        // 86400000 ms ends at 900000 ms.
        if (android) timeoutMs = Math.Clamp(timeoutMs, 100, 900000);

        if (!BypassesPermissionGate(command, ctx.PermissionMode))
        {
            // The ID joins the turn ID, empty when absent, with the current Unix milliseconds.
            var request = new PermissionRequest
            {
                Id = $"code:bash:{ctx.TurnId ?? string.Empty}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                ToolName = "code_bash",
                Description = command,
                Input = JsonSchemas.ToDictionary(input),
                AgentId = ctx.AgentId,
                TurnId = ctx.TurnId,
                IsOrchestrated = ctx.IsOrchestrated
            };

            var answer = await ctx.Session.WaitPermissionAsync(request, ctx.CancellationToken).ConfigureAwait(false);
            // Only Deny and Abort stop the command; any other decision lets it run.
            if (answer.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
            {
                throw new InvalidOperationException($"Bash command denied by user{(answer.Reason is null ? string.Empty : $": {answer.Reason}")}");
            }
        }

        if (background)
        {
            // Background mode needs a host that owns background commands; without one the call
            // fails rather than running in the foreground.
            if (ctx.BackgroundCommands is not { } backgroundCommands) throw new InvalidOperationException("This execution host does not support owned background commands. Do not detach a process with shell syntax; use a supported host.");
            // A throwaway ProcessStartInfo with a cleared environment collects only the layered
            // values, which are copied into a dictionary and then written onto the real start info
            // inside the callback.
            var probe = new ProcessStartInfo();
            probe.Environment.Clear();
            ApplyProjectSecrets(probe, ctx);
            var environment = probe.Environment.ToDictionary(pair => pair.Key, pair => pair.Value);
            var backgroundSnapshot = await backgroundCommands.StartCommandAsync(command, TimeSpan.FromMilliseconds(timeoutMs), ctx, startInfo => { foreach (var pair in environment) startInfo.Environment[pair.Key] = pair.Value; }).ConfigureAwait(false);
            return JsonSerializer.Serialize(backgroundSnapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }

        // In the foreground the layered values go straight onto the executor's start info through
        // the callback.
        var result = await ctx.ShellCommandExecutor.ExecuteShellCommandAsync(
            command,
            ctx.WorkingDirectory,
            TimeSpan.FromMilliseconds(timeoutMs),
            ctx.CancellationToken,
            startInfo => ApplyProjectSecrets(startInfo, ctx)).ConfigureAwait(false);

        // The status line appears only on timeout and reports the effective timeout after
        // clamping.
        var timedOutStatus = result.TimedOut
            ? $"\nstatus: timed out after {timeoutMs} ms; process group terminated"
            : string.Empty;

        return $"exit code: {result.ExitCode}{timedOutStatus}\n--- stdout ---\n{result.Stdout}\n--- stderr ---\n{result.Stderr}";
    }

    /// <summary>
    /// Copies stored secrets and values into the child process environment only.
    /// Sources are applied in order: project vault → session vault → session clear
    /// values → tool environment. Later sources win per key.
    /// </summary>
    private static void ApplyProjectSecrets(ProcessStartInfo psi, ToolCallContext ctx)
    {
        try
        {
            // If the expanded project root is empty, the method returns at once and no layer is
            // applied, including the session and tool-environment layers.
            var projectRoot = ProjectSecretsVault.ExpandWorkingDirectory(ctx.WorkingDirectory);
            if (string.IsNullOrEmpty(projectRoot)) return;

            // 1) Project vault.
            var projectVault = ProjectSecretsVault.TryCreate(ctx.DramenexHomeDir, ctx.WorkspaceId, projectRoot);
            if (projectVault is not null)
            {
                // Migration runs before the vault is read so that the values it moves into the
                // vault are included in this load.
                ProjectEnvironmentMigration.EnsureMigrated(projectRoot, ctx.MemoryPack?.Environment, projectVault);
                foreach (var (key, value) in projectVault.LoadAllValues())
                {
                    // Empty keys are skipped in every layer because they cannot name an
                    // environment variable.
                    if (!string.IsNullOrEmpty(key)) psi.Environment[key] = value;
                }
            }

            // 2) Session vault — overrides the project value for the session.
            var sessionVault = SessionEnvironment.TryCreateVault(ctx.DramenexHomeDir, ctx.SessionId);
            if (sessionVault is not null)
            {
                foreach (var (key, value) in sessionVault.LoadAllValues())
                {
                    if (!string.IsNullOrEmpty(key)) psi.Environment[key] = value;
                }
            }

            // 3) Non-secret session clear values.
            foreach (var (key, value) in SessionEnvironment.LoadValues(ctx.DramenexHomeDir, ctx.SessionId))
            {
                if (!string.IsNullOrEmpty(key)) psi.Environment[key] = value;
            }

            // The tool environment is applied last, so its values override the same keys from
            // every earlier layer.
            foreach (var (key, value) in ctx.ToolEnvironment.Snapshot())
            {
                if (!string.IsNullOrEmpty(key)) psi.Environment[key] = value;
            }
        }
        catch
        {
            // Best-effort: a failure here must not break the command.
        }
    }

    /// <summary>
    /// The result is true only when the prompt can be skipped: "git status" skips it in any mode,
    /// while "cat a.txt" skips it only when the mode allows escape.
    /// </summary>
    private static bool BypassesPermissionGate(string command, string permissionMode)
    {
        if (!IsReadOnly(command))
        {
            return false;
        }

        if (WorkingDirectoryGuard.PermissionModeAllowsEscape(permissionMode))
        {
            return true;
        }

        return !IsFileReadingCommand(command);
    }

    private static bool IsFileReadingCommand(string command)
    {
        // Trimming lets "  cat x" match the same way as "cat x".
        var trimmed = command.Trim();
        return FileReadPrefixes.Any(p => trimmed.Equals(p, StringComparison.Ordinal)
            || trimmed.StartsWith(p + " ", StringComparison.Ordinal));
    }

    public static bool IsReadOnly(string command)
    {
        var trimmed = command.Trim();
        // Shell control and writing git forms are checked first, so "ls | rm x" and "git branch -d
        // old" are not read-only even though their prefixes are listed.
        if (ContainsShellControl(trimmed) || IsMutatingGitCommand(trimmed)) return false;
        return ReadOnlyPrefixes.Any(p => trimmed.Equals(p, StringComparison.Ordinal)
            || trimmed.StartsWith(p + " ", StringComparison.Ordinal));
    }

    private static bool ContainsShellControl(string command) =>
        command.IndexOfAny(['&', '|', ';', '>', '<', '`', '\n']) >= 0 || command.Contains("$(", StringComparison.Ordinal);

    /// <summary>
    /// Flags git branch, remote, diff, log and show forms that change repository state or write files.
    /// </summary>
    private static bool IsMutatingGitCommand(string command)
    {
        // A null separator array splits on any whitespace, and removing empty entries means
        // repeated spaces do not create empty arguments.
        var args = command.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A command with fewer than three tokens, such as "git branch", has no argument after the
        // subcommand and counts as non-writing.
        if (args.Length < 3 || args[0] != "git") return false;
        var rest = args.Skip(2);
        // For branch, any non-flag argument such as a branch name, or a --set, --unset or --edit
        // option, counts as writing, so "git branch -a" is allowed but "git branch new" is not;
        // for remote, any non-flag argument counts; for diff, any option starting with "--o"
        // counts; for log and show, any "--output" option counts.
        return args[1] switch
        {
            "branch" => rest.Any(a => !a.StartsWith('-')
                || a.StartsWith("--set", StringComparison.Ordinal)
                || a.StartsWith("--unset", StringComparison.Ordinal)
                || a.StartsWith("--edit", StringComparison.Ordinal)),
            "remote" => rest.Any(a => !a.StartsWith('-')),
            "diff" => rest.Any(a => a.StartsWith("--o", StringComparison.Ordinal)),
            "log" or "show" => rest.Any(a => a.StartsWith("--output", StringComparison.Ordinal)),
            _ => false
        };
    }
}
