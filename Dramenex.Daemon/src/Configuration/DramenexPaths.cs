using System;
using System.Collections.Generic;
using System.IO;

namespace Dramenex.Daemon.Configuration;

/// <summary>
/// Resolves the on-disk home directory, logs directory, and on-disk state
/// files (<c>settings.json</c>, <c>access.key</c>, <c>daemon.state.json</c>,
/// <c>daemon.state.json.lock</c>, <c>dramenex.db</c>) used by the Dramenex process.
/// </summary>
public sealed class DramenexPaths
{
    private DramenexPaths(
        string homeDir,
        string logsDir,
        string settingsFile,
        string credentialsFile,
        string daemonStateFile,
        string daemonLockFile,
        string sqliteFile)
    {
        HomeDir = homeDir;
        LogsDir = logsDir;
        SettingsFile = settingsFile;
        CredentialsFile = credentialsFile;
        DaemonStateFile = daemonStateFile;
        DaemonLockFile = daemonLockFile;
        SqliteFile = sqliteFile;
    }

    /// <summary>Root directory holding Dramenex state and logs.</summary>
    public string HomeDir { get; }

    /// <summary>Directory the JSONL logger writes to.</summary>
    public string LogsDir { get; }

    /// <summary>Path to the daemon-settings JSON file written by the Dramenex UI.</summary>
    public string SettingsFile { get; }

    /// <summary>Path to the daemon credentials bundle (device id, server token, etc.).</summary>
    public string CredentialsFile { get; }

    /// <summary>Path to the daemon state checkpoint file.</summary>
    public string DaemonStateFile { get; }

    /// <summary>Path to the cross-process lock file guarding state writes.</summary>
    public string DaemonLockFile { get; }

    /// <summary>Path to the SQLite store backing daemon state.</summary>
    public string SqliteFile { get; }

    /// <summary>
    /// Resolves paths from <c>DRAMENEX_HOME_DIR</c> in the environment first,
    /// then the explicit overrides, falling back to <c>~/.dramenex</c>. Directories are
    /// created on demand so callers can write immediately.
    /// </summary>
    public static DramenexPaths Resolve(IReadOnlyDictionary<string, string?>? overrides = null)
    {
        // The environment variable takes priority over the caller's overrides. A variable that is
        // set but empty is still non-null, so it is chosen, and ForHomeDir then throws on the
        // empty string.
        var homeDir = Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR")
                      ?? overrides?.GetValueOrDefault("DRAMENEX_HOME_DIR")
                      ?? DefaultHomeDir();

        return ForHomeDir(homeDir);
    }

    /// <summary>
    /// Builds paths for an explicit root directory (e.g. from Dramenex's
    /// <c>--home-dir</c>) instead of reading the process environment.
    /// </summary>
    public static DramenexPaths ForHomeDir(string homeDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(homeDir);

        homeDir = ExpandUserPath(homeDir);
        // The check runs after expansion. "~/x" and "%HOME%/x" can pass, but "dramenex" or "./x"
        // throws instead of resolving against the current directory.
        if (!Path.IsPathFullyQualified(homeDir))
        {
            throw new ArgumentException(
                "The Dramenex home directory must be an absolute path after expansion.",
                nameof(homeDir));
        }

        // This normalizes segments, so "/home/u/a/../b" becomes "/home/u/b". Every derived file
        // path shares that root.
        homeDir = Path.GetFullPath(homeDir);

        var logsDir = Path.Combine(homeDir, "logs");
        var settingsFile = Path.Combine(homeDir, "settings.json");
        var credentialsFile = Path.Combine(homeDir, "access.key");
        var daemonStateFile = Path.Combine(homeDir, "daemon.state.json");
        var daemonLockFile = Path.Combine(homeDir, "daemon.state.json.lock");
        var sqliteFile = Path.Combine(homeDir, "dramenex.db");

        // These directories are created even when the caller only reads paths. The state,
        // settings, key and database files themselves are not created here.
        Directory.CreateDirectory(homeDir);
        Directory.CreateDirectory(logsDir);

        return new DramenexPaths(
            homeDir,
            logsDir,
            settingsFile,
            credentialsFile,
            daemonStateFile,
            daemonLockFile,
            sqliteFile);
    }

    /// <summary>The default Dramenex home directory (<c>~/.dramenex</c>).</summary>
    public static string DefaultHomeDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dramenex");

    /// <summary>
    /// Expands a leading <c>~</c> and environment variables so users can pass
    /// <c>--home-dir ~/.dramenex-local</c> or <c>--home-dir $HOME/dramenex</c>.
    /// </summary>
    public static string ExpandUserPath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Only a bare "~" or "~/…" / "~\…" is handled. path[2..] drops the tilde and one
        // separator, so "~/.dramenex-local" becomes <profile>/.dramenex-local.
        if (path.StartsWith('~'))
        {
            var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            path = path.Length == 1
                ? user
                : Path.Combine(user, path[2..].TrimStart('/', '\\'));
        }

        // Expansion runs after tilde handling. %NAME% references are replaced, and unknown names
        // are left as written.
        return Environment.ExpandEnvironmentVariables(path);
    }
}
