using System.Diagnostics;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>Refuses managed containers while leaving normal session storage and UI usable on Android.</summary>
public sealed class UnsupportedAndroidSandboxRuntime : ISessionIsolationRuntime
{
    public string Id => "android-unsupported";

    /// <summary>
    /// This always returns false with a fixed reason, so sandbox use is refused up front.
    /// </summary>
    public bool IsAvailable(out string? unavailableReason)
    {
        unavailableReason = "Managed sandboxes are unavailable on an Android host target.";
        return false;
    }

    /// <summary>
    /// Any launch attempt throws.
    /// </summary>
    public ProcessStartInfo BuildStartInfo(SandboxLaunchSpec spec) =>
        throw new SandboxRuntimeUnavailableException("Managed sandboxes are unavailable on an Android host target.");
}
