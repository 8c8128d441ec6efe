/*
 * Builds process start descriptions for native rootless Podman on Linux, with gVisor used as the
 * runtime for run commands. Podman itself is the launched program, and its arguments come from
 * PodmanCommandBuilder for run, exec and the lifecycle verbs. IsAvailable requires Linux, then
 * podman, then runsc on PATH, in that order. Each build method resolves podman again and throws
 * SandboxRuntimeUnavailableException when it is missing. BuildNativeOperationStartInfo runs podman
 * with a raw argument list after checking the platform, the working directory and every argument.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Linux container runtime: native rootless Podman + gVisor <c>runsc</c>.
/// The command line crosses every process boundary as an argument list; no
/// shell ever interprets session strings.
/// </summary>
public sealed class LinuxPodmanSandboxRuntime : IContainerSessionIsolationRuntime
{
    /// <summary>
    /// Returns the full path of a program, or null when it is not found.
    /// </summary>
    private readonly Func<string, string?> _resolveOnPath;
    private readonly Func<bool> _isLinux;

    /// <summary>
    /// Default wiring: a scan of PATH and a Linux check.
    /// </summary>
    public LinuxPodmanSandboxRuntime()
        : this(ResolveOnPathDefault, static () => RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
    {
    }

    /// <summary>
    /// Lets a caller substitute the PATH lookup and the platform check.
    /// </summary>
    internal LinuxPodmanSandboxRuntime(Func<string, string?> resolveOnPath, Func<bool> isLinux)
    {
        _resolveOnPath = resolveOnPath;
        _isLinux = isLinux;
    }

    public string Id => "podman-gvisor";

    public bool IsAvailable(out string? unavailableReason)
    {
        if (!_isLinux())
        {
            unavailableReason = "The rootless Podman sandbox runtime is only supported on Linux.";
            return false;
        }

        if (ResolvePodman() is null)
        {
            unavailableReason = "Podman was not found on PATH. Install rootless Podman to use sandbox isolation.";
            return false;
        }

        // Unlike the podman check, which treats only null as missing, a blank result also counts
        // as missing here.
        if (string.IsNullOrWhiteSpace(_resolveOnPath("runsc")))
        {
            unavailableReason = "gVisor runsc was not found on PATH. Install and register runsc with Podman before enabling Linux sandbox isolation.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public ProcessStartInfo BuildStartInfo(SandboxLaunchSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Podman is resolved on each call, so a binary removed after IsAvailable fails here rather
        // than at process start.
        var start = NewStartInfo(ResolvePodman() ?? throw new SandboxRuntimeUnavailableException("Podman was not found on PATH."), spec.WorkspaceHostPath);
        // gVisor is used here, unlike the Lima runtime.
        foreach (var argument in PodmanCommandBuilder.BuildRunArgs(spec, useGvisorRuntime: true))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    public ProcessStartInfo BuildExecStartInfo(SandboxExecSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Exec commands start in HostWorkingDirectory rather than the workspace host path.
        var start = NewStartInfo(ResolvePodman() ?? throw new SandboxRuntimeUnavailableException("Podman was not found on PATH."), spec.HostWorkingDirectory);
        foreach (var argument in PodmanCommandBuilder.BuildExecArgs(spec))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>
    /// Native Podman operation start: the podman binary with the given argument
    /// list, run from an existing absolute host working directory.
    /// </summary>
    internal ProcessStartInfo BuildNativeOperationStartInfo(string cwd, IReadOnlyList<string> args)
    {
        // Checks run in order (platform, cwd, args) before podman is resolved, so bad input raises
        // its own exception even when podman is absent.
        ArgumentNullException.ThrowIfNull(args);
        if (!_isLinux())
            throw new PlatformNotSupportedException("native_podman_operation_linux_only");
        // The cwd must be non-blank, fully qualified and existing; a relative value such as "work"
        // is rejected even if that directory exists under the current directory.
        if (string.IsNullOrWhiteSpace(cwd)
            || !Path.IsPathFullyQualified(cwd)
            || !Directory.Exists(cwd))
            throw new ArgumentException("Native Podman operations require an existing absolute host cwd.", nameof(cwd));
        // Accepts 1 to 256 arguments, each non-null, at most 16 × 1024 = 16384 characters and free
        // of control characters; an empty list, a 257th argument or an argument containing a
        // newline, tab or NUL all throw.
        if (args.Count is < 1 or > 256
            || args.Any(static argument => argument is null
                || argument.Length > 16 * 1024
                || argument.Any(char.IsControl)))
            throw new ArgumentException("Native Podman operation argv is invalid.", nameof(args));
        // GetFullPath normalizes the already absolute cwd, for example turning "/srv/a/../b" into
        // "/srv/b".
        var start = NewStartInfo(ResolvePodman()
            ?? throw new SandboxRuntimeUnavailableException("Podman was not found on PATH."), Path.GetFullPath(cwd));
        // Arguments are appended as given with no verb prepended, so the caller's first argument
        // is the podman subcommand.
        foreach (var argument in args)
            start.ArgumentList.Add(argument);
        return start;
    }

    public ProcessStartInfo BuildInspectStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["inspect", "--format", "{{.State.Running}}|{{.Config.Image}}"]);

    public ProcessStartInfo BuildStartContainerStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["start"]);

    public ProcessStartInfo BuildStopStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["stop", "--time", "10"]);

    public ProcessStartInfo BuildRemoveStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["rm", "--force"]);

    /// <summary>
    /// Same pattern as run: the verb arguments go through BuildLifecycleArgs with the spec, and the
    /// process starts in the workspace host path.
    /// </summary>
    private ProcessStartInfo BuildLifecycleStartInfo(SandboxLaunchSpec spec, params string[] arguments)
    {
        var start = NewStartInfo(ResolvePodman() ?? throw new SandboxRuntimeUnavailableException("Podman was not found on PATH."), spec.WorkspaceHostPath);
        foreach (var argument in PodmanCommandBuilder.BuildLifecycleArgs(spec, arguments))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>
    /// The program is launched directly, without the OS shell and without a window, and callers add
    /// their arguments through ArgumentList.
    /// </summary>
    private static ProcessStartInfo NewStartInfo(string podman, string workingDirectory)
        => new()
        {
            FileName = podman,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };

    private string? ResolvePodman() => _resolveOnPath("podman");

    /// <summary>
    /// Same PATH scan as the Lima runtime: first match wins, bad entries are skipped, and an unset
    /// PATH yields null.
    /// </summary>
    private static string? ResolveOnPathDefault(string program)
    {
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(directory, program);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // Keep probing PATH entries.
            }
        }

        return null;
    }
}
