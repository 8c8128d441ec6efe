using System.Runtime.InteropServices;

namespace Dramenex.Wire;

/// <summary>The platform this process runs on, as the machine reports it.</summary>
public static class RuntimeHostPlatform
{
    /// <summary>Whether this build runs as the native Android target.</summary>
    public static bool IsNativeAndroid => OperatingSystem.IsAndroid();

    public static string Description => RuntimeInformation.OSDescription;
}
