/*
 * Reports whether a supervising cell host process is running, using a small JSON file on disk that
 * other processes can read. Register resolves the file path, writes a snapshot holding the current
 * process id and UTC time, and starts a timer that rewrites the snapshot every HeartbeatInterval.
 * IsCellHostAlive reads the same path and treats the host as alive only if that process is still
 * running and the last heartbeat is fresh. Dispose stops the timer and deletes the file, so a
 * clean shutdown reads as not alive at once. A failed write is ignored; the file just ages until
 * it reads as stale.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Dramenex.PlatformServices;

/// <summary>Filesystem-backed liveness for the cell host. Primary: heartbeat file.</summary>
public sealed class CellHostPresenceStore : IDisposable
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// At four heartbeat intervals, up to three missed writes in a row still read as alive.
    /// </summary>
    public static readonly TimeSpan HeartbeatStaleAfter = TimeSpan.FromSeconds(20);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private readonly string _presenceFile;
    private readonly Timer _heartbeat;
    private bool _disposed;

    private CellHostPresenceStore(string presenceFile)
    {
        _presenceFile = presenceFile;
        // Creates the presence folder first, so the first write does not fail on a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(presenceFile)!);
        // Writes once before the timer starts, so the file exists as soon as Register returns
        // rather than after the first tick.
        WriteSnapshot();
        // Both the first delay and the period equal HeartbeatInterval, and each tick rewrites the
        // whole snapshot.
        _heartbeat = new Timer(_ => Touch(), null, HeartbeatInterval, HeartbeatInterval);
    }

    /// <summary>
    /// With neither variable set, this gives &lt;user
    /// profile&gt;/.dramenex/code/presence/cell-host.presence.json.
    /// </summary>
    public static string ResolvePresenceFilePath()
    {
        // A non-blank override path wins over DRAMENEX_HOME_DIR and the profile default.
        var overridePath = Environment.GetEnvironmentVariable("DRAMENEX_CELL_HOST_PRESENCE_FILE");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        var homeDir = Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR");
        if (string.IsNullOrWhiteSpace(homeDir))
        {
            homeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".dramenex",
                "code");
        }

        return Path.Combine(homeDir, "presence", "cell-host.presence.json");
    }

    public static CellHostPresenceStore Register()
    {
        var file = ResolvePresenceFilePath();
        return new CellHostPresenceStore(file);
    }

    public static bool IsCellHostAlive()
    {
        var path = ResolvePresenceFilePath();
        if (!File.Exists(path))
        {
            return false;
        }

        // Every failure counts as not alive: unreadable or partly written JSON, a pid of zero or
        // less, a dead process, or a timestamp that does not parse.
        try
        {
            var json = File.ReadAllText(path);
            var snapshot = JsonSerializer.Deserialize<PresenceSnapshot>(json, JsonOpts);
            if (snapshot is null || snapshot.Pid <= 0)
            {
                return false;
            }

            if (!IsProcessAlive(snapshot.Pid))
            {
                return false;
            }

            if (!DateTimeOffset.TryParse(snapshot.LastHeartbeatUtc, out var lastBeat))
            {
                return false;
            }

            // A beat at 12:00:00 checked at 12:00:19 is 19 s old, which is within 20 s, so alive;
            // checked at 12:00:21 it is stale.
            return DateTimeOffset.UtcNow - lastBeat <= HeartbeatStaleAfter;
        }
        catch
        {
            return false;
        }
    }

    public void Touch() => WriteSnapshot();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the timer is stopped, so later callbacks skip WriteSnapshot and do not
        // recreate the file deleted below.
        _disposed = true;
        _heartbeat.Dispose();
        TryDeletePresenceFile();
    }

    private void WriteSnapshot()
    {
        if (_disposed)
        {
            return;
        }

        var snapshot = new PresenceSnapshot
        {
            Pid = Environment.ProcessId,
            StartedAtUtc = (DateTimeOffset.UtcNow).ToString("O"),
            LastHeartbeatUtc = (DateTimeOffset.UtcNow).ToString("O")
        };

        try
        {
            File.WriteAllText(_presenceFile, JsonSerializer.Serialize(snapshot, JsonOpts));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void TryDeletePresenceFile()
    {
        try
        {
            if (File.Exists(_presenceFile))
            {
                File.Delete(_presenceFile);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing pid or an access error falls into the catch and counts as not running.
    /// </summary>
    private static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stored with camelCase names (pid, startedAtUtc, lastHeartbeatUtc), and the times are
    /// round-trip "O" strings.
    /// </summary>
    private sealed class PresenceSnapshot
    {
        public int Pid { get; set; }
        public string? StartedAtUtc { get; set; }
        public string? LastHeartbeatUtc { get; set; }
    }
}
