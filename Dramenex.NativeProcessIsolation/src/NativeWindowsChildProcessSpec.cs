/*
 * Immutable record holding a binding id, an executable path and directory paths, arguments,
 * environment and resource limits; CpuRatePercent defaults to 20 and MaximumProcesses to 16.
 */
namespace Dramenex.NativeProcessIsolation;

public sealed record NativeWindowsChildProcessSpec(
    string BindingId,
    string ExecutablePath,
    string ArtifactDirectory,
    string PrivateDataDirectory,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    long MemoryLimitBytes,
    int CpuRatePercent = 20,
    int MaximumProcesses = 16);
