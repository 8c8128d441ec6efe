/*
 * Checks whether rootless Podman and the gVisor runtime (runsc) are available on Linux and, on
 * request, installs them and verifies the sandbox image. Inspect only looks things up on PATH and
 * checks for the bundled installer script, then builds a status. PrepareAsync calls Inspect and
 * runs the installer through pkexec when needed. It then uses Podman to migrate, to check for or
 * pull the code image, and to run a smoke test under runsc. Each outcome is returned as a
 * LinuxSandboxSetupResult with a fresh status, and a static semaphore stops preparation runs from
 * overlapping across all instances.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>Owns the Linux system installation of rootless Podman and gVisor.</summary>
public sealed class LinuxSandboxSetupService
{
    /// <summary>
    /// Installer location relative to the app base directory; ResolveInstallerPath builds the same
    /// location from separate segments instead of reading this constant.
    /// </summary>
    public const string InstallerRelativePath = "scripts/setup-linux-sandbox.sh";

    /// <summary>Serializes installation and first-image preparation for the whole daemon instance.</summary>
    private static readonly SemaphoreSlim SetupGate = new(1, 1);

    /// <summary>
    /// Host probes supplied through the internal constructor; the public constructor binds them to
    /// the real OS check, base directory, PATH search and effective user id.
    /// </summary>
    private readonly Func<bool> _isLinux;
    private readonly Func<string> _baseDirectory;
    private readonly Func<string, string?> _resolveOnPath;
    private readonly Func<uint> _effectiveUserId;
    private readonly ILinuxSandboxProcessRunner _runner;

    public LinuxSandboxSetupService()
        : this(
            static () => OperatingSystem.IsLinux(),
            static () => AppContext.BaseDirectory,
            ResolveOnPath,
            static () => geteuid(),
            new LinuxSandboxProcessRunner())
    {
    }

    /// <summary>
    /// Lets each host probe and the process runner be replaced, so inspection and preparation can
    /// run without touching the real system.
    /// </summary>
    internal LinuxSandboxSetupService(
        Func<bool> isLinux,
        Func<string> baseDirectory,
        Func<string, string?> resolveOnPath,
        Func<uint> effectiveUserId,
        ILinuxSandboxProcessRunner runner)
    {
        _isLinux = isLinux;
        _baseDirectory = baseDirectory;
        _resolveOnPath = resolveOnPath;
        _effectiveUserId = effectiveUserId;
        _runner = runner;
    }

    /// <summary>
    /// Reads the effective user id from the C library; PrepareAsync passes it to the installer as
    /// its only argument.
    /// </summary>
    [DllImport("libc")]
    private static extern uint geteuid();

    /// <summary>
    /// Starts no processes; the result depends only on PATH lookups and whether the installer file
    /// exists.
    /// </summary>
    public LinuxSandboxSetupStatus Inspect()
    {
        if (!_isLinux())
        {
            return LinuxSandboxSetupStatus.Unsupported;
        }

        var hasPodman = _resolveOnPath("podman") is not null;
        var hasGvisor = _resolveOnPath("runsc") is not null;
        var installerPath = ResolveInstallerPath();
        var hasPolicyKit = _resolveOnPath("pkexec") is not null;
        var installerPresent = File.Exists(installerPath);
        // Ready needs only podman and runsc. pkexec and the installer only decide whether setup
        // can be offered, so a ready system reports CanSetUp as false.
        var ready = hasPodman && hasGvisor;
        var canSetUp = !ready && hasPolicyKit && installerPresent;

        // Detail takes the first reason that applies: ready, then installer missing, then pkexec
        // missing, otherwise installable.
        return new LinuxSandboxSetupStatus(
            Supported: true,
            Ready: ready,
            CanSetUp: canSetUp,
            PodmanPresent: hasPodman,
            RunscPresent: hasGvisor,
            PolicyKitPresent: hasPolicyKit,
            InstallerPresent: installerPresent,
            Detail: ready
                ? "Rootless Podman and gVisor are installed."
                : !installerPresent
                    ? "Dramenex's Linux sandbox installer is missing. Reinstall Dramenex Code."
                    : !hasPolicyKit
                        ? "A graphical PolicyKit agent (pkexec) is required for one-click setup."
                        : "Dramenex can install the missing Podman and gVisor prerequisites.");
    }

    public async Task<LinuxSandboxSetupResult> PrepareAsync(CancellationToken cancellationToken)
    {
        // Taken before inspecting so that two callers never both decide to install; cancellation
        // during the wait throws without holding the gate.
        await SetupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var status = Inspect();
            if (!status.Supported)
            {
                return LinuxSandboxSetupResult.Failed(status, "Linux sandbox setup is unavailable on this operating system.");
            }

            if (!status.Ready)
            {
                if (!status.CanSetUp)
                {
                    return LinuxSandboxSetupResult.Failed(status, status.Detail);
                }

                // Runs the installer with /bin/sh as root through pkexec, passing the effective
                // uid. CanSetUp being true means pkexec resolved on PATH moments earlier, hence
                // the null-forgiving lookup.
                var install = StartInfo(
                    _resolveOnPath("pkexec")!,
                    "/bin/sh", ResolveInstallerPath(), _effectiveUserId().ToString());
                // Allows up to 20 minutes, which includes any time spent at the PolicyKit prompt.
                var installed = await _runner.RunAsync(install, TimeSpan.FromMinutes(20), cancellationToken)
                    .ConfigureAwait(false);
                if (!installed.Succeeded)
                {
                    // Failures call Inspect again so that the returned status reflects whatever
                    // the installer left behind.
                    return LinuxSandboxSetupResult.Failed(
                        Inspect(),
                        "Linux sandbox prerequisite setup failed. " + installed.FailureDetail);
                }
            }

            // Looked up again after a possible install to get full paths for the Podman commands
            // below.
            var podman = _resolveOnPath("podman");
            var runsc = _resolveOnPath("runsc");
            if (podman is null || runsc is null)
            {
                return LinuxSandboxSetupResult.Failed(
                    Inspect(),
                    "Podman or gVisor was not available after setup.");
            }

            // The result of podman system migrate is not checked, so its failure does not stop
            // preparation.
            await _runner.RunAsync(
                StartInfo(podman, "system", "migrate"),
                TimeSpan.FromMinutes(2),
                cancellationToken).ConfigureAwait(false);

            var image = SandboxImageRef.ResolveCodeImage();
            // A nonzero exit or a timeout from image exists is treated as the image being absent
            // and leads to a pull.
            var exists = await _runner.RunAsync(
                StartInfo(podman, "image", "exists", image),
                TimeSpan.FromSeconds(30),
                cancellationToken).ConfigureAwait(false);
            // Also chooses between the two success messages at the end.
            var downloaded = !exists.Succeeded;
            if (downloaded)
            {
                var pulled = await _runner.RunAsync(
                    StartInfo(podman, "pull", image),
                    TimeSpan.FromMinutes(15),
                    cancellationToken).ConfigureAwait(false);
                if (!pulled.Succeeded)
                {
                    return LinuxSandboxSetupResult.Failed(
                        Inspect(),
                        "Dramenex could not download the sandbox image. " + pulled.FailureDetail);
                }
            }

            // Starts the image under runsc with no network and no implicit pull, and checks the
            // in-container tools through a login shell. Success needs both exit code 0 and the
            // marker text, since printf runs only if every earlier check in the && chain passed.
            var smokeTest = await _runner.RunAsync(
                StartInfo(
                    podman,
                    "run", "--rm", "--pull=never", "--runtime=runsc",
                    "--runtime-flag", "ignore-cgroups",
                    "--network", "none",
                    image,
                    "sh", "-lc",
                    "dramenex-agent-tools --check && " +
                    "command -v Xvfb >/dev/null && " +
                    "command -v dramenex-sandbox-shell >/dev/null && " +
                    "test -x /dramenex/dramenex && " +
                    "printf dramenex-linux-sandbox-ready"),
                TimeSpan.FromMinutes(3),
                cancellationToken).ConfigureAwait(false);
            if (!smokeTest.Succeeded
                || !smokeTest.StandardOutput.Contains("dramenex-linux-sandbox-ready", StringComparison.Ordinal))
            {
                return LinuxSandboxSetupResult.Failed(
                    Inspect(),
                    "The Linux sandbox image failed its gVisor smoke test. " + smokeTest.FailureDetail);
            }

            return LinuxSandboxSetupResult.Succeeded(
                Inspect(),
                downloaded
                    ? "Podman, gVisor, and the sandbox image are installed and verified."
                    : "Podman, gVisor, and the sandbox image are verified.");
        }
        finally
        {
            // Released in finally so that an exception or early return never leaves later callers
            // blocked.
            SetupGate.Release();
        }
    }

    private string ResolveInstallerPath() =>
        Path.Combine(_baseDirectory(), "scripts", "setup-linux-sandbox.sh");

    /// <summary>
    /// Each argument becomes its own ArgumentList entry and is passed as is without shell quoting;
    /// for example, the smoke-test script stays a single argument to sh -lc.
    /// </summary>
    private static ProcessStartInfo StartInfo(string fileName, params string[] args)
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

    /// <summary>Locates an executable in the directories listed in PATH.</summary>
    private static string? ResolveOnPath(string program)
    {
        // An unset PATH gives no directories and therefore null; empty entries are dropped.
        var directories = Environment.GetEnvironmentVariable("PATH")?
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries) ?? [];
        foreach (var directory in directories)
        {
            // Any exception for one directory entry is swallowed and the search moves on to the
            // next.
            try
            {
                var candidate = Path.Combine(directory, program);
                // Returns the first directory in PATH order holding a file of that name; execute
                // permission is not checked.
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }
}

/// <summary>Current local state of the Linux container substrate.</summary>
public sealed record LinuxSandboxSetupStatus(
    bool Supported,
    bool Ready,
    bool CanSetUp,
    bool PodmanPresent,
    bool RunscPresent,
    bool PolicyKitPresent,
    bool InstallerPresent,
    string Detail)
{
    /// <summary>
    /// Shared all-false status returned on hosts that are not Linux.
    /// </summary>
    public static LinuxSandboxSetupStatus Unsupported { get; } = new(
        Supported: false,
        Ready: false,
        CanSetUp: false,
        PodmanPresent: false,
        RunscPresent: false,
        PolicyKitPresent: false,
        InstallerPresent: false,
        Detail: "Linux sandbox setup is unavailable on this operating system.");
}

/// <summary>Result of an explicit one-click Linux sandbox preparation attempt.</summary>
public sealed record LinuxSandboxSetupResult(
    bool Success,
    LinuxSandboxSetupStatus Status,
    string Detail)
{
    /// <summary>
    /// Both factories pair a status snapshot with a message and differ only in the Success flag.
    /// </summary>
    public static LinuxSandboxSetupResult Succeeded(
        LinuxSandboxSetupStatus status,
        string detail) => new(true, status, detail);

    public static LinuxSandboxSetupResult Failed(
        LinuxSandboxSetupStatus status,
        string detail) => new(false, status, detail);
}
