/*
 * Writes and deletes the per-module JSON state file that PlatformServiceStateReader reads at
 * <homeDir>/platform-services/<moduleId>.json. PlatformServiceRuntimeState is the input shape, and
 * its start time is required.
 */
using System.Text.Json;

namespace Dramenex.PlatformServices;

public sealed record PlatformServiceRuntimeState(
    string ModuleId,
    int ProcessId,
    int? HealthPort,
    int? ScreenPort,
    int? DaemonLoopbackApiPort,
    DateTimeOffset StartedAt);

public static class PlatformServiceStateWriter
{
    public static async Task WriteAsync(
        string homeDir,
        PlatformServiceRuntimeState state,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(state.ModuleId);

        string dir = Path.Combine(homeDir, "platform-services");
        // This creates the folder on the first write and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, $"{state.ModuleId}.json");
        // The round-trip "o" format keeps the offset, so DateTimeOffset.TryParse on the reader
        // side gets the same instant. Null ports are written as JSON null.
        var dto = new
        {
            state.ModuleId,
            pid = state.ProcessId,
            healthPort = state.HealthPort,
            screenPort = state.ScreenPort,
            daemonLoopbackApiPort = state.DaemonLoopbackApiPort,
            startedAt = state.StartedAt.ToString("o"),
        };
        // This overwrites any earlier file for this module.
        await File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Blank arguments or a missing file make this a no-op.
    /// </summary>
    public static void Delete(string homeDir, string moduleId)
    {
        if (string.IsNullOrWhiteSpace(homeDir) || string.IsNullOrWhiteSpace(moduleId))
            return;
        string path = Path.Combine(homeDir, "platform-services", $"{moduleId}.json");
        if (File.Exists(path))
            File.Delete(path);
    }
}
