using System.ComponentModel;
using System.Diagnostics;

namespace Dramenex.Daemon.Http;

/// <summary>
/// Path, segment and process helpers of the target-extension deployment routes (`.TargetExtensionPushInstall`, `.TargetExtensionDeployments`).
/// </summary>
public sealed partial class DaemonLoopbackApiServer
{
    /// <summary>
    /// A value used as one path segment: not blank, not "." or "..", and free of separators,
    /// invalid file-name characters and control characters. Throws ArgumentException naming the field.
    /// </summary>
    private static string RequireSafeTargetExtensionSegment(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value is "." or ".."
            || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || value.Contains('/') || value.Contains('\\')
            || value.Any(char.IsControl))
        {
            throw new ArgumentException($"{name} is not a safe path segment.", name);
        }

        return value;
    }

    /// <summary>Replaces every character that may not stand in a file name with '_'.</summary>
    private static string SafeFileSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Select(c => invalid.Contains(c) || c is '/' or '\\' ? '_' : c).ToArray();
        var segment = new string(chars).Trim();
        return segment.Length == 0 || segment is "." or ".." ? "_" : segment;
    }

    /// <summary>True when candidate is root itself or lies beneath it (both made full first).</summary>
    private static bool IsInsideDirectory(string root, string candidate)
    {
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var fullCandidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        return string.Equals(fullRoot, fullCandidate, comparison)
            || fullCandidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, comparison);
    }

    /// <summary>The process's start time as UTC ticks; null when it cannot be read.</summary>
    private static long? TryGetProcessStartTimeUtcTicks(Process process)
    {
        try { return process.StartTime.ToUniversalTime().Ticks; }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Kills the process tree of pid only while it is still the recorded process (same start
    /// time), then waits for it to exit. True when it is gone afterwards.
    /// </summary>
    private static async Task<bool> TryKillOwnedProcessAndWaitAsync(int pid, long? expectedStartTimeUtcTicks, CancellationToken ct)
    {
        if (!IsOwnedProcessAlive(pid, expectedStartTimeUtcTicks)) return !IsProcessAlive(pid);
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return !IsProcessAlive(pid);
        }
    }

    /// <summary>Best-effort kill of a child that was started but never recorded as owned.</summary>
    private static async Task TryTerminateUncommittedProcessAsync(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
    }

    /// <summary>The component's identity as the module environment names it (DRAMENEX_MODULE_*).</summary>
    private static void ApplyTargetExtensionEnvironment(ProcessStartInfo startInfo, string moduleId, string componentId, string machineId, string packageDirectory)
    {
        startInfo.Environment["DRAMENEX_MODULE_ID"] = moduleId;
        startInfo.Environment["DRAMENEX_MODULE_COMPONENT_ID"] = componentId;
        startInfo.Environment["DRAMENEX_MACHINE_ID"] = machineId;
        startInfo.Environment["DRAMENEX_MODULE_PACKAGE_DIR"] = packageDirectory;
    }

    /// <summary>Copies both output pipes into the log, within the log's character budget.</summary>
    private static async Task CopyProcessOutputAsync(Process process, FileStream log)
    {
        await using var writer = new StreamWriter(log, leaveOpen: true);
        using var sink = new TargetExtensionLogSink(writer, MaximumTargetExtensionLogCharacters);
        await Task.WhenAll(
            DrainTargetExtensionOutputAsync(process.StandardOutput, sink),
            DrainTargetExtensionOutputAsync(process.StandardError, sink)).ConfigureAwait(false);
        await sink.FlushAsync().ConfigureAwait(false);
    }
}
