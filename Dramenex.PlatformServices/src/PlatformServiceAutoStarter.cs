using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices;

/// <summary>
/// Starts the out-of-process platform service host (dramenex-platform-service, next to the
/// running executable or in its parent folder) for a module whose recorded process is not alive.
/// </summary>
public static class PlatformServiceAutoStarter
{
    /// <summary>True when the module runs already or its host was spawned.</summary>
    public static bool EnsureModule(string homeDir, string moduleId, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        if (!PlatformServiceDeployment.IsSupportedModule(moduleId))
            return false;
        if (PlatformServiceStateReader.IsProcessAlive(PlatformServiceStateReader.TryRead(homeDir, moduleId)))
            return true;

        var binary = LocateHostBinary();
        if (binary is null)
        {
            logger?.LogWarning("dramenex-platform-service was not found; {ModuleId} was not started.", moduleId);
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = binary,
                ArgumentList = { "--module", moduleId },
                UseShellExecute = false,
            };
            psi.Environment["DRAMENEX_HOME_DIR"] = homeDir;
            using var process = Process.Start(psi);
            logger?.LogInformation("Started platform service {ModuleId} via {Binary}.", moduleId, binary);
            return process is not null;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Starting platform service {ModuleId} failed.", moduleId);
            return false;
        }
    }

    public static Task EnsureDefaultsAsync(string homeDir, ILogger? logger, CancellationToken ct = default)
    {
        foreach (var moduleId in PlatformServiceModuleIds.DefaultAutoStart)
        {
            ct.ThrowIfCancellationRequested();
            EnsureModule(homeDir, moduleId, logger);
        }
        return Task.CompletedTask;
    }

    private static string? LocateHostBinary()
    {
        var baseDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(baseDir))
            return null;
        var name = OperatingSystem.IsWindows() ? "dramenex-platform-service.exe" : "dramenex-platform-service";
        foreach (var candidate in new[] { Path.Combine(baseDir, name), Path.Combine(baseDir, "..", name) })
        {
            var full = Path.GetFullPath(candidate);
            if (File.Exists(full))
                return full;
        }
        return null;
    }
}
