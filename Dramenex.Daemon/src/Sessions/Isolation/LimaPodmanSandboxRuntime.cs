/*
 * Builds process start descriptions that run Podman inside a Lima Linux VM on macOS, by launching
 * limactl with "shell", the fixed machine name, "--" and "podman", followed by Podman arguments
 * from PodmanCommandBuilder. IsAvailable checks the platform first and then whether limactl is on
 * PATH. Each build method resolves limactl again and throws SandboxRuntimeUnavailableException
 * when it is missing. The run command writes the prefix inline, while exec and the lifecycle
 * commands (inspect, start, stop, remove) get it from NewLimaStartInfo; both produce the same
 * prefix.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Thrown when a sandbox runtime cannot start a session (missing binary, unsupported platform).
/// </summary>
public sealed class SandboxRuntimeUnavailableException : Exception
{
    public SandboxRuntimeUnavailableException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// macOS container runtime: a Linux VM (Lima, a <c>limactl shell</c> entry) hosts
/// Podman. The command line crosses <c>limactl shell</c> as an argument list —
/// no host shell ever interprets session strings.
/// </summary>
public sealed class LimaPodmanSandboxRuntime : IContainerSessionIsolationRuntime
{
    /// <summary>
    /// Passed after "shell" on every command as the name of the Lima instance, so it must match the
    /// VM that limactl knows.
    /// </summary>
    public const string MachineName = "dramenex-sandbox";

    /// <summary>
    /// Returns the full path of a program, or null when it is not found.
    /// </summary>
    private readonly Func<string, string?> _resolveOnPath;
    private readonly Func<bool> _isMacOs;

    /// <summary>
    /// Default wiring: a scan of PATH and a macOS check.
    /// </summary>
    public LimaPodmanSandboxRuntime()
        : this(ResolveOnPath, static () => RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
    {
    }

    /// <summary>
    /// Lets a caller substitute the PATH lookup and the platform check.
    /// </summary>
    internal LimaPodmanSandboxRuntime(Func<string, string?> resolveOnPath, Func<bool> isMacOs)
    {
        _resolveOnPath = resolveOnPath;
        _isMacOs = isMacOs;
    }

    public string Id => "podman-lima";

    /// <summary>
    /// The platform is checked first, so off macOS the reason names the platform even when limactl
    /// exists; unavailableReason is null only when the method returns true.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        if (!_isMacOs())
        {
            unavailableReason = "Lima sandboxing is only supported on macOS.";
            return false;
        }

        if (_resolveOnPath("limactl") is null)
        {
            unavailableReason = "limactl was not found. Install Lima to create Dramenex sandboxes on this Mac.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public ProcessStartInfo BuildStartInfo(SandboxLaunchSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // limactl is looked up again on each build rather than cached, so a PATH change after
        // IsAvailable is seen, and a missing binary surfaces here as an exception.
        var limactl = _resolveOnPath("limactl")
            ?? throw new SandboxRuntimeUnavailableException("limactl was not found.");

        // The limactl process starts in the workspace host directory; the shell is not used, so
        // arguments are not reparsed on the host.
        var start = new ProcessStartInfo
        {
            FileName = limactl,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = spec.WorkspaceHostPath
        };
        // The order is fixed: "shell", the machine, then "--" to end limactl's own options, then
        // "podman" as the command run inside the VM.
        start.ArgumentList.Add("shell");
        start.ArgumentList.Add(MachineName);
        start.ArgumentList.Add("--");
        start.ArgumentList.Add("podman");
        // No gVisor runtime here, unlike the Linux runtime; the run arguments differ between the
        // two.
        foreach (var argument in PodmanCommandBuilder.BuildRunArgs(spec, useGvisorRuntime: false))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>
    /// Exec commands start in the spec's HostWorkingDirectory, not WorkspaceHostPath as run and
    /// lifecycle commands do.
    /// </summary>
    public ProcessStartInfo BuildExecStartInfo(SandboxExecSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Nested path (limactl shell -> podman exec); the argument vector is passed
        // through limactl as a list.
        var start = NewLimaStartInfo(spec.HostWorkingDirectory);
        foreach (var argument in PodmanCommandBuilder.BuildExecArgs(spec))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>
    /// The format template makes podman print the running flag and the image name joined by "|",
    /// such as "true" then "|" then the image.
    /// </summary>
    public ProcessStartInfo BuildInspectStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["inspect", "--format", "{{.State.Running}}|{{.Config.Image}}"]);

    public ProcessStartInfo BuildStartContainerStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["start"]);

    /// <summary>
    /// "--time 10" gives the container 10 seconds to stop before podman kills it.
    /// </summary>
    public ProcessStartInfo BuildStopStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["stop", "--time", "10"]);

    /// <summary>
    /// "--force" removes the container even while it is running.
    /// </summary>
    public ProcessStartInfo BuildRemoveStartInfo(SandboxLaunchSpec spec)
        => BuildLifecycleStartInfo(spec, ["rm", "--force"]);

    /// <summary>
    /// Sends the verb arguments through PodmanCommandBuilder.BuildLifecycleArgs together with the
    /// spec, and appends the result after the limactl prefix.
    /// </summary>
    private ProcessStartInfo BuildLifecycleStartInfo(SandboxLaunchSpec spec, params string[] arguments)
    {
        var start = NewLimaStartInfo(spec.WorkspaceHostPath);
        foreach (var argument in PodmanCommandBuilder.BuildLifecycleArgs(spec, arguments))
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>
    /// Builds "limactl shell dramenex-sandbox -- podman"; callers append podman's own arguments.
    /// </summary>
    private ProcessStartInfo NewLimaStartInfo(string workingDirectory)
    {
        var limactl = _resolveOnPath("limactl")
            ?? throw new SandboxRuntimeUnavailableException("limactl was not found.");
        return new ProcessStartInfo
        {
            FileName = limactl,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
            ArgumentList = { "shell", MachineName, "--", "podman" }
        };
    }

    /// <summary>
    /// Splits PATH on the platform separator, drops empty entries and returns the first directory
    /// holding a file with that name; an unset PATH gives null, and an entry that makes
    /// Path.Combine or File.Exists throw is skipped.
    /// </summary>
    private static string? ResolveOnPath(string program)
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
