namespace Dramenex.HostSupervisor;

/// <summary>
/// Finds the dramenex executable: the running process when it is dramenex, then the file next to
/// it (or next to the app base directory), then the PATH. Null when none exists.
/// </summary>
public class BinaryLocator
{
    private static string BinaryName => OperatingSystem.IsWindows() ? "dramenex.exe" : "dramenex";

    public virtual string? LocateDramenexBinary()
    {
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath)
            && string.Equals(Path.GetFileName(processPath), BinaryName, StringComparison.OrdinalIgnoreCase))
            return processPath;

        foreach (var dir in new[] { Path.GetDirectoryName(processPath), AppContext.BaseDirectory })
        {
            if (string.IsNullOrEmpty(dir)) continue;
            var candidate = Path.Combine(dir, BinaryName);
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim(), BinaryName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            catch (ArgumentException)
            {
                // A malformed PATH entry is skipped.
            }
        }

        return null;
    }
}
