namespace Dramenex.HostSupervisor;

public sealed class DramenexHostPaths
{
    private DramenexHostPaths(
        string homeDir,
        string logsDir,
        string daemonStateFile,
        string updateChannelFile)
    {
        HomeDir = homeDir;
        LogsDir = logsDir;
        DaemonStateFile = daemonStateFile;
        UpdateChannelFile = updateChannelFile;
    }

    public string HomeDir { get; }

    public string LogsDir { get; }

    public string DaemonStateFile { get; }

    public string UpdateChannelFile { get; }

    public string DiagnosticsDir => Path.Combine(HomeDir, "diagnostics");

    public static DramenexHostPaths Resolve(IReadOnlyDictionary<string, string?>? overrides = null)
    {
        // Precedence: overrides, then the environment, then ~/.dramenex. Only null falls through,
        // so an override key mapped to null defers to the environment, while an empty string is
        // kept.
        var homeDir = overrides?.GetValueOrDefault("DRAMENEX_HOME_DIR")
                      ?? Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR")
                      ?? DefaultHomeDir();

        homeDir = ExpandUserPath(homeDir);

        return new DramenexHostPaths(
            homeDir,
            Path.Combine(homeDir, "logs"),
            Path.Combine(homeDir, "daemon.state.json"),
            Path.Combine(homeDir, "update-channel.json"));
    }

    public static string DefaultHomeDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dramenex");

    /// <summary>
    /// "~" alone becomes the user profile. "~/x" or "~\x" becomes the profile joined with x, e.g.
    /// "~/.dramenex" gives &lt;profile&gt;/.dramenex. Environment variables are then expanded and
    /// the result made absolute against the current directory.
    /// </summary>
    public static string ExpandUserPath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        if (path.StartsWith('~'))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            path = path.Length == 1
                ? home
                : Path.Combine(home, path[2..].TrimStart('/', '\\'));
        }

        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }
}
