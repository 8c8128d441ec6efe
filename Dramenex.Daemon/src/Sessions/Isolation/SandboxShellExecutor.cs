using System.Diagnostics;
using System.Globalization;
using System.Text;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Per-session shell runner. Shares the session's isolation runtime and
/// container, but the path check is against the session workspace root
/// instead of the environment root. Lives here (rather than reusing the
/// CodeAgent executor) so the narrower boundary check has no way to slip
/// back to the wider environment one.
/// </summary>
public sealed class SandboxShellExecutor : ISandboxCommandExecutor, IShellCommandExecutor
{
    private readonly IContainerSessionIsolationRuntime _runtime;
    private readonly string _environmentId;
    private readonly string _environmentRoot;
    private readonly string? _workspaceRoot;
    private readonly ISandboxCommandChannel _commandChannel;

    /// <summary>
    /// Designated constructor. When <paramref name="cacheRoot"/> is set the
    /// host cache directory is created. No bind mount is added here; every
    /// shell's environment carries the <c>DRAMENEX_SANDBOX_CACHE</c> signal that
    /// points tools at the container's cache directory.
    /// </summary>
    public SandboxShellExecutor(
        ISessionIsolationRuntime runtime,
        string image,
        string environmentId,
        string environmentRoot,
        string? workspaceRoot = null,
        string? cacheRoot = null)
        : this(runtime, image, environmentId, environmentRoot, workspaceRoot, cacheRoot, SandboxCommandBrokerFactory.Instance)
    {
    }

    /// <summary>Test seam: inject a non-container runtime or a fake broker/channel.</summary>
    internal SandboxShellExecutor(
        ISessionIsolationRuntime runtime,
        string image,
        string environmentId,
        string environmentRoot,
        string? workspaceRoot,
        string? cacheRoot,
        ISandboxCommandChannelFactory commandChannelFactory)
    {
        // Only a runtime that also supports container lifecycle and exec is accepted. Any other
        // ISessionIsolationRuntime fails here at construction rather than on the first command.
        _runtime = runtime as IContainerSessionIsolationRuntime ??
            throw new ArgumentException("Managed sandboxes require a container runtime with lifecycle and exec support.", nameof(runtime));
        if (string.IsNullOrWhiteSpace(image))
            throw new ArgumentException("Sandbox code image is required.", nameof(image));
        _environmentId = string.IsNullOrWhiteSpace(environmentId)
            ? throw new ArgumentException("Execution environment id is required.", nameof(environmentId))
            : environmentId;
        _environmentRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(environmentRoot)
            ? throw new ArgumentException("Execution environment root is required.", nameof(environmentRoot))
            : environmentRoot);
        // A blank workspace root becomes null. That turns the workspace check into a no-op and
        // leaves only the environment-root check.
        _workspaceRoot = string.IsNullOrWhiteSpace(workspaceRoot) ? null : Path.GetFullPath(workspaceRoot);
        // The channel is keyed to the environment root, not the workspace root. The narrower
        // boundary is enforced only by ValidateWorkingDirectory.
        _commandChannel = commandChannelFactory.Create(_runtime, _environmentId, _environmentRoot);
        var absoluteCacheRoot = string.IsNullOrWhiteSpace(cacheRoot) ? null : Path.GetFullPath(cacheRoot);
        if (absoluteCacheRoot is not null)
            Directory.CreateDirectory(absoluteCacheRoot);
    }

    public Task<ShellCommandResult> ExecuteShellCommandAsync(
        string command,
        string workingDirectory,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<ProcessStartInfo>? configureProcess = null)
    {
        var brokerDirectory = ValidateWorkingDirectory(workingDirectory);
        return _commandChannel.ExecuteAsync(
            command,
            ContainerWorkingDirectory(brokerDirectory),
            SandboxCommandEnvironment(),
            timeout,
            cancellationToken);
    }

    public Task<ShellCommandResult> ExecuteCommandAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<ProcessStartInfo>? configureProcess = null)
    {
        // Each token, including the executable, is single-quoted, so spaces and shell
        // metacharacters in arguments reach the program literally.
        var commandLine = string.Join(' ', new[] { executable }.Concat(arguments).Select(QuotePosix));
        return ExecuteShellCommandAsync(commandLine, workingDirectory, timeout, cancellationToken, configureProcess);
    }

    public Task<ShellCommandResult> ExecuteShellCommandStreamingAsync(
        string command,
        string workingDirectory,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<string, bool> output,
        Action<ProcessStartInfo>? configureProcess = null)
    {
        var brokerDirectory = ValidateWorkingDirectory(workingDirectory);
        return _commandChannel.ExecuteStreamingAsync(
            command,
            ContainerWorkingDirectory(brokerDirectory),
            SandboxCommandEnvironment(),
            timeout,
            cancellationToken,
            output);
    }

    public ProcessStartInfo BuildShellCommand(string command, string workingDirectory)
    {
        var brokerDirectory = ValidateWorkingDirectory(workingDirectory);
        var spec = new SandboxExecSpec
        {
            ContainerLabel = _environmentId,
            Command = new[] { "dramenex-sandbox-shell", "--command", command },
            WorkingDirectory = ContainerWorkingDirectory(brokerDirectory),
            HostWorkingDirectory = _environmentRoot,
            RunAsUser = "0:0",
            Environment = SandboxCommandEnvironment(),
        };
        var startInfo = _runtime.BuildExecStartInfo(spec);
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = new UTF8Encoding(false);
        startInfo.StandardErrorEncoding = new UTF8Encoding(false);
        return startInfo;
    }

    internal SandboxTerminalLaunch BuildTerminalCommand(string command, string workingDirectory)
    {
        var brokerDirectory = ValidateWorkingDirectory(workingDirectory);
        // A fresh GUID per terminal keeps concurrent terminals from sharing pid and exit files in
        // the container.
        var statePath = $"/tmp/dramenex-pty-{Guid.NewGuid():N}";
        var spec = new SandboxExecSpec
        {
            ContainerLabel = _environmentId,
            Command = new[] { "sh", "-c", TerminalWrapper(command, statePath) },
            WorkingDirectory = ContainerWorkingDirectory(brokerDirectory),
            HostWorkingDirectory = _environmentRoot,
            RunAsUser = "0:0",
            Environment = SandboxCommandEnvironment(),
            Interactive = true,
            AllocateTty = true,
        };
        var startInfo = _runtime.BuildExecStartInfo(spec);
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = new UTF8Encoding(false);
        startInfo.StandardErrorEncoding = new UTF8Encoding(false);
        // The completion callback captures this terminal's state path, so signalling and cleanup
        // target only the process launched here.
        return new SandboxTerminalLaunch(startInfo, signal => CompleteTerminalExecAsync(statePath, signal));
    }

    // The workspace image is long-lived. Per-environment guards are applied by
    // NativeProcessIsolation when its namespace process joins the container,
    // right before the command starts. This keeps GPU ownership scoped to a
    // command instead of to a permanently blocked workspace process.
    internal static SandboxLaunchSpec CreatePersistentContainerSpec(
        string image,
        string environmentId,
        string environmentRoot,
        string cacheRoot)
    {
        // exec replaces the shell with sleep, so the container stays up with one idle process as
        // the target for later exec calls.
        return new SandboxLaunchSpec
        {
            Image = image,
            Command = new[] { "sh", "-c", "exec sleep infinity" },
            // The workspace mount is the containment boundary. noNewPrivileges
            // must remain useful for NVIDIA Container Toolkit's setuid
            // nvidia-container-cli. Preventing a setuid binary from acting as
            // root is not itself a read or write boundary when nothing outside
            // the workspace is mounted. The mount points are directories created
            // by native-process-isolation before the runtime container exists.
            WorkspaceHostPath = Path.GetFullPath(environmentRoot),
            WorkspaceMountTarget = "/environment",
            WorkingDirectory = "/environment",
            Network = SandboxNetworkPolicy.EgressOnly,
            DropPrivileges = false,
            // native-process-isolation creates the outer Linux user namespace.
            // Keep the container process itself mapped to root inside that
            // namespace, independent of podman --user.
            RunAsUser = "0:0",
            Environment = SandboxToolEnvironment(),
            AdditionalMounts = new[]
            {
                new SandboxBindMount(Path.GetFullPath(cacheRoot), "/dramenex-cache", ReadOnly: false),
            },
            Label = environmentId,
            AutoRemove = false,
            Detached = true,
        };
    }

    /// <summary>
    /// A new dictionary is built on each call, so callers can copy and extend it without affecting
    /// other shells.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> SandboxToolEnvironment() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["DRAMENEX_SANDBOX_CACHE"] = "/dramenex-cache",
        ["XDG_CACHE_HOME"] = "/dramenex-cache/xdg",
        ["PLAYWRIGHT_BROWSERS_PATH"] = "/dramenex-cache/ms-playwright",
        ["npm_config_cache"] = "/dramenex-cache/npm",
        ["PIP_CACHE_DIR"] = "/dramenex-cache/pip",
        // Avoid browser-login and update prompts in noninteractive tool runs.
        ["SEMGREP_SEND_METRICS"] = "off",
        ["SEMGREP_ENABLE_VERSION_CHECK"] = "0",
    };

    private static int _displaySequence = 100;

    // Give each shell its own Xvfb display so a concurrent or lingering GUI
    // tool (a Playwright browser, etc.) cannot block a sibling session. The
    // counter is global so overlapping sessions never collide.
    private static IReadOnlyDictionary<string, string> SandboxCommandEnvironment()
    {
        var env = new Dictionary<string, string>(SandboxToolEnvironment(), StringComparer.Ordinal);
        // The mask keeps the offset in 0..32767 even after the int counter wraps negative, so
        // displays stay in 100..32867. The first call turns 100 into 101, giving display 201; a
        // sequence value of 32768 gives offset 0 and display 100.
        var offset = Interlocked.Increment(ref _displaySequence) & 0x7FFF;
        env["DRAMENEX_SANDBOX_DISPLAY"] = (100 + offset).ToString(CultureInfo.InvariantCulture);
        return env;
    }

    private string ValidateWorkingDirectory(string workingDirectory)
    {
        var fullPath = Path.GetFullPath(workingDirectory);
        // With no workspace root the path is compared with itself, which gives ".", so this check
        // always passes.
        var workspaceRelative = Path.GetRelativePath(_workspaceRoot ?? fullPath, fullPath);
        // GetRelativePath returns an absolute path when the two paths share no common root, hence
        // the IsPathRooted test alongside the ".." prefix.
        if (workspaceRelative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(workspaceRelative))
            throw new InvalidOperationException("The command working directory is outside the sandbox workspace root.");

        // Defense in depth: the workspace is also under the environment root so
        // a hypothetical misconfiguration would still hit the broader check.
        var relative = Path.GetRelativePath(_environmentRoot, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidOperationException("The sandbox workspace is outside its execution environment root.");
        // This returns the host path; ContainerWorkingDirectory maps it into the container.
        return fullPath;
    }

    private string ContainerWorkingDirectory(string hostWorkingDirectory)
    {
        var relative = Path.GetRelativePath(_environmentRoot, hostWorkingDirectory);
        // The environment root itself maps to /environment, and backslashes from a Windows host
        // become forward slashes. For example, root/src/app becomes /environment/src/app.
        return relative is "." or ""
            ? "/environment"
            : $"/environment/{relative.Replace('\\', '/')}";
    }

    private static string TerminalWrapper(string command, string statePath)
    {
        var quotedStatePath = QuotePosix(statePath);
        var sandboxCommand = $"dramenex-sandbox-shell --command {QuotePosix(command)}";
        // The command runs in the background so its PID can be recorded for signalling. The exit
        // file is written after wait returns, and the pid file is then removed so a later signal
        // is not sent to a finished process.
        return $"state={quotedStatePath}; rm -f \"$state.pid\" \"$state.exit\"; " +
            $"{sandboxCommand} & child=$!; " +
            "printf '%s\n' \"$child\" > \"$state.pid\"; wait \"$child\"; status=$?; " +
            "printf '%s\n' \"$status\" > \"$state.exit\"; rm -f \"$state.pid\"; exit \"$status\"";
    }

    /// <summary>
    /// Single-quote a value for POSIX sh, escaping embedded quotes the only way
    /// the shell supports: close the quote, add an escaped quote, reopen. Used to
    /// build the <c>sh -c</c> command line; the grammar is otherwise unchanged.
    /// </summary>
    private static string QuotePosix(string value)
        => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    private async Task<int?> CompleteTerminalExecAsync(string statePath, string? signal)
    {
        var normalizedSignal = NormalizeSignal(signal);
        var quotedStatePath = QuotePosix(statePath);
        var signalCommand = normalizedSignal is null
            ? string.Empty
            : "if [ -s \"$state.pid\" ]; then " +
              "kill -s " + normalizedSignal + " -- \"$(cat \"$state.pid\")\" 2>/dev/null || true; " +
              "fi; ";
        var cleanupCommand = "state=" + quotedStatePath + "; i=0; ";
        // Wait up to 100 × 0.05 s = 5 s for the wrapper to record its PID or exit status, so a
        // signal sent right after launch is not dropped.
        cleanupCommand += "while [ \"$i\" -lt 100 ] && [ ! -s \"$state.pid\" ] && [ ! -s \"$state.exit\" ]; do sleep 0.05; i=$((i + 1)); done; ";
        cleanupCommand += signalCommand;
        // A second bounded wait of up to 5 s lets the command finish. If no exit file appears,
        // status stays 125. Both state files are removed either way.
        cleanupCommand += "i=0; while [ \"$i\" -lt 100 ] && [ ! -s \"$state.exit\" ]; do sleep 0.05; i=$((i + 1)); done; " +
            "status=125; " +
            "if [ -s \"$state.exit\" ]; then read -r status < \"$state.exit\"; fi; " +
            "rm -f \"$state.pid\" \"$state.exit\"; " +
            "printf '%s\n' \"$status\"";
        var cleanupSpec = new SandboxExecSpec
        {
            ContainerLabel = _environmentId,
            Command = new[] { "sh", "-c", cleanupCommand },
            WorkingDirectory = "/environment",
            HostWorkingDirectory = _environmentRoot,
            RunAsUser = "0:0",
        };
        // The cleanup is bounded at 8 seconds. On timeout the exec client is killed and
        // TimeoutException propagates.
        var cleanup = await RunAuxiliaryCommandAsync(_runtime.BuildExecStartInfo(cleanupSpec), TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        // A non-zero exit here is a failure of the cleanup script itself. The command's own status
        // is carried in stdout.
        if (cleanup.ExitCode != 0)
            throw new InvalidOperationException("Could not clean up sandbox terminal process: " + SingleLine(cleanup.Stderr));
        // When a signal was sent, the reported status is replaced by the shell convention of 128
        // plus the signal number. For example, TERM (15) gives 143.
        if (normalizedSignal is not null)
            return SignalExitCode(normalizedSignal);
        var outputText = cleanup.Stdout.Trim();
        // Empty or non-numeric output falls back to 125, matching the script's default.
        return int.TryParse(outputText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var commandExitCode)
            ? commandExitCode
            : 125;
    }

    private sealed record AuxiliaryCommandResult(int ExitCode, string Stdout, string Stderr);

    private static async Task<AuxiliaryCommandResult> RunAuxiliaryCommandAsync(ProcessStartInfo startInfo, TimeSpan timeout)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = new UTF8Encoding(false);
        startInfo.StandardErrorEncoding = new UTF8Encoding(false);
        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
            throw new InvalidOperationException("Sandbox terminal cleanup command did not start.");
        // Both pipes are drained before waiting, so a full output buffer cannot stall the child
        // and turn into a timeout.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        try
        {
            // Enforce a bounded wait here and reap a timed-out client.
            await process.WaitForExitAsync().WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Kill the whole tree, then reap it before rethrowing. Failures here are ignored so
            // the original TimeoutException surfaces.
            try { process.Kill(true); }
            catch { }
            try { await process.WaitForExitAsync().ConfigureAwait(false); }
            catch { }
            throw;
        }
        var exitCode = process.ExitCode;
        var output = await stdoutTask.ConfigureAwait(false);
        var error = await stderrTask.ConfigureAwait(false);
        return new AuxiliaryCommandResult(exitCode, output, error);
    }

    /// <summary>
    /// A blank signal means collect the status without signalling. Any unrecognised name falls back
    /// to TERM, so only INT, KILL, TERM or HUP ever reach kill -s.
    /// </summary>
    private static string? NormalizeSignal(string? signal) => signal?.Trim().ToUpperInvariant() switch
    {
        null or "" => null,
        "SIGINT" => "INT",
        "SIGKILL" => "KILL",
        "SIGTERM" => "TERM",
        "SIGHUP" => "HUP",
        _ => "TERM",
    };

    private static int SignalExitCode(string signal) => signal switch
    {
        "INT" => 130,
        "KILL" => 137,
        "TERM" => 143,
        "HUP" => 129,
        _ => 128,
    };

    // Internal diagnostics can legitimately be multi-line. Fold only those
    // diagnostics into a single line.
    private static string SingleLine(string value) => string.Join(' ', value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}

internal sealed record SandboxTerminalLaunch(
    ProcessStartInfo StartInfo,
    Func<string, Task<int?>> CompleteAsync);
