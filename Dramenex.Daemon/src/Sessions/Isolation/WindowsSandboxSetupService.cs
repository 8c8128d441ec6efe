/*
 * Checks and prepares a Windows container runtime made of a bundled Podman executable and a WSL
 * distro, then proves the sandbox image works by running a locked-down container. Inspect turns a
 * preflight snapshot into a status. PrepareAsync runs behind a process-wide gate: it checks
 * prerequisites, launches an elevated WSL install when the VirtualMachinePlatform feature is not
 * installed, initializes or starts the Podman machine, pulls the image if it is absent, and
 * finishes with VerifyAsync. Every external command goes through an injectable runner that
 * captures output and enforces a timeout. Each result pairs a status snapshot with a user-facing
 * message.
 */
using System.Diagnostics;

namespace Dramenex.Daemon.Sessions.Isolation;

public sealed class WindowsSandboxSetupService
{
    /// <summary>
    /// Static, so it is shared by every instance; only one PrepareAsync runs at a time in the
    /// process, while Inspect and VerifyAsync never take it.
    /// </summary>
    private static readonly SemaphoreSlim SetupGate = new(1, 1);

    /// <summary>
    /// Each dependency is a delegate or interface so tests can replace OS detection, paths, probing
    /// and process launch.
    /// </summary>
    private readonly Func<bool> _isWindows;
    private readonly Func<string> _baseDirectory;
    private readonly Func<SandboxPreflight> _preflight;
    private readonly Func<string> _resolveWsl;
    private readonly IWindowsSandboxProcessRunner _processRunner;
    /// <summary>
    /// Used only to start the elevated WSL installer; a null return means no process was started.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process?> _elevatedLauncher;

    /// <summary>
    /// Matches the path that ResolveBundledPodmanPath builds from separate segments under the base
    /// directory.
    /// </summary>
    public const string BundledPodmanRelativePath = "runtime/podman/podman.exe";

    /// <summary>
    /// Production wiring: each preflight call builds a fresh runtime and probes it, and elevation
    /// goes through Process.Start.
    /// </summary>
    public WindowsSandboxSetupService()
        : this(
            () => OperatingSystem.IsWindows(),
            () => AppContext.BaseDirectory,
            () => new Wsl2PodmanSandboxRuntime().Probe(),
            Wsl2PodmanSandboxRuntime.FindWslExecutable,
            new WindowsSandboxProcessRunner(),
            startInfo => Process.Start(startInfo))
    {
    }

    /// <summary>
    /// Every dependency is required; passing null throws ArgumentNullException.
    /// </summary>
    internal WindowsSandboxSetupService(
        Func<bool> isWindows,
        Func<string> baseDirectory,
        Func<SandboxPreflight> preflight,
        Func<string> resolveWsl,
        IWindowsSandboxProcessRunner processRunner,
        Func<ProcessStartInfo, Process?> elevatedLauncher)
    {
        _isWindows = isWindows ?? throw new ArgumentNullException(nameof(isWindows));
        _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
        _preflight = preflight ?? throw new ArgumentNullException(nameof(preflight));
        _resolveWsl = resolveWsl ?? throw new ArgumentNullException(nameof(resolveWsl));
        _processRunner = processRunner ?? throw new ArgumentNullException(nameof(processRunner));
        _elevatedLauncher = elevatedLauncher ?? throw new ArgumentNullException(nameof(elevatedLauncher));
    }

    /// <summary>Inspects the Windows container runtime without changing machine state.</summary>
    public WindowsSandboxSetupStatus Inspect()
    {
        // Returns early off Windows, so the preflight probe never runs there.
        if (!_isWindows())
        {
            return WindowsSandboxSetupStatus.Unsupported;
        }
        return Inspect(_preflight());
    }

    /// <summary>Classifies an existing preflight snapshot for the setup workflow.</summary>
    public WindowsSandboxSetupStatus Inspect(SandboxPreflight preflight)
    {
        ArgumentNullException.ThrowIfNull(preflight);

        // Repeated so that a caller passing its own snapshot still gets Unsupported off Windows.
        if (!_isWindows())
        {
            return WindowsSandboxSetupStatus.Unsupported;
        }

        var bundledPresent = File.Exists(ResolveBundledPodmanPath());
        // Ready gives no detail. A missing bundled Podman wins over every other case. With Podman
        // present, an absent WSL gets its own message; otherwise the preflight's detail or a
        // generic line is used.
        var detail = preflight.Ready
            ? null
            : bundledPresent
                ? preflight.WslPresent ? preflight.Detail ?? "The Windows container runtime still needs setup." : "Windows Subsystem for Linux needs to be installed before Dramenex can prepare the container runtime."
                : "Dramenex's private Podman runtime is missing. Reinstall Dramenex Code before enabling container isolation.";
        // For example, Ready false with Podman present gives CanSetUp true even when WSL is
        // missing, because PrepareAsync can launch the installer.
        return new WindowsSandboxSetupStatus(
            Supported: true,
            Ready: preflight.Ready,
            CanSetUp: !preflight.Ready && bundledPresent,
            BundledPodmanPresent: bundledPresent,
            Detail: detail);
    }

    public async Task<WindowsSandboxSetupResult> VerifyAsync(CancellationToken cancellationToken)
    {
        var status = Inspect();
        if (!status.Supported || !status.Ready)
        {
            return WindowsSandboxSetupResult.Failed(status, status.Detail ?? "The container runtime is not ready.");
        }

        var wslPath = _resolveWsl();
        if (string.IsNullOrEmpty(wslPath))
        {
            return WindowsSandboxSetupResult.Failed(status, "Windows could not locate the WSL launcher.");
        }

        // A second probe, separate from the one Inspect ran, supplies the distro for the container
        // command.
        var preflight = _preflight();
        var imageRef = SandboxImageRef.ResolveCodeImage();
        // --pull=never makes a missing image fail instead of downloading it. The script chains its
        // checks with &&, so the marker prints only when every check passes.
        var result = await RunWslPodmanAsync(
                wslPath,
                preflight,
                ["run", "--rm", "--pull=never", "--read-only", "--cap-drop", "ALL", "--security-opt", "no-new-privileges", "--user", "65534:65534", imageRef, "sh", "-lc", "dramenex-agent-tools --check && command -v Xvfb >/dev/null && command -v dramenex-sandbox-shell >/dev/null && test -x /dramenex/dramenex && printf dramenex-sandbox-ready"],
                TimeSpan.FromMinutes(2),
                cancellationToken)
            .ConfigureAwait(false);
        // Both a zero exit and the marker are required: exit 0 without the marker reports a failed
        // startup check, while a nonzero exit or a timeout reports that the image did not start.
        if (!result.Succeeded || !result.StandardOutput.Contains("dramenex-sandbox-ready", StringComparison.Ordinal))
        {
            var detail = result.Succeeded
                ? "Dramenex's container image did not pass its startup check."
                : "Dramenex's container image did not start. " + result.FailureDetail;
            return WindowsSandboxSetupResult.Failed(status, detail);
        }

        return WindowsSandboxSetupResult.Succeeded(status, "Container image is ready.");
    }

    public async Task<WindowsSandboxSetupResult> PrepareAsync(CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // Release is not called for a gate that was never acquired.
        await SetupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var before = Inspect();
            if (!before.Supported)
            {
                return WindowsSandboxSetupResult.Failed(before, "Container setup from this screen is available on Windows only.");
            }
            // An already-ready runtime continues even without the bundled Podman, because the
            // host-side Podman commands run only when not ready.
            if (!before.Ready && !before.BundledPodmanPresent)
            {
                return WindowsSandboxSetupResult.Failed(before, before.Detail ?? "Dramenex's private Podman runtime is unavailable.");
            }

            var wslPath = _resolveWsl();
            if (string.IsNullOrEmpty(wslPath))
            {
                return WindowsSandboxSetupResult.Failed(before, "Windows could not locate the WSL launcher.");
            }
            // The feature check runs only when not ready; if it fails, setup stops here with a
            // restart or failure result from the installer launch.
            if (!before.Ready && !await IsWslOperationalAsync(cancellationToken).ConfigureAwait(false))
            {
                return LaunchWslInstaller(before, wslPath);
            }
            if (!before.Ready)
            {
                // A fresh probe decides between creating the machine, which may take up to ten
                // minutes, and starting an existing one.
                if (!_preflight().DistroPresent)
                {
                    var initialized = await RunPodmanAsync([
                            "machine", "init", "--now",
                        ],
                        TimeSpan.FromMinutes(10),
                        cancellationToken).ConfigureAwait(false);
                    if (!initialized.Succeeded)
                    {
                        return WindowsSandboxSetupResult.Failed(
                            Inspect(),
                            "Dramenex could not initialize its Podman machine. " + initialized.FailureDetail);
                    }
                }
                else
                {
                    // The start result is discarded; readiness is judged by the probe that
                    // follows.
                    _ = await RunPodmanAsync(["machine", "start"], TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
                }
            }

            // This snapshot is reused to pick the distro for the image commands below.
            var readyProbe = _preflight();
            var ready = Inspect(readyProbe);
            if (!ready.Ready)
            {
                return WindowsSandboxSetupResult.Failed(ready, ready.Detail ?? "Podman did not become ready inside the managed WSL machine.");
            }

            var image = SandboxImageRef.ResolveCodeImage();
            var exists = await RunWslPodmanAsync(wslPath, readyProbe, ["image", "exists", image], TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            // A nonzero exit or timeout from "image exists" is treated as a missing image and
            // triggers a pull.
            var downloaded = !exists.Succeeded;
            if (downloaded)
            {
                var pulled = await RunWslPodmanAsync(wslPath, readyProbe, ["pull", image], TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
                if (!pulled.Succeeded)
                {
                    return WindowsSandboxSetupResult.Failed(ready, "Dramenex could not download the container image. " + pulled.FailureDetail);
                }
            }

            // VerifyAsync inspects and probes again; on success only the message changes to
            // mention the download, and a failure is returned unchanged.
            var verified = await VerifyAsync(cancellationToken).ConfigureAwait(false);
            return verified.Success
                ? WindowsSandboxSetupResult.Succeeded(verified.Status, downloaded ? "Container image downloaded and verified." : "Container image verified.")
                : verified;
        }
        finally
        {
            SetupGate.Release();
        }
    }

    private WindowsSandboxSetupResult LaunchWslInstaller(WindowsSandboxSetupStatus before, string wslPath)
    {
        try
        {
            // The runas verb needs UseShellExecute; the process is disposed without waiting
            // because the install goes on after this method returns.
            var startInfo = new ProcessStartInfo
            {
                FileName = string.IsNullOrEmpty(wslPath) ? "wsl.exe" : wslPath,
                Arguments = "--install --no-distribution",
                UseShellExecute = true,
                Verb = "runas",
            };
            var process = _elevatedLauncher(startInfo);
            if (process is null)
            {
                return WindowsSandboxSetupResult.Failed(before, "Windows did not start the WSL installer.");
            }

            process.Dispose();
            return WindowsSandboxSetupResult.RestartRequired(
                before,
                "Windows is enabling WSL2. Restart Windows, reopen Dramenex Code, then select Set up container again.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Win32Exception covers cases such as a declined elevation prompt.
            return WindowsSandboxSetupResult.Failed(before, "Windows could not start the WSL installer: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns true only when PowerShell exits 0, which the script does only if the
    /// VirtualMachinePlatform feature exists with InstallState equal to 1; a start failure or a
    /// 20-second timeout also gives false.
    /// </summary>
    private async Task<bool> IsWslOperationalAsync(CancellationToken cancellationToken)
    {
        var result = await _processRunner.RunAsync(
                StartInfo("powershell.exe", ["-NoProfile", "-NonInteractive", "-Command", "$feature = Get-CimInstance Win32_OptionalFeature -Filter \"Name='VirtualMachinePlatform'\"; if ($null -ne $feature -and $feature.InstallState -eq 1) { exit 0 } else { exit 1 }"]),
                TimeSpan.FromSeconds(20),
                cancellationToken)
            .ConfigureAwait(false);
        return result.Succeeded;
    }

    /// <summary>
    /// Runs the bundled podman.exe directly on the Windows host.
    /// </summary>
    private Task<WindowsSandboxProcessResult> RunPodmanAsync(
        IReadOnlyList<string> args,
        TimeSpan timeout,
        CancellationToken cancellationToken)
        => _processRunner.RunAsync(StartInfo(ResolveBundledPodmanPath(), args), timeout, cancellationToken);

    /// <summary>
    /// Starts from an empty argument list; Wsl2PodmanSandboxRuntime.AddRootlessPodmanCommand adds
    /// the distro and the Podman arguments to the same start info.
    /// </summary>
    private Task<WindowsSandboxProcessResult> RunWslPodmanAsync(
        string wslPath,
        SandboxPreflight preflight,
        IReadOnlyList<string> podmanArgs,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var startInfo = StartInfo(wslPath, []);
        Wsl2PodmanSandboxRuntime.AddRootlessPodmanCommand(startInfo, preflight.Distro, podmanArgs);
        return _processRunner.RunAsync(startInfo, timeout, cancellationToken);
    }

    /// <summary>
    /// The base directory delegate is evaluated on every call, not cached.
    /// </summary>
    private string ResolveBundledPodmanPath()
        => Path.Combine(_baseDirectory(), "runtime", "podman", "podman.exe");

    /// <summary>
    /// ArgumentList passes each argument as-is, so the shell script with spaces stays a single
    /// argument; no shell and no window are used.
    /// </summary>
    private static ProcessStartInfo StartInfo(string fileName, IEnumerable<string> args)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        return startInfo;
    }
}

/// <summary>
/// Snapshot from Inspect; Detail is null only when the runtime is ready.
/// </summary>
public sealed record WindowsSandboxSetupStatus(
    bool Supported,
    bool Ready,
    bool CanSetUp,
    bool BundledPodmanPresent,
    string? Detail)
{
    public static WindowsSandboxSetupStatus Unsupported { get; } = new(
        Supported: false,
        Ready: false,
        CanSetUp: false,
        BundledPodmanPresent: false,
        Detail: "Windows container setup is unavailable on this operating system.");
}

/// <summary>
/// Only RestartRequired sets RequiresRestart, and it always sets Success to false.
/// </summary>
public sealed record WindowsSandboxSetupResult(
    bool Success,
    bool RequiresRestart,
    WindowsSandboxSetupStatus Status,
    string Detail)
{
    public static WindowsSandboxSetupResult Succeeded(WindowsSandboxSetupStatus status, string detail)
        => new(true, false, status, detail);

    public static WindowsSandboxSetupResult RestartRequired(WindowsSandboxSetupStatus status, string detail)
        => new(false, true, status, detail);

    public static WindowsSandboxSetupResult Failed(WindowsSandboxSetupStatus status, string detail)
        => new(false, false, status, detail);
}

internal sealed record WindowsSandboxProcessResult(
    int ExitCode,
    bool TimedOut,
    string StandardOutput,
    string StandardError)
{
    /// <summary>
    /// A timeout counts as failure even though the exit code is ignored in that case.
    /// </summary>
    public bool Succeeded => !TimedOut && ExitCode == 0;

    /// <summary>
    /// Prefers stderr unless it is blank, trims the text and caps it at 500 characters plus "..."
    /// (an 800-character error becomes 503). Empty output gives, for example, "The command exited
    /// 3."
    /// </summary>
    public string FailureDetail
    {
        get
        {
            if (TimedOut)
            {
                return "The command timed out.";
            }
            var detail = string.IsNullOrWhiteSpace(StandardError) ? StandardOutput : StandardError;
            detail = detail.Trim();
            if (detail.Length > 500)
            {
                detail = detail[..500] + "...";
            }
            return string.IsNullOrEmpty(detail) ? $"The command exited {ExitCode}." : detail;
        }
    }
}

internal sealed class WindowsSandboxProcessRunner : IWindowsSandboxProcessRunner
{
    public async Task<WindowsSandboxProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Modifies the caller's start info so both streams can be read.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            // Exit code -1 with TimedOut false makes Succeeded false and puts the message in
            // stderr.
            return new WindowsSandboxProcessResult(-1, false, string.Empty, "Could not start '" + startInfo.FileName + "'.");
        }

        // Both reads start before the wait so that a child filling a pipe buffer cannot block
        // forever.
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        using var timeoutSource = new CancellationTokenSource(timeout);
        // The wait ends on whichever comes first, caller cancellation or the timeout.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        try
        {
            await process.WaitForExitAsync(linkedSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            TryKill(process);
            var timedOutOutput = await stdout.ConfigureAwait(false);
            var timedOutError = await stderr.ConfigureAwait(false);
            return new WindowsSandboxProcessResult(-1, true, timedOutOutput, timedOutError);
        }
        catch
        {
            TryKill(process);
            throw;
        }

        var exitCode = process.ExitCode;
        var output = await stdout.ConfigureAwait(false);
        var error = await stderr.ConfigureAwait(false);
        return new WindowsSandboxProcessResult(exitCode, false, output, error);
    }

    /// <summary>
    /// Errors are ignored, for example when the process exits between the HasExited check and Kill.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }
}
