/*
 * Assembles a point-in-time status report for the daemon. The report holds the machine identity
 * and process details, a fixed list of seven built-in modules with health text, the update-channel
 * status, and a diagnostics summary of recent log files and error lines. BuildAsync reads
 * settings, machine metadata and the daemon state file, then passes the state file's screen URL
 * and start time into the module list and the machine record. The daemon state, channel and log
 * reads are best-effort: when a file is missing or unreadable, they fall back to null, Stable or
 * empty results. The settings read has no such catch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Dramenex.ControlPlane;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Dramenex.Wire;

using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.ControlPlane;

/// <summary>
/// The paths, settings store and logger are fixed at construction. The session registry and control
/// port come with each call, so one builder can produce repeated snapshots.
/// </summary>
public sealed class ControlPlaneSnapshotBuilder
{
    private readonly DramenexPaths paths;
    private readonly SettingsStore settings;
    private readonly ILogger<ControlPlaneSnapshotBuilder> logger;

    public ControlPlaneSnapshotBuilder(
        DramenexPaths paths,
        SettingsStore settings,
        ILogger<ControlPlaneSnapshotBuilder> logger)
    {
        this.paths = paths;
        this.settings = settings;
        this.logger = logger;
    }

    /// <summary>
    /// sessions must be non-null. controlPort is reported unchanged as DaemonPort. ct reaches the
    /// settings read, the state file read and the log reads. A cancellation during the state file
    /// or log reads is caught like any other error, so those reads yield empty results instead of
    /// throwing.
    /// </summary>
    public async Task<ControlPlaneSnapshot> BuildAsync(
        SessionRegistry sessions,
        int controlPort,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // This single timestamp becomes LastSeenAt, every module's check time, the diagnostics
        // time and the snapshot time, so all parts agree.
        var generatedAt = DateTimeOffset.UtcNow;
        var settingsValue = await this.settings.ReadAsync(ct).ConfigureAwait(false);
        var metadata = MachineMetadata.Build(this.paths);
        var daemonState = await this.TryReadDaemonStateAsync(ct).ConfigureAwait(false);
        // If the state file is missing, or its start time is absent or unparseable, StartedAt is
        // null.
        var startedAt = TryParseDateTime(daemonState?.StartTimeIso);

        var modules = BuildModules(
            sessions,
            screenUrl: daemonState?.ScreenUrl,
            metadata.DramenexCmdVersion,
            generatedAt);
        var diagnostics = await this.BuildDiagnosticsAsync(generatedAt, ct).ConfigureAwait(false);
        var update = BuildUpdate(metadata.DramenexCmdVersion);

        // DaemonStatus, ConnectionStatus and a null CodingToolVersion are fixed values here;
        // nothing is probed to obtain them.
        var machine = new MachineStatus(
            MachineId: settingsValue.MachineId,
            MachineName: metadata.Host,
            OperatingSystem: FriendlyOs(),
            DaemonStatus: MachineDaemonStatus.Running,
            DaemonProcessId: Environment.ProcessId,
            DaemonPort: controlPort,
            CliVersion: metadata.DramenexCmdVersion,
            CodingToolVersion: null,
            StartedAt: startedAt,
            LastSeenAt: generatedAt,
            ConnectionStatus: "Online");

        return new ControlPlaneSnapshot(machine, modules, update, diagnostics, generatedAt);
    }

    private IReadOnlyList<ServiceModuleDescriptor> BuildModules(
        SessionRegistry sessions,
        string? screenUrl,
        string cliVersion,
        DateTimeOffset checkedAt)
    {
        // Every entry in the registry snapshot is counted. For example, 3 entries give "3 coding
        // session(s) active.", and 0 gives "Ready for coding sessions."
        var activeSessions = sessions.Snapshot().Count;
        // A whitespace-only URL counts as absent, which marks screen sharing as Degraded and
        // passes that value through as the detail.
        var screenReady = !string.IsNullOrWhiteSpace(screenUrl);

        return
        [
            BuiltIn(
                "dramenex.code",
                "Dramenex Code",
                "Create and resume coding sessions on this machine.",
                cliVersion,
                ["sessions", "workspace", "terminal"],
                new ModuleHealth(
                    ModuleHealthStatus.Online,
                    activeSessions == 0
                        ? "Ready for coding sessions."
                        : $"{activeSessions} coding session(s) active.",
                    checkedAt,
                    $"Tracked sessions: {activeSessions}")),
            BuiltIn(
                "dramenex.screen",
                "Screen Sharing",
                "Share this machine's screen with Dramenex clients.",
                cliVersion,
                ["screen", "input"],
                new ModuleHealth(
                    screenReady ? ModuleHealthStatus.Online : ModuleHealthStatus.Degraded,
                    screenReady ? "Screen sharing is available." : "Screen sharing is not advertising a viewer URL.",
                    checkedAt,
                    screenUrl)),
            BuiltIn(
                "dramenex.mcp",
                "Tool Connector Host",
                "Runs local MCP tools exposed to Dramenex sessions.",
                cliVersion,
                ["tools", "mcp"],
                new ModuleHealth(
                    ModuleHealthStatus.Online,
                    "Tool connector host is registered.",
                    checkedAt)),
            BuiltIn(
                "dramenex.updates",
                "Updates",
                "Checks and stages Dramenex platform updates.",
                cliVersion,
                ["updates"],
                new ModuleHealth(
                    ModuleHealthStatus.Degraded,
                    "Update checks are still handled by tray in this slice.",
                    checkedAt)),
            BuiltIn(
                "dramenex.notifications",
                "Notifications",
                "Shows local Dramenex status and update notifications.",
                cliVersion,
                ["notifications"],
                new ModuleHealth(
                    ModuleHealthStatus.Online,
                    "Notifications are available through the tray.",
                    checkedAt)),
            BuiltIn(
                "dramenex.diagnostics",
                "Diagnostics",
                "Collects logs, versions, and machine health details.",
                cliVersion,
                ["logs", "diagnostics"],
                new ModuleHealth(
                    ModuleHealthStatus.Online,
                    "Diagnostics are available.",
                    checkedAt,
                    this.paths.LogsDir)),
            BuiltIn(
                "dramenex.host",
                "Machine Host",
                "Keeps Dramenex services running on this machine.",
                cliVersion,
                ["host", "lifecycle"],
                new ModuleHealth(
                    ModuleHealthStatus.Online,
                    "Machine host is online.",
                    checkedAt,
                    $"PID {Environment.ProcessId}")),
        ];
    }

    /// <summary>
    /// Every module gets the same builtin source kind, first-party trust level, enabled flag and
    /// active lifecycle. Its version is the CLI version passed in.
    /// </summary>
    private static ServiceModuleDescriptor BuiltIn(
        string id,
        string name,
        string description,
        string version,
        IReadOnlyList<string> capabilities,
        ModuleHealth health) =>
        new(
            Id: id,
            Name: name,
            Description: description,
            Version: version,
            SourceKind: "builtin",
            TrustLevel: ModuleTrustLevel.FirstParty,
            Capabilities: capabilities,
            Health: health,
            PackageId: null,
            Enabled: true,
            Lifecycle: ModuleLifecycle.Active);

    /// <summary>
    /// No update check is made: AvailableVersion and LastCheckedAt stay null, and DownloadAvailable
    /// stays false. The message lowercases the enum name, so Beta yields "You're on beta. ..."
    /// </summary>
    private UpdateStatus BuildUpdate(string currentVersion)
    {
        var channel = ReadUpdateChannel();
        return new UpdateStatus(
            CurrentVersion: currentVersion,
            AvailableVersion: null,
            Channel: channel,
            DownloadAvailable: false,
            LastCheckedAt: null,
            ErrorMessage: null,
            Message: "You're on " + channel.ToString().ToLowerInvariant() + ". Update installation is handled by Dramenex Desktop.");
    }

    private async Task<DiagnosticBundleSummary> BuildDiagnosticsAsync(
        DateTimeOffset generatedAt,
        CancellationToken ct)
    {
        // Log files come back newest first, so the error scan below covers the most recent three.
        var logFiles = this.ListLogFiles();
        var recentErrors = await ReadRecentErrorsAsync(logFiles, ct).ConfigureAwait(false);

        // This local dictionary is also named paths and hides the field, so the field is reached
        // through this.paths within this method.
        var paths = new Dictionary<string, string>
        {
            ["homeDir"] = this.paths.HomeDir,
            ["logsDir"] = this.paths.LogsDir,
            ["settingsFile"] = this.paths.SettingsFile,
            ["daemonStateFile"] = this.paths.DaemonStateFile,
            ["sqliteFile"] = this.paths.SqliteFile,
        };

        var runtime = new Dictionary<string, string>
        {
            ["processId"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            ["baseDirectory"] = AppContext.BaseDirectory,
            ["framework"] = RuntimeInformation.FrameworkDescription,
            ["os"] = RuntimeHostPlatform.Description,
            ["architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
        };

        return new DiagnosticBundleSummary(logFiles, recentErrors, paths, runtime, generatedAt);
    }

    private IReadOnlyList<DiagnosticLogFile> ListLogFiles()
    {
        try
        {
            if (!Directory.Exists(this.paths.LogsDir))
            {
                return [];
            }

            // This keeps the 8 most recently written *.log files. Each file's last line is found
            // by reading through the whole file. When a FileInfo reports that its file no longer
            // exists, the size is set to 0 and the time to null.
            return Directory.EnumerateFiles(this.paths.LogsDir, "*.log")
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Take(8)
                .Select(info => new DiagnosticLogFile(
                    info.FullName,
                    info.Exists ? info.Length : 0,
                    info.Exists ? info.LastWriteTimeUtc : null,
                    TryReadTailLine(info.FullName)))
                .ToArray();
        }
        catch (Exception ex)
        {
            // Any failure here, such as a denied directory listing, gives an empty list, so the
            // snapshot still builds.
            this.logger.LogDebug(ex, "Failed to list daemon log files.");
            return [];
        }
    }

    private static async Task<IReadOnlyList<string>> ReadRecentErrorsAsync(
        IReadOnlyList<DiagnosticLogFile> logFiles,
        CancellationToken ct)
    {
        var errors = new List<string>();

        // Each of the newest three files is scanned from its last line backwards, and the total is
        // capped at 8 lines. For example, if the newest file has 5 matching lines and the next has
        // 10, the result is those 5 followed by the last 3 matches from the second file.
        foreach (var logFile in logFiles.Take(3))
        {
            if (errors.Count >= 8)
            {
                break;
            }

            try
            {
                // The whole file is loaded into memory so that its lines can be walked in reverse.
                var lines = await File.ReadAllLinesAsync(logFile.Path, ct).ConfigureAwait(false);
                foreach (var line in lines.Reverse())
                {
                    if (errors.Count >= 8)
                    {
                        break;
                    }

                    // This is a case-insensitive substring match, so words such as "errors" or
                    // "Failed" also count.
                    if (line.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                        line.Contains("exception", StringComparison.OrdinalIgnoreCase) ||
                        line.Contains("failed", StringComparison.OrdinalIgnoreCase))
                    {
                        // Matched lines are cut to their first 280 characters.
                        errors.Add(line.Length > 280 ? line[..280] : line);
                    }
                }
            }
            catch
            {
                // Diagnostics should remain best-effort while an app is running.
            }
        }

        return errors;
    }

    private static string? TryReadTailLine(string path)
    {
        try
        {
            // An empty file yields null through LastOrDefault, the same as an unreadable one.
            return File.ReadLines(path).LastOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the string properties startTime and screenUrl are read; a missing or non-string value
    /// becomes null. If the root is not an object, TryGetProperty throws, and the catch turns the
    /// whole view into null.
    /// </summary>
    private async Task<DaemonStateView?> TryReadDaemonStateAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(this.paths.DaemonStateFile))
            {
                return null;
            }

            using var document = JsonDocument.Parse(
                await File.ReadAllTextAsync(this.paths.DaemonStateFile, ct).ConfigureAwait(false));
            var root = document.RootElement;

            return new DaemonStateView(
                root.TryGetProperty("startTime", out var startTime) && startTime.ValueKind == JsonValueKind.String
                    ? startTime.GetString()
                    : null,
                root.TryGetProperty("screenUrl", out var screenUrl) && screenUrl.ValueKind == JsonValueKind.String
                    ? screenUrl.GetString()
                    : null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The channel is read from update-channel.json in the home directory. Its value is trimmed and
    /// lowercased, so " Beta " maps to Beta. Unknown values, a missing file or property, and any
    /// read or parse error all give Stable.
    /// </summary>
    private UpdateChannel ReadUpdateChannel()
    {
        try
        {
            var path = Path.Combine(this.paths.HomeDir, "update-channel.json");
            if (!File.Exists(path))
            {
                return UpdateChannel.Stable;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("channel", out var channel) ||
                channel.ValueKind != JsonValueKind.String)
            {
                return UpdateChannel.Stable;
            }

            return channel.GetString()?.Trim().ToLowerInvariant() switch
            {
                "canary" => UpdateChannel.Canary,
                "beta" => UpdateChannel.Beta,
                "dev" => UpdateChannel.Dev,
                _ => UpdateChannel.Stable,
            };
        }
        catch
        {
            return UpdateChannel.Stable;
        }
    }

    /// <summary>
    /// RoundtripKind keeps an explicit offset or Z from the text. A null or unparseable value gives
    /// null.
    /// </summary>
    private static DateTimeOffset? TryParseDateTime(string? value) =>
        DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? parsed
            : null;

    private static string FriendlyOs()
    {
        // Android is tested first, so that it takes precedence over the generic platform checks
        // below. On an unrecognised platform, the raw OS description is returned.
        if (RuntimeHostPlatform.IsNativeAndroid)
        {
            return "Android";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "Windows";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "macOS";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "Linux";
        }

        return RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// This record carries only the two values BuildAsync uses from the state file.
    /// </summary>
    private sealed record DaemonStateView(string? StartTimeIso, string? ScreenUrl);
}
