using System.Runtime.InteropServices;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Whether this build runs as the native Android target, and the platform label the machine
/// reports: "android", "windows", "macos", "linux", or the OS description elsewhere.
/// </summary>
public static class AndroidTarget
{
    public static bool IsEnabled => OperatingSystem.IsAndroid();

    public static string PlatformLabel()
    {
        if (IsEnabled) return "android";
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsLinux()) return "linux";
        return RuntimeInformation.OSDescription;
    }
}
