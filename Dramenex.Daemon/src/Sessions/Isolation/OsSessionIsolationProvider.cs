/*
 * Chooses one sandbox runtime for the host when the provider is built, then hands it out on
 * request. The public constructor picks the runtime by platform, and the internal constructor
 * accepts any runtime directly. ResolveSandbox asks that runtime whether it is available each time
 * it is called, and throws SandboxRuntimeUnavailableException with the runtime's reason if not.
 */
using System.Runtime.InteropServices;
using Dramenex.Wire;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Owns sandbox selection behind a provider-owned handle. Executors receive only the selected runtime capability.
/// </summary>
public sealed class OsSessionIsolationProvider : ISessionIsolationProvider
{
    private readonly ISessionIsolationRuntime _sandboxRuntime;

    public OsSessionIsolationProvider()
        : this(SelectSandboxRuntime())
    {
    }

    internal OsSessionIsolationProvider(ISessionIsolationRuntime sandboxRuntime)
    {
        // A null runtime fails here at construction, not later in ResolveSandbox.
        _sandboxRuntime = sandboxRuntime ?? throw new ArgumentNullException(nameof(sandboxRuntime));
    }

    public ISessionIsolationRuntime ResolveSandbox()
    {
        // Availability is asked again on every resolve and never cached, so a runtime that becomes
        // unavailable after construction is reported on the next call.
        if (!_sandboxRuntime.IsAvailable(out var unavailableReason))
        {
            throw new SandboxRuntimeUnavailableException(
                $"The '{_sandboxRuntime.Id}' sandbox runtime is unavailable: {unavailableReason}");
        }

        return _sandboxRuntime;
    }

    /// <summary>
    /// Android is tested first, then Linux, Windows and macOS. Windows gets the WSL2 Podman
    /// runtime, macOS gets Lima Podman, and any other platform throws.
    /// </summary>
    public static ISessionIsolationRuntime SelectSandboxRuntime()
    {
        if (RuntimeHostPlatform.IsNativeAndroid)
        {
            return new UnsupportedAndroidSandboxRuntime();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return new LinuxPodmanSandboxRuntime();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new Wsl2PodmanSandboxRuntime();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return new LimaPodmanSandboxRuntime();
        }

        throw new PlatformNotSupportedException(
            "Managed Podman sandboxes require Windows, Linux, or macOS.");
    }
}
