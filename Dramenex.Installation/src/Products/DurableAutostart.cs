namespace Dramenex.Installation.Products;

/// <summary>Registers the installed cell with the OS supervisor so it starts at login.</summary>
public interface IDurableAutostartRegistrar
{
    bool IsSupported { get; }

    DurableAutostartResult Register(string installDir, string dramenexExe, string displayName, string? homeDir, string? serverUrl = null);

    /// <summary>
    /// With startNow false the registration only takes effect at the next login. Registrars that
    /// cannot defer the start register as usual.
    /// </summary>
    DurableAutostartResult RegisterWithStartMode(string installDir, string dramenexExe, string displayName, string? homeDir, string? serverUrl, bool startNow)
        => Register(installDir, dramenexExe, displayName, homeDir, serverUrl);

    DurableAutostartResult Unregister(string displayName);
}

/// <summary>Outcome of one autostart registration or removal.</summary>
public sealed record DurableAutostartResult(
    bool Success,
    bool Supported,
    string Message,
    string? Detail = null,
    string? ArtifactName = null,
    string? ArtifactPath = null)
{
    public static DurableAutostartResult Ok(string message, string? artifactName = null, string? artifactPath = null, string? detail = null)
        => new(true, true, message, detail, artifactName, artifactPath);

    public static DurableAutostartResult Fail(string message, string? detail = null)
        => new(false, true, message, detail);

    public static DurableAutostartResult NotSupported(string message)
        => new(false, false, message);
}

/// <summary>The registrar for the running OS: launchd, Task Scheduler, systemd --user, or none.</summary>
public static class DurableAutostartRegistrarFactory
{
    public static IDurableAutostartRegistrar ForCurrentOs()
    {
        if (OperatingSystem.IsWindows()) return new WindowsTaskSchedulerAutostartRegistrar();
        if (OperatingSystem.IsMacOS()) return new MacOsLaunchAgentAutostartRegistrar();
        if (OperatingSystem.IsLinux()) return new SystemdUserAutostartRegistrar();
        return new UnsupportedAutostartRegistrar();
    }
}
