/*
 * Keeps one labelled container running across daemon restarts by driving the container runtime
 * through short command-line calls. Each lifecycle step builds a ProcessStartInfo from the
 * runtime, runs it through the _run delegate with a 30-second limit, and decides from the exit
 * code and stderr text. EnsureRunningAsync inspects the container, which must print
 * "running|image". It then keeps the container, starts it, or removes and recreates it. Every
 * start is followed by RequireRunningAsync, which re-inspects and execs a probe command. Stop and
 * remove treat a missing container as success.
 */
using System.Diagnostics;
using System.Text;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Owns a detached session container's lifecycle commands. The container is named from its sandbox label, so a daemon-session
/// restart can reconcile and adopt the same container without relying on in-memory process state.
/// </summary>
internal sealed class PersistentSandboxContainer
{
    /// <summary>
    /// One limit covers every command this class runs, the exec probe included.
    /// </summary>
    private static readonly TimeSpan LifecycleTimeout = TimeSpan.FromSeconds(30);

    private readonly IContainerSessionIsolationRuntime _runtime;
    private readonly SandboxLaunchSpec _spec;
    /// <summary>
    /// Falls back to RunProcessAsync when the constructor gets null; every command in this class
    /// goes through this delegate.
    /// </summary>
    private readonly SandboxProcessRunner _run;

    internal PersistentSandboxContainer(
        IContainerSessionIsolationRuntime runtime,
        SandboxLaunchSpec spec,
        SandboxProcessRunner? run = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _spec = spec ?? throw new ArgumentNullException(nameof(spec));
        // The label is the only link to the container, since names come from it, so a blank label
        // would leave nothing to inspect, start or remove.
        if (string.IsNullOrWhiteSpace(spec.Label))
        {
            throw new ArgumentException("Persistent sandbox containers require a stable label.", nameof(spec));
        }

        // A container that removes itself on exit, or a foreground one, could not be found again
        // by label after a restart, so both are rejected.
        if (spec.AutoRemove || !spec.Detached)
        {
            throw new ArgumentException(
                "Persistent sandbox containers must be detached with automatic removal disabled.",
                nameof(spec));
        }

        _run = run ?? RunProcessAsync;
    }

    /// <summary>
    /// Exit 0 from inspect means the container exists. A different image leads to remove and
    /// recreate. A running container whose probe fails is also recreated, while a stopped one is
    /// started in place. A nonzero exit whose stderr looks like "not found" creates a new
    /// container; any other failure throws.
    /// </summary>
    internal async Task EnsureRunningAsync(CancellationToken cancellationToken)
    {
        var inspect = await _run(_runtime.BuildInspectStartInfo(_spec), LifecycleTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (inspect.ExitCode == 0)
        {
            var state = ParseState(inspect.Stdout);
            // The image is compared ordinally, so "img:1" against a requested "img:2", or a
            // difference only in letter case, forces a rebuild.
            if (!string.Equals(state.Image, _spec.Image, StringComparison.Ordinal))
            {
                // The requested session image changed. Recreate rather than silently keeping the old security model.
                await RemoveAsync(cancellationToken).ConfigureAwait(false);
                // Removal comes first so the create in StartNewAsync does not collide with the old
                // container's label-derived name.
                await StartNewAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            if (state.Running)
            {
                var probe = await ProbeExecAsync(cancellationToken).ConfigureAwait(false);
                if (probe.ExitCode == 0)
                {
                    return;
                }

                // A container can retain "running" state while its PID namespace/exec ownership has been lost, as observed
                // when an ephemeral container is subsequently restarted with the same label. Recreate its session substrate.
                await RemoveAsync(cancellationToken).ConfigureAwait(false);
                await StartNewAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The container exists with the right image but is stopped, so it is started in place
            // and then verified like a new one.
            await RequireSuccessAsync(_runtime.BuildStartContainerStartInfo(_spec), "start", cancellationToken)
                .ConfigureAwait(false);
            await RequireRunningAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // An inspect error that does not look like a missing container, such as the runtime itself
        // failing, is raised instead of creating a second container.
        if (!LooksMissing(inspect.Stderr))
        {
            throw Failure("inspect", inspect);
        }

        await StartNewAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Exit 0, or a failure whose stderr says the container is missing, both count as stopped.
    /// </summary>
    internal async Task StopAsync(CancellationToken cancellationToken)
    {
        var stop = await _run(_runtime.BuildStopStartInfo(_spec), LifecycleTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (stop.ExitCode != 0 && !LooksMissing(stop.Stderr))
        {
            throw Failure("stop", stop);
        }
    }

    /// <summary>
    /// A missing container counts as already removed, so this can run before every recreate whether
    /// or not the container exists.
    /// </summary>
    internal async Task RemoveAsync(CancellationToken cancellationToken)
    {
        var remove = await _run(_runtime.BuildRemoveStartInfo(_spec), LifecycleTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (remove.ExitCode != 0 && !LooksMissing(remove.Stderr))
        {
            throw Failure("remove", remove);
        }
    }

    private async Task StartNewAsync(CancellationToken cancellationToken)
    {
        // If creation fails, nothing is removed here; the failure propagates with the runtime's
        // stderr.
        await RequireSuccessAsync(_runtime.BuildStartInfo(_spec), "create and start", cancellationToken)
            .ConfigureAwait(false);
        await RequireRunningAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifies three things in order after any start: inspect succeeds, the state is running, and
    /// the image matches. The exec probe runs last, so the caller only succeeds once an exec
    /// session actually works.
    /// </summary>
    private async Task RequireRunningAsync(CancellationToken cancellationToken)
    {
        var inspect = await _run(_runtime.BuildInspectStartInfo(_spec), LifecycleTimeout, cancellationToken)
            .ConfigureAwait(false);
        if (inspect.ExitCode != 0)
        {
            throw Failure("verify", inspect);
        }

        var state = ParseState(inspect.Stdout);
        if (!state.Running)
        {
            throw new InvalidOperationException("Persistent sandbox container exited during startup.");
        }

        if (!string.Equals(state.Image, _spec.Image, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Persistent sandbox container started with unexpected image '{state.Image}'.");
        }

        // A detached runner must be able to adopt an exec session after startup. Do not return "running" unless this
        // container can actually create that operational substrate.
        var probe = await ProbeExecAsync(cancellationToken).ConfigureAwait(false);
        if (probe.ExitCode != 0)
        {
            throw Failure("execute startup probe in", probe);
        }
    }

    /// <summary>
    /// Runs "true" as root 0:0 in /environment inside the labelled container. Exit 0 proves the
    /// container accepts exec sessions.
    /// </summary>
    private Task<SandboxProcessResult> ProbeExecAsync(CancellationToken cancellationToken)
        => _run(
            _runtime.BuildExecStartInfo(new SandboxExecSpec
            {
                ContainerLabel = _spec.Label,
                Command = ["true"],
                WorkingDirectory = "/environment",
                HostWorkingDirectory = _spec.WorkspaceHostPath,
                RunAsUser = "0:0"
            }),
            LifecycleTimeout,
            cancellationToken);

    private async Task RequireSuccessAsync(
        ProcessStartInfo startInfo,
        string operation,
        CancellationToken cancellationToken)
    {
        var result = await _run(startInfo, LifecycleTimeout, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw Failure(operation, result);
        }
    }

    private sealed record PersistentContainerState(bool Running, string Image);

    /// <summary>
    /// For example, "true|docker.io/x:1\n" gives Running = true and Image = "docker.io/x:1". The
    /// split is capped at two parts, so an image containing '|' stays whole. "yes|img" fails
    /// bool.TryParse, and "true|" fails the empty-image check.
    /// </summary>
    private static PersistentContainerState ParseState(string value)
    {
        var fields = value.Trim().Split('|', 2, StringSplitOptions.TrimEntries);
        if (fields.Length != 2 || !bool.TryParse(fields[0], out var running) || fields[1].Length == 0)
        {
            throw new InvalidOperationException(
                $"Could not parse persistent sandbox container state: '{SingleLine(value)}'.");
        }

        return new PersistentContainerState(running, fields[1]);
    }

    /// <summary>
    /// Case-insensitive substring tests on stderr; any other wording for a missing container is
    /// treated as a real failure.
    /// </summary>
    private static bool LooksMissing(string error)
        => error.Contains("no such container", StringComparison.OrdinalIgnoreCase)
           || error.Contains("no such object", StringComparison.OrdinalIgnoreCase)
           || error.Contains("does not exist", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, operation "stop" with exit 125 gives "Could not stop persistent sandbox
    /// container (exit 125): …" followed by stderr flattened onto one line.
    /// </summary>
    private static InvalidOperationException Failure(string operation, SandboxProcessResult result)
        => new(
            $"Could not {operation} persistent sandbox container " +
            $"(exit {result.ExitCode}): {SingleLine(result.Stderr)}");

    /// <summary>
    /// For example, "a\r\n  b\n" becomes "a b": lines are trimmed, blank ones dropped, and the rest
    /// joined with spaces.
    /// </summary>
    private static string SingleLine(string value)
        => string.Join(' ', value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static async Task<SandboxProcessResult> RunProcessAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Overwrites these settings on whatever start info the runtime built, because output must
        // be captured for parsing.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = new UTF8Encoding(false);
        startInfo.StandardErrorEncoding = new UTF8Encoding(false);

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException($"Could not start {startInfo.FileName}.");
        }

        // Both streams are read before waiting, so a child that fills a pipe buffer cannot block
        // its own exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        // The linked token fires on whichever comes first, caller cancellation or the 30-second
        // limit.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                // The whole tree is killed so helper processes spawned by the command do not
                // outlive the timeout.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Preserve the command/cancellation failure; the process exit owns this teardown race.
            }

            try
            {
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Do not hide the timeout/cancellation cause behind a secondary kill or wait failure.
            }

            // Rethrows the original cancellation or wait error, so callers see the timeout instead
            // of a kill or wait failure.
            throw;
        }

        // The process has exited here, so awaiting the readers returns its complete output.
        var exitCode = process.ExitCode;
        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        return new SandboxProcessResult(exitCode, stdout, stderr);
    }
}

/// <summary>
/// The exit code plus stdout and stderr text, captured in full, of one finished command.
/// </summary>
internal sealed record SandboxProcessResult(int ExitCode, string Stdout, string Stderr);
