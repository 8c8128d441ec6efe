using Dramenex.Daemon.Configuration;

namespace Dramenex.Daemon.Bootstrap;

/// <summary>Metadata-only repair flag for a rejected bound machine session; never stores credential material.</summary>
public static class MachineMembershipRepairState
{
    /// <summary>
    /// The file's existence is the flag; its content is never read.
    /// </summary>
    private const string FileName = "machine-membership-repair-required";

    public static bool IsRequired(DramenexPaths paths) => File.Exists(PathFor(paths));

    /// <summary>
    /// Only I/O and permission errors are swallowed, so cancellation still reaches the caller.
    /// </summary>
    public static async Task TryMarkAsync(DramenexPaths paths, CancellationToken ct = default)
    {
        try
        {
            Directory.CreateDirectory(paths.HomeDir);
            var path = PathFor(paths);
            var temporaryPath = path + ".tmp";
            // Writing to a temporary file and then moving it over the target means the marker
            // appears complete or not at all.
            await File.WriteAllTextAsync(temporaryPath, "machine_session_rejected", ct).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the original membership rejection as the caller-facing error.
        }
    }

    /// <summary>
    /// Runs synchronously despite returning a Task.
    /// </summary>
    public static Task TryClearAsync(DramenexPaths paths)
    {
        try
        {
            var path = PathFor(paths);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Preserve the durable repair signal when cleanup cannot complete safely.
        }

        return Task.CompletedTask;
    }

    private static string PathFor(DramenexPaths paths) => Path.Combine(paths.HomeDir, FileName);
}
