/*
 * Opens a diagnosis by checking config.json for a server host under the retired suffix, then
 * scanning the tail of the newest daemon*.log for marker substrings in a fixed order, and finally
 * checking whether access.key exists. The first check that matches decides the result. The helpers
 * turn a missing or malformed config into null and a missing or unreadable log into empty text, so
 * later checks still run.
 */
using System.Text.Json;

namespace Dramenex.HostSupervisor;

/// <summary>Explains a daemon that exited before reporting healthy, from config and the latest daemon log.</summary>
public static class DaemonStartFailureDiagnoser
{
    /// <summary>
    /// Compared against the end of the parsed URI's host, ignoring case, so a host such as
    /// api.retired-service.example matches.
    /// </summary>
    private const string RetiredServerSuffix = ".retired-service.example";

    public static DaemonStartDiagnosis Diagnose(string homeDir)
    {
        // This check runs before any log check, so a retired URL is reported even when the log
        // shows some other error.
        var configIssue = ReadRetiredServerUrlHint(homeDir);
        if (configIssue is not null)
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.RetiredServerUrl,
                "Server URL needs updating",
                configIssue);
        }

        // The text is empty when there is no logs folder, no matching file, or the read fails.
        // Then every substring check below misses and only the access.key check decides.
        var logTail = ReadLatestDaemonLogTail(homeDir);
        if (logTail.Contains("cell_database_reset_required", StringComparison.OrdinalIgnoreCase))
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.DatabaseResetRequired,
                "Database needs to be reset",
                "The local database was created by an older version that is no longer compatible. Back up ~/.dramenex/code/dramenex.db if needed, delete it, and relaunch Dramenex so a fresh database is created.");
        }

        // The checks run in order and the first match wins, so a tail containing both "not signed
        // in" and "401" is reported as NoCredentials.
        if (logTail.Contains("No credentials", StringComparison.OrdinalIgnoreCase)
            || logTail.Contains("not signed in", StringComparison.OrdinalIgnoreCase)
            || logTail.Contains("auth login", StringComparison.OrdinalIgnoreCase))
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.NoCredentials,
                "Account not connected",
                "Connect this device to your account using your phone, then start Dramenex.");
        }

        if (ContainsUnauthorizedSignal(logTail))
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.AccountRejected,
                "Account connection expired",
                "Connect this device to your account using your phone, then start Dramenex again.");
        }

        // Both conditions must hold. A tail with "Machine registration failed: 401" has already
        // been reported as AccountRejected above.
        if (logTail.Contains("Machine registration", StringComparison.OrdinalIgnoreCase)
            && (logTail.Contains("404", StringComparison.Ordinal)
                || logTail.Contains("failed", StringComparison.OrdinalIgnoreCase)))
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.RegistrationFailed,
                "Could not register this computer",
                "Check the server URL in ~/.dramenex/config.json and try again.");
        }

        if (logTail.Contains("server unreachable", StringComparison.OrdinalIgnoreCase)
            || logTail.Contains("could not reach", StringComparison.OrdinalIgnoreCase)
            || logTail.Contains("SocketException", StringComparison.OrdinalIgnoreCase)
            || logTail.Contains("Name or service not known", StringComparison.OrdinalIgnoreCase))
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.ServerUnreachable,
                "Server unreachable",
                "Dramenex could not reach the server. Check your network connection and try again.");
        }

        // If a key file exists, credentials seem to be present, so the cause stays unknown and the
        // user is pointed at the logs.
        if (File.Exists(Path.Combine(homeDir, "access.key")))
        {
            return new DaemonStartDiagnosis(
                DaemonStartFailureKind.Unknown,
                "Couldn't start Dramenex",
                "Try connecting your device again, then start Dramenex. If it still fails, check ~/.dramenex/logs for details.");
        }

        // With no log markers and no access.key, the device is treated as never connected.
        return new DaemonStartDiagnosis(
            DaemonStartFailureKind.NoCredentials,
            "Account not connected",
            "Connect this device to your account using your phone, then start Dramenex.");
    }

    /// <summary>
    /// Status codes are matched case-sensitively and words ignore case, anywhere in the tail.
    /// </summary>
    private static bool ContainsUnauthorizedSignal(string logTail) =>
        logTail.Contains("401", StringComparison.Ordinal)
        || logTail.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
        || logTail.Contains("403", StringComparison.Ordinal)
        || logTail.Contains("Forbidden", StringComparison.OrdinalIgnoreCase);

    private static string? ReadRetiredServerUrlHint(string homeDir)
    {
        var configPath = Path.Combine(homeDir, "config.json");
        if (!File.Exists(configPath))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            if (doc.RootElement.TryGetProperty("serverUrl", out var urlEl))
            {
                // A serverUrl that is not a JSON string makes GetString throw, and the catch below
                // turns that into null.
                var url = urlEl.GetString();
                // Only absolute URIs are checked. A relative or unparsable value returns null
                // rather than a hint.
                if (!string.IsNullOrWhiteSpace(url) &&
                    Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    uri.Host.EndsWith(RetiredServerSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    return
                        "Your server URL points at a retired legacy service. Remove the serverUrl override and relaunch the bundled Dramenex Code app. Only use a remote URL supplied by the administrator of that deployment.";
                }
            }
        }
        catch
        {
            // ignore malformed config for diagnosis
        }

        return null;
    }

    private static string ReadLatestDaemonLogTail(string homeDir, int maxLines = 40)
    {
        var logsDir = Path.Combine(homeDir, "logs");
        if (!Directory.Exists(logsDir))
        {
            return string.Empty;
        }

        string? latest = null;
        var latestTime = DateTime.MinValue;
        foreach (var file in Directory.EnumerateFiles(logsDir, "daemon*.log"))
        {
            var time = File.GetLastWriteTimeUtc(file);
            // The comparison is strict, so when two files have the same write time, the one
            // enumerated first is kept.
            if (time > latestTime)
            {
                latestTime = time;
                latest = file;
            }
        }

        if (latest is null)
        {
            return string.Empty;
        }

        try
        {
            var lines = File.ReadAllLines(latest);
            return string.Join('\n', lines.TakeLast(maxLines));
        }
        catch
        {
            return string.Empty;
        }
    }
}
