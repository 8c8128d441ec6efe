using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Windows sandbox runtime: the daemon keeps running natively on Windows, but its sandbox containers
/// are launched through Podman. A native Podman client is used when one is found; otherwise the Podman
/// command runs inside a dedicated WSL2 distro (<see cref="DefaultDistro"/> unless overridden via
/// <see cref="DistroEnvVar"/>). WSL2 exposes the host drives under <c>/mnt/&lt;drive&gt;</c>, so workspace
/// and bind-mount host paths are translated to their WSL2 form. The existing <see cref="PodmanCommandBuilder"/>
/// flags apply unchanged.
/// 
/// The runtime is intentionally inert until the machine exists: <see cref="IsAvailable"/> reports the
/// distro presence so a Windows host with a provisioned distro can be routed to this runtime.
/// </summary>
public sealed class Wsl2PodmanSandboxRuntime : IContainerSessionIsolationRuntime
{
    /// <summary>
    /// Env var naming the WSL distro that fronts Podman. Defaults to <see cref="DefaultDistro"/>, the
    /// dedicated machine-backed distro Podman creates for itself (<c>podman machine init</c>). Point it at a
    /// different distro to reuse a user-managed Podman environment.
    /// </summary>
    public const string DistroEnvVar = "DRAMENEX_SANDBOX_WSL_DISTRO";

    /// <summary>The machine-backed Podman distro created by <c>podman machine init</c> on Windows and macOS.</summary>
    public const string DefaultDistro = "podman-machine-default";

    /// <summary>
    /// Env var that, when set to a truthy value (<c>1</c>/<c>true</c>/<c>yes</c>/<c>on</c>), enables gVisor
    /// and the <see cref="PlatformEnvVar"/> platform flag. Default off: the Windows sandbox is
    /// Podman-without-gVisor, so gVisor stays opt-in.
    /// </summary>
    public const string GvisorEnvVar = "DRAMENEX_SANDBOX_GVISOR";

    /// <summary>
    /// Env var overriding the <c>--runtime-flag platform=&lt;p&gt;</c> value under gVisor. Defaults to
    /// <see cref="DefaultPlatform"/>; an empty value omits the flag entirely.
    /// </summary>
    public const string PlatformEnvVar = "DRAMENEX_SANDBOX_RUNSC_PLATFORM";

    /// <summary>Default <c>--runtime-flag platform=</c> value.</summary>
    public const string DefaultPlatform = "ptrace";

    /// <summary>
    /// <c>wsl</c> client candidates, in preference order: <c>wsl.exe</c>, then the bare <c>wsl</c> name.
    /// </summary>
    internal static readonly string[] WslClients = ["wsl.exe", "wsl"];

    /// <summary>
    /// <c>podman</c> client candidates, in preference order: <c>podman.exe</c> (the standard Windows install), then
    /// the bare <c>podman</c> (a <c>podman.cmd</c> shim, or the name as exposed by some package managers).
    /// </summary>
    private static readonly string[] PodmanClients = ["podman.exe", "podman"];

    private readonly Func<string, string?> _resolveOnPath;
    private readonly Func<bool> _isWindows;
    private readonly Func<IReadOnlyList<string>> _listDistros;
    private readonly string _distro;
    private readonly string _platform;
    private readonly bool _useGvisor;

    /// <summary>
    /// Environment variables are read once, here. Changing them later has no effect on an existing
    /// instance.
    /// </summary>
    public Wsl2PodmanSandboxRuntime()
        : this(ResolveOnPathDefault, OperatingSystem.IsWindows, ResolveDistro(), ResolvePlatform(), ResolveGvisor(), ListWslDistrosDefault)
    {
    }

    internal Wsl2PodmanSandboxRuntime(
        Func<string, string?> resolveOnPath,
        Func<bool> isWindows,
        string distro,
        string platform = DefaultPlatform,
        bool useGvisor = false,
        Func<IReadOnlyList<string>>? listDistros = null)
    {
        _resolveOnPath = resolveOnPath;
        _isWindows = isWindows;
        _distro = distro;
        _platform = platform;
        _useGvisor = useGvisor;
        // With no lister, the distro list is always empty, so IsAvailable and Probe report the
        // distro as unregistered.
        _listDistros = listDistros ?? (() => []);
    }

    public string Id => "wsl2-podman";

    /// <summary>Whether gVisor is enabled for this runtime (default off).</summary>
    public bool GvisorEnabled => _useGvisor;

    /// <summary>The WSL backing distro name (e.g. <c>podman-machine-default</c>).</summary>
    public string Distro => _distro;

    /// <summary>
    /// Windows Explorer/UNC prefix that exposes the rootless user's Podman graph storage: writes here become
    /// the same bytes inside <c>wsl -d &lt;distro&gt;</c>.
    /// </summary>
    public string HostVisibleEnvironmentStorageRoot =>
        "\\\\wsl.localhost\\" + _distro + "\\home\\user\\.local\\share\\dramenex\\execution-environments";

    /// <summary>
    /// This check is cheap and never starts Podman: Windows, then wsl.exe, then the distro
    /// registration. Use Probe to find out whether Podman actually answers.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        if (!_isWindows())
        {
            unavailableReason = "The WSL2 sandbox runtime is only supported on Windows.";
            return false;
        }

        if (ResolveWsl() is null)
        {
            unavailableReason = $"wsl.exe was not found. Install WSL2 (`wsl --install`) to use sandbox isolation on Windows.";
            return false;
        }

        IReadOnlyList<string> distros;
        try
        {
            // The default lister already returns an empty list on failure. The catch covers
            // injected listers that throw.
            distros = _listDistros();
        }
        catch (Exception ex)
        {
            unavailableReason = $"Could not enumerate WSL distributions to verify the sandbox: {ex.Message}";
            return false;
        }

        // Distro names are compared case-insensitively, so "Podman-Machine-Default" matches the
        // default.
        if (!distros.Any(d => string.Equals(d, _distro, StringComparison.OrdinalIgnoreCase)))
        {
            unavailableReason = $"WSL distro '{_distro}' is not registered. Run `podman machine init` (creates the managed Podman VM) to enable sandbox isolation on Windows.";
            return false;
        }

        unavailableReason = null;
        return true;
    }

    public ProcessStartInfo BuildStartInfo(SandboxLaunchSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Validation runs before any client lookup, so a bad spec throws ArgumentException even on
        // a host with no Podman or WSL.
        if (string.IsNullOrWhiteSpace(spec.Image))
        {
            throw new ArgumentException("Sandbox image is required.", nameof(spec));
        }

        if (spec.Command.Count == 0)
        {
            throw new ArgumentException("Command must have at least the executable.", nameof(spec));
        }

        if (string.IsNullOrWhiteSpace(spec.WorkspaceHostPath))
        {
            throw new ArgumentException("Workspace host path is required.", nameof(spec));
        }

        // Only the Podman arguments use the translated paths. The process working directory below
        // still uses the original Windows path from spec.
        var translated = WithHostPathsTranslated(spec);
        // Under gVisor the platform runtime flag is inserted right after the first run argument,
        // so it lands before the image.
        IReadOnlyList<string> baseArgs = PodmanCommandBuilder.BuildRunArgs(
            translated,
            useGvisorRuntime: _useGvisor);

        // Two extra slots for the platform flag pair, which is inserted only under gVisor with a
        // non-empty platform.
        var args = new List<string>(baseArgs.Count + 2);
        for (var i = 0; i < baseArgs.Count; i++)
        {
            args.Add(baseArgs[i]);
            // Inserted after the first token, the run verb, so the flag comes before the image and
            // command. With the default platform, ["run", "--rm", …, image, cmd] becomes ["run",
            // "--runtime-flag", "platform=ptrace", "--rm", …].
            if (i == 0 && _useGvisor && !string.IsNullOrEmpty(_platform))
            {
                args.Add("--runtime-flag");
                args.Add($"platform={_platform}");
            }
        }

        // A native or bundled Podman client always wins; wsl.exe is used only when neither
        // resolves. Both paths receive the same translated arguments.
        var podman = ResolvePodmanClient();
        if (podman is not null)
        {
            return NewPodmanStartInfo(podman, spec.WorkspaceHostPath, args);
        }

        var wsl = ResolveWsl() ?? throw new SandboxRuntimeUnavailableException("Neither podman.exe nor wsl.exe was found; cannot launch the Windows sandbox runtime.");
        var startInfo = NewWslStartInfo(wsl, spec.WorkspaceHostPath);
        // The arguments are quoted into a single sh -c string here, not passed as separate process
        // arguments.
        AddRootlessPodmanCommand(startInfo, _distro, args);
        return startInfo;
    }

    /// <summary>
    /// The exec spec is not path-translated; whatever BuildExecArgs produces reaches Podman
    /// unchanged.
    /// </summary>
    public ProcessStartInfo BuildExecStartInfo(SandboxExecSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var podman = ResolvePodmanClient();
        if (podman is not null)
        {
            return NewPodmanStartInfo(podman, spec.HostWorkingDirectory, PodmanCommandBuilder.BuildExecArgs(spec));
        }

        var wsl = ResolveWsl() ?? throw new SandboxRuntimeUnavailableException("wsl.exe was not found; cannot execute in the Windows (WSL2) sandbox runtime.");
        var startInfo = NewWslStartInfo(wsl, spec.HostWorkingDirectory);
        AddRootlessPodmanCommand(startInfo, _distro, PodmanCommandBuilder.BuildExecArgs(spec));
        return startInfo;
    }

    /// <summary>
    /// Prints "&lt;running&gt;|&lt;image&gt;", e.g. "true|alpine", so the caller can split on the
    /// bar.
    /// </summary>
    public ProcessStartInfo BuildInspectStartInfo(SandboxLaunchSpec spec) =>
        BuildLifecycleStartInfo(spec, ["inspect", "--format", "{{.State.Running}}|{{.Config.Image}}"]);

    public ProcessStartInfo BuildStartContainerStartInfo(SandboxLaunchSpec spec) =>
        BuildLifecycleStartInfo(spec, ["start"]);

    /// <summary>
    /// Podman waits 10 seconds after the stop signal before it forces the container down.
    /// </summary>
    public ProcessStartInfo BuildStopStartInfo(SandboxLaunchSpec spec) =>
        BuildLifecycleStartInfo(spec, ["stop", "--time", "10"]);

    public ProcessStartInfo BuildRemoveStartInfo(SandboxLaunchSpec spec) =>
        BuildLifecycleStartInfo(spec, ["rm", "--force"]);

    /// <summary>
    /// The spec is handed to BuildLifecycleArgs as given, without host-path translation.
    /// </summary>
    private ProcessStartInfo BuildLifecycleStartInfo(SandboxLaunchSpec spec, params string[] arguments)
    {
        var args = PodmanCommandBuilder.BuildLifecycleArgs(spec, arguments);

        var podman = ResolvePodmanClient();
        if (podman is not null)
        {
            return NewPodmanStartInfo(podman, spec.WorkspaceHostPath, args);
        }

        var wsl = ResolveWsl() ?? throw new SandboxRuntimeUnavailableException("Neither podman.exe nor wsl.exe was found; cannot manage the Windows sandbox runtime.");
        var startInfo = NewWslStartInfo(wsl, spec.WorkspaceHostPath);
        AddRootlessPodmanCommand(startInfo, _distro, args);
        return startInfo;
    }

    /// <summary>Builds a native <c>podman.exe</c> invocation without a WSL distro wrapper.</summary>
    private static ProcessStartInfo NewPodmanStartInfo(string podman, string workingDirectory, IEnumerable<string> arguments)
    {
        // ArgumentList passes each token to the process separately, so native arguments need no
        // shell quoting.
        var startInfo = new ProcessStartInfo
        {
            FileName = podman,
            UseShellExecute = false,
            CreateNoWindow = true,
            // A UNC working directory is not passed to the process launch; the system directory is used instead.
            WorkingDirectory = workingDirectory.StartsWith(@"\\", StringComparison.Ordinal)
                ? Environment.SystemDirectory
                : workingDirectory,
        };
        foreach (var arg in arguments)
        {
            startInfo.ArgumentList.Add(arg);
        }

        return startInfo;
    }

    /// <summary>Builds a bare <c>wsl.exe</c> invocation; the Podman command is added by <see cref="AddRootlessPodmanCommand"/>.</summary>
    private static ProcessStartInfo NewWslStartInfo(string wsl, string workingDirectory) =>
        new()
        {
            FileName = wsl,
            UseShellExecute = false,
            CreateNoWindow = true,
            // Do not pass a UNC working directory to Process.Start/CreateProcess — .NET can refuse the launch.
            WorkingDirectory = workingDirectory.StartsWith(@"\\", StringComparison.Ordinal)
                ? Environment.SystemDirectory
                : workingDirectory,
        };

    /// <summary>
    /// Runs <c>podman --version</c> inside <see cref="Distro"/> through WSL and reports whether the local
    /// Podman runtime responds within <paramref name="timeout"/>. Used to detect a Podman Machine that is
    /// provisioned but not started.
    /// </summary>
    public SandboxPreflight Probe(TimeSpan? timeout = null)
    {
        // If no timeout is given, Podman gets 8 seconds to answer.
        var budget = timeout ?? TimeSpan.FromSeconds(8);
        if (!_isWindows())
        {
            return new SandboxPreflight(false, false, false, _useGvisor, _distro, "The WSL2 sandbox runtime is only supported on Windows.");
        }

        var wsl = ResolveWsl();
        if (wsl is null)
        {
            return new SandboxPreflight(false, false, false, _useGvisor, _distro, "wsl.exe was not found. Install WSL2 (`wsl --install`).");
        }

        IReadOnlyList<string> distros;
        try
        {
            distros = _listDistros();
        }
        catch (Exception ex)
        {
            // WslPresent is true here because wsl.exe already resolved above. Only the distro
            // check failed.
            return new SandboxPreflight(true, false, false, _useGvisor, _distro, $"Could not enumerate WSL distributions: {ex.Message}");
        }

        if (!distros.Any(d => string.Equals(d, _distro, StringComparison.OrdinalIgnoreCase)))
        {
            return new SandboxPreflight(true, false, false, _useGvisor, _distro, $"WSL distro '{_distro}' is not registered. Run `podman machine init`.");
        }

        var (podmanResponds, detail) = ProbePodman(wsl, budget);
        return new SandboxPreflight(
            WslPresent: true,
            DistroPresent: true,
            PodmanResponds: podmanResponds,
            GvisorEnabled: _useGvisor,
            Distro: _distro,
            Detail: podmanResponds ? null : detail);
    }

    private (bool Responds, string? Detail) ProbePodman(string wsl, TimeSpan budget)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = wsl,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            AddRootlessPodmanCommand(startInfo, _distro, ["--version"]);

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return (false, $"Failed to start Podman in distro '{_distro}'.");
            }

            // The budget becomes whole milliseconds, e.g. 8 s becomes 8000. A timeout is reported
            // as a failure, not as an exception.
            if (!process.WaitForExit((int)budget.TotalMilliseconds))
            {
                // wsl.exe spawns the distro-side shell and Podman, so the whole tree is killed,
                // not just the wsl process.
                try { process.Kill(entireProcessTree: true); } catch { /* best effort */ }
                return (false, $"'podman --version' timed out in distro '{_distro}'.");
            }

            if (process.ExitCode != 0)
            {
                // Stderr is read only after exit, and only on failure, so that the failure message
                // can include it.
                var err = process.StandardError.ReadToEnd().Trim();
                return (false, $"'podman --version' exited {process.ExitCode} in distro '{_distro}': {err}");
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed start, becomes a non-responding result carrying
            // the exception message.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Translates a Windows host path to its WSL2-visible form. <c>C:\work\repo</c> becomes
    /// <c>/mnt/c/work/repo</c>; <c>\\wsl.localhost\&lt;distro&gt;\…</c> and <c>\\wsl$\&lt;distro&gt;\…</c> become
    /// the inner Linux path; POSIX and other paths only get their backslashes turned into forward slashes.
    /// </summary>
    internal static string ToWslPath(string windowsPath)
    {
        // Surrounding whitespace is dropped first. An empty or blank input returns the empty
        // string.
        var path = windowsPath.Trim();
        if (path.Length == 0)
        {
            return path;
        }

        // Direct WSL2 network-share paths, e.g. \\wsl.localhost\<distro>\... or \\wsl$\<distro>\...,
        // map to the path inside the distro.
        var unc = Regex.Match(path, @"^[\\/]{2}(?:wsl\.localhost|wsl\$)[\\/][^\\/]+[\\/](.*)$", RegexOptions.IgnoreCase);
        if (unc.Success)
        {
            return "/" + unc.Groups[1].Value.Replace('\\', '/').TrimStart('/');
        }

        // Paths that are already POSIX pass through, with only backslashes normalised.
        if (path[0] == '/')
        {
            return path.Replace('\\', '/');
        }

        // The drive letter is lowercased. "C:\" has an empty rest and maps to "/mnt/c" with no
        // trailing slash.
        var driveMatch = Regex.Match(path, @"^([A-Za-z]):[\\/](.*)$");
        if (driveMatch.Success)
        {
            var drive = char.ToLowerInvariant(driveMatch.Groups[1].Value[0]);
            var rest = driveMatch.Groups[2].Value.Replace('\\', '/');
            return rest.Length == 0 ? $"/mnt/{drive}" : $"/mnt/{drive}/{rest}";
        }

        // A bare "C:" also maps to /mnt/c. A drive-relative "C:foo" matches neither pattern and
        // falls through unchanged.
        var rootMatch = Regex.Match(path, @"^([A-Za-z]):$");
        if (rootMatch.Success)
        {
            return $"/mnt/{char.ToLowerInvariant(rootMatch.Groups[1].Value[0])}";
        }

        // Relative or other paths: best-effort forward-slash normalisation.
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// Every property must be copied by hand. Any property not listed here takes its default value
    /// in the copy.
    /// </summary>
    private static SandboxLaunchSpec WithHostPathsTranslated(SandboxLaunchSpec spec) =>
        new()
        {
            Image = spec.Image,
            Command = spec.Command,
            WorkspaceHostPath = ToWslPath(spec.WorkspaceHostPath),
            WorkspaceMountTarget = spec.WorkspaceMountTarget,
            WorkingDirectory = spec.WorkingDirectory,
            Environment = spec.Environment,
            AdditionalMounts = spec.AdditionalMounts
                .Select(mount => mount with { HostPath = ToWslPath(mount.HostPath) })
                .ToArray(),
            Network = spec.Network,
            DropPrivileges = spec.DropPrivileges,
            RunAsUser = spec.RunAsUser,
            AutoRemove = spec.AutoRemove,
            Detached = spec.Detached,
            Interactive = spec.Interactive,
            AllocateTty = spec.AllocateTty,
            Label = spec.Label,
        };

    /// <summary>
    /// Uses the injected resolver, unlike FindWslExecutable, which is static and always uses the
    /// default one.
    /// </summary>
    private string? ResolveWsl()
    {
        foreach (var candidate in WslClients)
        {
            var resolved = _resolveOnPath(candidate);
            if (!string.IsNullOrEmpty(resolved))
            {
                return resolved;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves the Podman client to launch directly. Prefers the bundled <c>runtime/podman/podman.exe</c>
    /// beside the daemon binary, then falls back to host <c>podman.exe</c> / bare <c>podman</c>. Returns
    /// <c>null</c> when neither exists (which signals the <c>wsl.exe</c> fallback).
    /// </summary>
    private string? ResolvePodmanClient()
    {
        // 1) Podman client bundled beside the daemon binary (<app>/runtime/podman/podman.exe); checked before any
        //    PATH client so the bundled one wins.
        try
        {
            // The path is relative to the daemon's base directory, not the current directory.
            var bundled = Path.Combine(AppContext.BaseDirectory, "runtime/podman/podman.exe");
            if (File.Exists(bundled))
            {
                return bundled;
            }
        }
        catch
        {
            // A failing path query must not break resolution; fall through to PATH discovery.
        }

        // 2) Host Podman on PATH, podman.exe before podman.
        foreach (var candidate in PodmanClients)
        {
            var resolved = _resolveOnPath(candidate);
            if (!string.IsNullOrEmpty(resolved))
            {
                return resolved;
            }
        }

        return null;
    }

    /// <summary>
    /// A blank or whitespace-only value falls back to the default distro. Other values are trimmed.
    /// </summary>
    private static string ResolveDistro()
    {
        var configured = Environment.GetEnvironmentVariable(DistroEnvVar);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        return DefaultDistro;
    }

    /// <summary>
    /// Unset gives "ptrace". A set but empty or whitespace-only value trims to "", which suppresses
    /// the flag. This differs from the distro, where blank means default.
    /// </summary>
    private static string ResolvePlatform()
    {
        var configured = Environment.GetEnvironmentVariable(PlatformEnvVar);
        if (configured is not null)
        {
            // An explicit empty value omits the --runtime-flag platform= entirely; otherwise the trimmed
            // caller-supplied value wins.
            return configured.Trim();
        }

        return DefaultPlatform;
    }

    private static bool ResolveGvisor()
    {
        var configured = Environment.GetEnvironmentVariable(GvisorEnvVar);
        if (string.IsNullOrWhiteSpace(configured))
        {
            return false;
        }

        // Matching is case-insensitive, so "TRUE" enables gVisor. Any other value, e.g. "2" or
        // "enabled", leaves it off.
        var normalised = configured.Trim().ToLowerInvariant();
        return normalised is "1" or "true" or "yes" or "on";
    }

    /// <summary>
    /// Enumerates installed WSL distro names (<c>wsl.exe --list --quiet</c>). WSL emits UTF-16LE, so the
    /// output is read with <see cref="Encoding.Unicode"/> and <c>\r\n</c>/<c>\0</c> artifacts are stripped.
    /// Returns an empty list on any failure so callers treat it as "no distros".
    /// </summary>
    internal static IReadOnlyList<string> ListWslDistrosDefault()
    {
        // No wsl.exe gives an empty list, which callers report as the distro being unregistered.
        var wsl = FindWslExecutable();
        if (wsl is null)
        {
            return [];
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = wsl,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.Unicode,
            };
            // `--list` (distros only) with `--quiet` (names only, no header/parentheticals), one per line.
            startInfo.ArgumentList.Add("--list");
            startInfo.ArgumentList.Add("--quiet");

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return [];
            }

            // Stdout is drained asynchronously so that a full pipe cannot stall wsl.exe. Both the
            // exit and the end of output are each limited to 5000 ms.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(milliseconds: 5000) || !outputTask.Wait(millisecondsTimeout: 5000))
            {
                try { process.Kill(entireProcessTree: true); } catch { /* best effort */ }
                return [];
            }

            var output = outputTask.Result;

            // Splitting on both CR and LF with empty entries removed handles CRLF. Stray NULs left
            // over from UTF-16 output are trimmed per line.
            return output
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim().Trim('\0'))
                .Where(line => line.Length > 0)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Builds <c>wsl -d &lt;distro&gt; --user root -- sh -c '&lt;bootstrap&gt; podman …'</c>: the
    /// <see cref="RootlessPodmanBootstrapScript"/> prepares the rootless runtime directory as root, then drops
    /// to uid/gid 1000 and execs Podman. Each Podman argument is single-quoted for the shell.
    /// </summary>
    internal static void AddRootlessPodmanCommand(ProcessStartInfo startInfo, string distro, IEnumerable<string> podmanArguments)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(distro);
        ArgumentNullException.ThrowIfNull(podmanArguments);

        // Only the Podman arguments are quoted. The bootstrap script and the /usr/sbin/podman path
        // go into the shell line as is.
        var sh = new StringBuilder(RootlessPodmanBootstrapScript);
        foreach (var argument in podmanArguments)
        {
            sh.Append(' ').Append(QuoteForPosixShell(argument));
        }

        startInfo.ArgumentList.Add("-d");
        startInfo.ArgumentList.Add(distro);
        // Root is required because install -o 1000 and setpriv only work as root. The script then
        // drops to uid 1000 before Podman runs.
        startInfo.ArgumentList.Add("--user");
        startInfo.ArgumentList.Add("root");
        // "--" ends wsl.exe's own options, so "sh -c <script>" runs inside the distro.
        startInfo.ArgumentList.Add("--");
        startInfo.ArgumentList.Add("sh");
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(sh.ToString());
    }

    /// <summary>
    /// Creates /run/user/1000 (0700, owned by uid/gid 1000) before dropping privileges so rootless Podman's
    /// <c>XDG_RUNTIME_DIR</c> exists with the expected mode, and sets HOME/USER/LOGNAME explicitly before
    /// exec'ing Podman as uid 1000.
    /// </summary>
    internal const string RootlessPodmanBootstrapScript =
        "install -d -m 0700 -o 1000 -g 1000 /run/user/1000 && "
        + "exec /usr/sbin/setpriv --reuid=1000 --regid=1000 --init-groups "
        + "env HOME=/home/user USER=user LOGNAME=user XDG_RUNTIME_DIR=/run/user/1000 /usr/sbin/podman";

    /// <summary>
    /// POSIX single-quote escape: close, emit <c>'"'"'</c>, reopen.
    /// </summary>
    internal static string QuoteForPosixShell(string value) => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    /// <summary>Locates <c>wsl.exe</c> on the current <c>PATH</c>, or <c>null</c> when WSL is not installed.</summary>
    internal static string? FindWslExecutable()
    {
        foreach (var candidate in WslClients)
        {
            var resolved = ResolveOnPathDefault(candidate);
            if (!string.IsNullOrEmpty(resolved))
            {
                return resolved;
            }
        }

        return null;
    }

    private static string? ResolveOnPathDefault(string program)
    {
        // Prefer <System32>\<program>.exe so a scrubbed PATH cannot hide it.
        try
        {
            // System32 is tried first, with ".exe" appended when missing, so "wsl" resolves to
            // System32\wsl.exe even with an empty PATH.
            var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (!string.IsNullOrEmpty(system32))
            {
                var exeName = program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? program
                    : program + ".exe";
                var system32Candidate = Path.Combine(system32, exeName);
                if (File.Exists(system32Candidate))
                {
                    return system32Candidate;
                }
            }
        }
        catch
        {
            // Fall through to PATH.
        }

        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVariable))
        {
            return null;
        }

        // Each directory is tried with the exact name, then with ".exe" added, in PATH order. The
        // first hit wins.
        foreach (var dir in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, program);
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                // Names that already end in .exe are not given a second ".exe".
                if (!program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    var exeCandidate = Path.Combine(dir, program + ".exe");
                    if (File.Exists(exeCandidate))
                    {
                        return exeCandidate;
                    }
                }
            }
            catch
            {
                // Invalid PATH entries (quotes, control chars) — skip.
            }
        }

        return null;
    }
}

/// <summary>
/// Result of the WSL/Podman preflight, so the UI can render a precise state of the sandbox setup.
/// </summary>
/// <param name="WslPresent"><c>true</c> when <c>wsl.exe</c> resolves.</param>
/// <param name="DistroPresent"><c>true</c> when the configured distro (e.g. <c>podman-machine-default</c>) is registered.</param>
/// <param name="PodmanResponds"><c>true</c> only when <c>podman --version</c> exits 0 within its probe window.</param>
/// <param name="GvisorEnabled">Mirrors <see cref="Wsl2PodmanSandboxRuntime.GvisorEnabled"/>; surfaced so the UI confirms the sandbox posture.</param>
/// <param name="Distro">The configured WSL distro the probe targeted (for diagnostics).</param>
/// <param name="Detail">Operator-targeted detail string from the failing rung; <c>null</c> when <paramref name="PodmanResponds"/> is true.</param>
public sealed record SandboxPreflight(
    bool WslPresent,
    bool DistroPresent,
    bool PodmanResponds,
    bool GvisorEnabled,
    string Distro,
    string? Detail)
{
    /// <summary>
    /// True only when every rung of the ladder is green.
    /// </summary>
    public bool Ready => WslPresent && DistroPresent && PodmanResponds;
}
