/*
 * Reads the per-module JSON state files under <homeDir>/platform-services and checks whether the
 * process a file records is still running. ReadAll calls TryRead for each .json file, and
 * IsProcessAlive tests a resulting snapshot. Failures come back as null, an empty list or false,
 * not as exceptions.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Dramenex.PlatformServices;

public static class PlatformServiceStateReader
{
    private static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(5);

    public static PlatformServiceStateSnapshot? TryRead(
        string homeDir,
        string moduleId)
    {
        if (string.IsNullOrWhiteSpace(homeDir) || string.IsNullOrWhiteSpace(moduleId))
            return null;

        // The path matches the layout PlatformServiceStateWriter writes to.
        string path = Path.Combine(homeDir, "platform-services", $"{moduleId}.json");
        if (!File.Exists(path))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = doc.RootElement;
            DateTimeOffset? started = null;
            if (root.TryGetProperty("startedAt", out var s) &&
                DateTimeOffset.TryParse(s.GetString(), out var sd))
                started = sd;
            // The file's moduleId is used unless it is absent or null. A missing pid becomes 0,
            // which IsProcessAlive treats as not running.
            return new PlatformServiceStateSnapshot(
                root.TryGetProperty("moduleId", out var m) ? m.GetString() ?? moduleId : moduleId,
                root.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pid) ? pid : 0,
                ReadNullableInt(root, "healthPort"),
                ReadNullableInt(root, "screenPort"),
                ReadNullableInt(root, "daemonLoopbackApiPort"),
                started);
        }
        catch
        {
            // Bad JSON, read errors, or a non-string moduleId or startedAt (which makes GetString
            // throw) all produce a null snapshot.
            return null;
        }
    }

    public static IReadOnlyList<PlatformServiceStateSnapshot> ReadAll(string homeDir)
    {
        if (string.IsNullOrWhiteSpace(homeDir))
            return Array.Empty<PlatformServiceStateSnapshot>();
        string dir = Path.Combine(homeDir, "platform-services");
        if (!Directory.Exists(dir))
            return Array.Empty<PlatformServiceStateSnapshot>();

        var result = new List<PlatformServiceStateSnapshot>();
        foreach (string file in Directory.EnumerateFiles(dir, "*.json"))
        {
            // The id comes from the file name, and files that fail to parse are skipped without
            // notice.
            string moduleId = Path.GetFileNameWithoutExtension(file);
            PlatformServiceStateSnapshot? snapshot = TryRead(homeDir, moduleId);
            if (snapshot is not null)
                result.Add(snapshot);
        }
        return result;
    }

    public static bool IsProcessAlive(PlatformServiceStateSnapshot? snapshot)
    {
        if (snapshot is null || snapshot.ProcessId <= 0)
            return false;
        try
        {
            using Process process = Process.GetProcessById(snapshot.ProcessId);
            if (process.HasExited)
                return false;
            // A differing start time means the pid now belongs to another process. For example, a
            // recorded 10:00:00 against 10:00:03 is within 5 s and alive, but 10:00:07 is not.
            // Without StartedAt, only existence is checked.
            if (snapshot.StartedAt is DateTimeOffset expected &&
                (new DateTimeOffset(process.StartTime.ToUniversalTime()) -
                 expected.ToUniversalTime()).Duration() > StartTimeTolerance)
            {
                return false;
            }
            return true;
        }
        catch
        {
            // This is reached when no process has that id or its start time cannot be read.
            return false;
        }
    }

    private static int? ReadNullableInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // Fractional or out-of-range numbers give null. A non-number such as a string makes
        // TryGetInt32 throw, which TryRead turns into a null snapshot.
        return element.TryGetInt32(out int value) ? value : null;
    }
}
