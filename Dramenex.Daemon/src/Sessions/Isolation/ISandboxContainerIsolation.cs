using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Dramenex.CodeAgent;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Long-lived transport to the embedded command environment. Each logical command is
/// still one sandbox process tree, but the Node environment stays warm across commands
/// and is recycled if its transport or process fails.
/// </summary>
internal sealed class SandboxCommandBroker : ISandboxCommandChannel
{
    /// <summary>
    /// Web defaults write camelCase names (id, command, cwd, environment, timeoutMs, streamOutput),
    /// which are exactly the fields BrokerScript reads. Renaming a BrokerRequest member changes the
    /// JSON key and the script silently gets undefined.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    // This small receiver is handed to node once per broker start, then all later
    // commands are tiny JSON envelopes.
    private const string BrokerScript = """
const readline = require('node:readline');
const { spawn } = require('node:child_process');
const active = new Map();
const send = value => process.stdout.write(JSON.stringify(value) + '\n');
const kill = child => {
  try { process.kill(-child.pid, 'SIGKILL'); }
  catch { try { child.kill('SIGKILL'); } catch {} }
};
const run = request => {
  let stdout = [];
  let stderr = [];
  let stdoutBytes = 0;
  let stderrBytes = 0;
  let timedOut = false;
  let cancelled = false;
  const limit = 32 * 1024 * 1024;
  const child = spawn(
    'dramenex-sandbox-shell',
    ['--command', request.command],
    {
      cwd: request.cwd,
      env: { ...process.env, ...(request.environment || {}) },
      detached: true,
      stdio: ['ignore', 'pipe', 'pipe'],
    },
  );
  active.set(request.id, {
    cancel: () => { cancelled = true; kill(child); },
  });
  child.stdout.on('data', chunk => {
    if (request.streamOutput && stdoutBytes < limit) send({ id: request.id, output: chunk.subarray(0, limit - stdoutBytes).toString('base64'), isStderr: false });
    if (stdoutBytes < limit) stdout.push(chunk.subarray(0, limit - stdoutBytes));
    stdoutBytes += chunk.length;
  });
  child.stderr.on('data', chunk => {
    if (request.streamOutput && stderrBytes < limit) send({ id: request.id, output: chunk.subarray(0, limit - stderrBytes).toString('base64'), isStderr: true });
    if (stderrBytes < limit) stderr.push(chunk.subarray(0, limit - stderrBytes));
    stderrBytes += chunk.length;
  });
  const timer = setTimeout(() => { timedOut = true; kill(child); }, request.timeoutMs);
  child.on('error', error => {
    stderr.push(Buffer.from(error.stack || error.message || String(error)));
  });
  child.on('close', (code, signal) => {
    clearTimeout(timer);
    active.delete(request.id);
    if (stdoutBytes > limit) stdout.push(Buffer.from('\n[stdout truncated]\n'));
    if (stderrBytes > limit) stderr.push(Buffer.from('\n[stderr truncated]\n'));
    send({
      id: request.id,
      exitCode: Number.isInteger(code) ? code : (signal ? 128 : 1),
      stdout: Buffer.concat(stdout).toString('base64'),
      stderr: Buffer.concat(stderr).toString('base64'),
      timedOut,
      cancelled,
    });
  });
};
const lines = readline.createInterface({ input: process.stdin, crlfDelay: Infinity });
lines.on('line', line => {
  try {
    const request = JSON.parse(line);
    if (request.cancel) {
      active.get(request.cancel)?.cancel();
    } else {
      run(request);
    }
  } catch (error) {
    process.stderr.write((error.stack || String(error)) + '\n');
  }
});
const shutdown = () => {
  for (const value of active.values()) value.cancel();
  process.exit(0);
};
process.on('SIGINT', shutdown);
process.on('SIGTERM', shutdown);
send({ ready: true });
""";

    /// <summary>
    /// Serialized as one JSON line per command. A line with a "cancel" key instead of these fields
    /// is treated by the script as a cancel request.
    /// </summary>
    private sealed record BrokerRequest(
        string Id,
        string Command,
        string Cwd,
        IReadOnlyDictionary<string, string> Environment,
        long TimeoutMs,
        bool StreamOutput);

    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Serializes whole-line writes to the broker's stdin. Without it, two concurrent commands
    /// could interleave their JSON and the script's parse would fail for both.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ShellCommandResult>> _pending =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Action<string, bool>> _outputs = new(StringComparer.Ordinal);
    private readonly IContainerSessionIsolationRuntime _runtime;
    private readonly string _environmentId;
    private readonly string _environmentRoot;
    private System.Diagnostics.Process? _process;
    private StreamWriter? _input;
    private TaskCompletionSource _ready = NewReadySource();
    private string _lastError = string.Empty;

    internal SandboxCommandBroker(
        IContainerSessionIsolationRuntime runtime,
        string environmentId,
        string environmentRoot)
    {
        _runtime = runtime;
        _environmentId = environmentId;
        _environmentRoot = environmentRoot;
    }

    public Task<ShellCommandResult> ExecuteAsync(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        TimeSpan timeout,
        CancellationToken cancellationToken) =>
        ExecuteCoreAsync(command, workingDirectory, environment, timeout, cancellationToken, output: null);

    public Task<ShellCommandResult> ExecuteStreamingAsync(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<string, bool> output) =>
        ExecuteCoreAsync(command, workingDirectory, environment, timeout, cancellationToken, output);

    private async Task<ShellCommandResult> ExecuteCoreAsync(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<string, bool>? output)
    {
        await EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        string id = Guid.NewGuid().ToString("N");
        var completion = new TaskCompletionSource<ShellCommandResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pending.TryAdd(id, completion))
            throw new InvalidOperationException("Could not allocate a sandbox command id.");
        // Registered before the request is written, because the reader drops streamed chunks whose
        // id has no writer yet.
        if (output is not null)
            _outputs[id] = output;
        try
        {
            await WriteAsync(new BrokerRequest(
                id,
                command,
                workingDirectory,
                environment,
                Math.Clamp((long)timeout.TotalMilliseconds, 100, 24L * 60 * 60 * 1000),
                output is not null), cancellationToken).ConfigureAwait(false);
            try
            {
                return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The environment remains warm; only this command's process group is
                // asked to stop before we wait a short grace interval for cleanup.
                await TryCancelAsync(id).ConfigureAwait(false);
                // Gives the script up to 5 s to kill the process group and report. Any result that
                // arrives is discarded and the original cancellation is rethrown.
                try { await completion.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                catch { }
                throw;
            }
        }
        catch
        {
            // Removing the entry makes a late response for this id fall through the reader's
            // lookup and be ignored.
            _pending.TryRemove(id, out _);
            throw;
        }
        finally
        {
            // After return, further streamed chunks for this id find no writer and are dropped.
            _outputs.TryRemove(id, out _);
        }
    }

    private async Task EnsureStartedAsync(CancellationToken cancellationToken)
    {
        var current = _process;
        // Fast path without the gate. The broker counts as usable only while its process is alive
        // and the ready handshake succeeded.
        if (current is not null && !current.HasExited && _ready.Task.IsCompletedSuccessfully) return;

        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            current = _process;
            // Re-checked under the gate because another caller may have restarted the broker while
            // this one waited.
            if (current is not null && !current.HasExited && _ready.Task.IsCompletedSuccessfully) return;
            // Commands still waiting on the old broker are failed before it is replaced, since its
            // later exit event is ignored once another process is current.
            if (current is not null)
                FailAll(current, new InvalidOperationException(
                    $"Sandbox command broker exited {SafeExitCode(current)}: {SingleLine(_lastError)}"));
            StopProcess(_process);
            _process = null;
            // A fresh source per start, so a handshake or failure from the previous process cannot
            // complete this one.
            _ready = NewReadySource();
            _lastError = string.Empty;
            var spec = new SandboxExecSpec
            {
                ContainerLabel = _environmentId,
                Command = ["node", "-e", BrokerScript],
                WorkingDirectory = "/environment",
                HostWorkingDirectory = _environmentRoot,
                RunAsUser = "0:0",
                Environment = SandboxShellExecutor.SandboxToolEnvironment(),
                Interactive = true,
            };
            var start = _runtime.BuildExecStartInfo(spec);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // No BOM: a preamble written to stdin would precede the first JSON line and make
            // JSON.parse reject it.
            start.StandardInputEncoding = new System.Text.UTF8Encoding(false);
            start.StandardOutputEncoding = new System.Text.UTF8Encoding(false);
            start.StandardErrorEncoding = new System.Text.UTF8Encoding(false);
            var process = new System.Diagnostics.Process
            {
                StartInfo = start,
                EnableRaisingEvents = true,
            };
            if (!process.Start()) throw new InvalidOperationException("Sandbox command broker did not start.");
            _process = process;
            _input = process.StandardInput;
            // Each request must reach node as soon as it is written. A buffered line would leave
            // the command waiting indefinitely.
            _input.AutoFlush = true;
            // Captures this process, so FailAll can ignore the exit of a broker that has already
            // been replaced.
            process.Exited += (_, _) =>
                FailAll(process, new InvalidOperationException(
                    $"Sandbox command broker exited {SafeExitCode(process)}: {SingleLine(_lastError)}"));
            _ = ReadResponsesAsync(process);
            // Draining stderr keeps the pipe from filling and blocking node. The text is kept for
            // the exit message.
            _ = ReadErrorsAsync(process);
            // A timeout or cancellation here throws while leaving _ready incomplete, so the next
            // call stops this process and starts again.
            await _ready.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _startGate.Release();
        }
    }

    private async Task WriteAsync(BrokerRequest request, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var input = _input ?? throw new InvalidOperationException("Sandbox command broker is unavailable.");
            await input.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(request, Json).AsMemory(), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task TryCancelAsync(string id)
    {
        try
        {
            // Runs after the caller's token fired, so it waits without a token. Failures are
            // swallowed because the broker may already be gone.
            await _writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_input is not null)
                    await _input.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(new { cancel = id }, Json))
                        .ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
        }
        catch { }
    }

    private async Task ReadResponsesAsync(System.Diagnostics.Process process)
    {
        try
        {
            while (true)
            {
                var line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                // Null means stdout closed. Pending commands are failed through the Exited
                // handler.
                if (line is null) break;
                using var document = System.Text.Json.JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.TryGetProperty("ready", out var ready) &&
                    ready.ValueKind == System.Text.Json.JsonValueKind.True)
                {
                    _ready.TrySetResult();
                    continue;
                }
                if (!root.TryGetProperty("id", out var idElement)) continue;
                string? id = idElement.GetString();
                // Lines with an "output" field are streamed chunks, base64 of raw bytes, and never
                // the final result.
                if (id is not null && root.TryGetProperty("output", out var output))
                {
                    if (_outputs.TryGetValue(id, out var writer))
                        writer(Decode(output.GetString()), root.GetProperty("isStderr").GetBoolean());
                    continue;
                }
                // Ids already removed by cancellation, failure or FailAll are skipped.
                if (id is null || !_pending.TryRemove(id, out var completion)) continue;
                // The script reports 128 when the child ended by signal without a code, and 1 when
                // it had neither.
                completion.TrySetResult(new ShellCommandResult(
                    root.GetProperty("exitCode").GetInt32(),
                    Decode(root.GetProperty("stdout").GetString()),
                    Decode(root.GetProperty("stderr").GetString()),
                    root.TryGetProperty("timedOut", out var timedOut) && timedOut.GetBoolean(),
                    root.TryGetProperty("cancelled", out var cancelled) && cancelled.GetBoolean()));
            }
        }
        catch (Exception ex)
        {
            // Any malformed line or missing field stops this reader and fails the handshake and
            // every pending command.
            FailAll(process, ex);
            // Without a reader no response can arrive, so the process is ended and the next call
            // starts a new one.
            if (ReferenceEquals(_process, process))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
            }
        }
    }

    private async Task ReadErrorsAsync(System.Diagnostics.Process process)
    {
        try
        {
            string error = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
            // Only the current broker's stderr is kept, so text from a replaced process never
            // labels a newer one's failure.
            if (ReferenceEquals(_process, process)) _lastError = error;
        }
        catch { }
    }

    private void FailAll(System.Diagnostics.Process process, Exception error)
    {
        // Events from a replaced process must not fail commands sent to its successor.
        if (!ReferenceEquals(_process, process)) return;
        _ready.TrySetException(error);
        foreach (var (id, completion) in _pending)
        {
            // TryRemove ensures each completion is failed at most once, even when the reader
            // completes it concurrently.
            if (_pending.TryRemove(id, out var _))
                completion.TrySetException(error);
        }
    }

    private static TaskCompletionSource NewReadySource() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static void StopProcess(System.Diagnostics.Process? process)
    {
        if (process is null) return;
        try
        {
            // The process can exit between the check and Kill, hence the swallowed exception.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch { }
        finally
        {
            try { process.Dispose(); } catch { }
        }
    }

    private static string SafeExitCode(System.Diagnostics.Process process)
    {
        // ExitCode throws when the process has not exited or its status is unavailable.
        try { return process.ExitCode.ToString(); }
        catch { return "unknown"; }
    }

    /// <summary>
    /// The script omits nothing but may send empty strings. Null or empty decodes to an empty
    /// string.
    /// </summary>
    private static string Decode(string? value) =>
        string.IsNullOrEmpty(value)
            ? string.Empty
            : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));

    /// <summary>
    /// For example "a\r\n  b\n" becomes "a b".
    /// </summary>
    private static string SingleLine(string value) =>
        string.Join(' ', value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}

internal sealed class SandboxCommandBrokerFactory : ISandboxCommandChannelFactory
{
    /// <summary>
    /// Stateless. Each Create returns a new broker with its own process.
    /// </summary>
    internal static SandboxCommandBrokerFactory Instance { get; } = new();

    private SandboxCommandBrokerFactory() { }

    public ISandboxCommandChannel Create(
        IContainerSessionIsolationRuntime runtime,
        string environmentId,
        string environmentRoot) =>
        new SandboxCommandBroker(runtime, environmentId, environmentRoot);
}

/// <summary>
/// Long-lived transport passed to <see cref="SandboxShellExecutor"/>. Launching the
/// embedded environment per command is too slow for ordinary coding tools; reusing
/// its stdio while preserving per-command process-tree cancellation is the smallest
/// compatible contract change.
/// </summary>
internal interface ISandboxCommandChannel
{
    Task<ShellCommandResult> ExecuteAsync(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    /// <summary>
    /// Executes a command while forwarding stdout and stderr as they arrive.
    /// Implementations must call <paramref name="output"/> in those two streams,
    /// and the final <see cref="ShellCommandResult"/> must be sufficient for
    /// callers to synthesize any final replay if streaming is interrupted.
    /// </summary>
    async Task<ShellCommandResult> ExecuteStreamingAsync(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Action<string, bool> output)
    {
        // The fallback delivers output once, after completion: stdout first, then stderr,
        // including empty strings.
        var result = await ExecuteAsync(
            command,
            workingDirectory,
            environment,
            timeout,
            cancellationToken).ConfigureAwait(false);
        output(result.Stdout, false);
        output(result.Stderr, true);
        return result;
    }
}

/// <summary>
/// Reference to a container image. Dramenex's canonical sandbox is a single OCI image
/// distributed on a public registry, with mutable channel tags. The schema
/// version is folded into the tag so a change to the guest contract never reuses an
/// old image under the same name.
/// </summary>
public static class SandboxImageRef
{
    /// <summary>
    /// DefaultCodeImage spells this number as text. The two agree only while both are edited
    /// together.
    /// </summary>
    public const int SchemaVersion = 3;
    public const string DefaultRegistry = "registry.example/sandbox";

    /// <summary>
    /// Env var that overrides the default code-mode image. Useful for E2E tests
    /// and for developers pointing their daemon at a locally built image.
    /// </summary>
    public const string CodeImageEnvVar = "DRAMENEX_SANDBOX_CODE_IMAGE";

    /// <summary>
    /// Default refers to a channel tag, so the daemon picks up new releases on a
    /// fresh pull without a coordinating daemon change.
    /// </summary>
    public const string DefaultCodeImage = DefaultRegistry + ":stable-3";

    /// <summary>Builds <c>{registry}:{channel}-{schemaVersion}</c>, for example
    /// <c>registry.example/sandbox:stable-3</c>.</summary>
    public static string For(string channel, int schemaVersion = SchemaVersion, string registry = DefaultRegistry)
    {
        // Null, empty or whitespace-only channels throw before any formatting.
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        if (schemaVersion < 1)
            throw new ArgumentOutOfRangeException(nameof(schemaVersion), schemaVersion, "Schema version must be >= 1.");
        // For example For(" Stable ", 3, "registry.example/sandbox/") yields
        // "registry.example/sandbox:stable-3".
        var normalized = channel.Trim().ToLowerInvariant();
        var trimmed = registry.TrimEnd('/');
        return $"{trimmed}:{normalized}-{schemaVersion}";
    }

    /// <summary>
    /// Resolves the code-mode image reference, preferring the
    /// <see cref="CodeImageEnvVar"/> override and falling back to
    /// <see cref="DefaultCodeImage"/>.
    /// </summary>
    public static string ResolveCodeImage()
    {
        // A whitespace-only override counts as unset and yields DefaultCodeImage.
        var overrideValue = Environment.GetEnvironmentVariable(CodeImageEnvVar)?.Trim();
        return string.IsNullOrEmpty(overrideValue) ? DefaultCodeImage : overrideValue;
    }
}

public sealed record SandboxBindMount(
    string HostPath,
    string ContainerPath,
    bool ReadOnly = false);


/// <summary>
/// What to launch. The image is fixed for the lifetime of the session.
/// </summary>
public sealed class SandboxLaunchSpec
{
    public required string Image { get; init; }

    /// <summary>
    /// The command (and arguments) to run as the container's primary process.
    /// </summary>
    public required IReadOnlyList<string> Command { get; init; }

    /// <summary>
    /// Absolute host path for the session workspace mounted into the container.
    /// </summary>
    public required string WorkspaceHostPath { get; init; }

    /// <summary>Container mount point for <see cref="WorkspaceHostPath"/>. Defaults to <c>/workspace</c>.</summary>
    public string WorkspaceMountTarget { get; init; } = "/workspace";

    /// <summary>
    /// Defaults to the same path as WorkspaceMountTarget. Changing one does not change the other.
    /// </summary>
    public string WorkingDirectory { get; init; } = "/workspace";

    public IReadOnlyDictionary<string, string> Environment { get; init; } =
        ReadOnlyDictionary<string, string>.Empty;

    public IReadOnlyList<SandboxBindMount> AdditionalMounts { get; init; } = [];

    public SandboxNetworkPolicy Network { get; init; }

    /// <summary>When <c>true</c>, the container is launched detached.</summary>
    public bool Detached { get; init; }

    /// <summary>Attach a stdin pipe.</summary>
    public bool Interactive { get; init; }

    public bool AllocateTty { get; init; }

    /// <summary>
    /// Drops root privileges inside the container. Default on.
    /// </summary>
    public bool DropPrivileges { get; init; } = true;

    /// <summary>When <c>true</c>, the container is removed by the runtime on stop.</summary>
    public bool AutoRemove { get; init; } = true;

    /// <summary>Optional <c>UID:GID</c> to run as.</summary>
    public string? RunAsUser { get; init; }

    /// <summary>Hard memory ceiling in bytes. Null = no limit.</summary>
    public long? MemoryLimitBytes { get; init; }

    /// <summary>Maximum process count inside the container. Null = no limit.</summary>
    public int? ProcessLimit { get; init; }

    /// <summary>Override the image's ENTRYPOINT.</summary>
    public string? EntrypointOverride { get; init; }

    /// <summary>Free-form label attached to the container.</summary>
    public string? Label { get; init; }

    /// <summary>
    /// Caps aggregate CPU usage for the container, in milli-cores (1000 = one full CPU).
    /// Null = no limit.
    /// </summary>
    public int? CpuLimitMillicores { get; init; }
}

public sealed class SandboxExecSpec
{
    /// <summary>Dramenex session container label used for lookup.</summary>
    public required string ContainerLabel { get; init; }

    /// <summary>
    /// Argument vector, passed as separate items rather than one shell string.
    /// </summary>
    public required IReadOnlyList<string> Command { get; init; }

    /// <summary>Working directory inside the container.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>Host path used for ProcessStartInfo.WorkingDirectory; runtime maps to in-container path.</summary>
    public required string HostWorkingDirectory { get; init; }

    public string? RunAsUser { get; init; }
    public bool Interactive { get; init; }
    public bool AllocateTty { get; init; }

    /// <summary>
    /// Empty when unset, never null unless assigned null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Environment { get; init; } =
        ReadOnlyDictionary<string, string>.Empty;
}
