/*
 * Scans the top level of a set of root folders for launchable files (shortcuts, web links,
 * executables, application references and Linux .desktop entries) and lets a caller list them or
 * launch one by id. Each scan turns every matching file into an entry with a hashed id, a label, a
 * kind and a detail line. The list and launch calls both rescan the disk and keep no cache, so an
 * id stays usable only while its file's path is unchanged. A launch finds the entry by id and
 * passes its label and path to the headless registry. The registry's result then becomes a JSON
 * response record.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

using Dramenex.Daemon.Screen;
using Dramenex.Daemon.Screen.Headless;

namespace Dramenex.Daemon.NativeApps;

public sealed class NativeDesktopAppCatalog
{
    /// <summary>
    /// Matched case-insensitively, so "App.LNK" counts; files with any other extension are never
    /// listed.
    /// </summary>
    private static readonly HashSet<string> LaunchableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lnk",
        ".url",
        ".exe",
        ".appref-ms",
        ".desktop"
    };

    /// <summary>
    /// Invoked at the start of every scan, so the set of roots is worked out again each time rather
    /// than fixed at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _desktopRoots;
    private readonly HeadlessNativeAppRegistry _headlessNativeApps;

    public NativeDesktopAppCatalog(HeadlessNativeAppRegistry headlessNativeApps)
        : this(DefaultDesktopRoots, headlessNativeApps) { }

    /// <summary>
    /// Lets roots be supplied directly, paired with a new registry of its own.
    /// </summary>
    internal NativeDesktopAppCatalog(Func<IReadOnlyList<string>> desktopRoots)
        : this(desktopRoots, new HeadlessNativeAppRegistry()) { }

    internal NativeDesktopAppCatalog(
        Func<IReadOnlyList<string>> desktopRoots,
        HeadlessNativeAppRegistry headlessNativeApps)
    {
        _desktopRoots = desktopRoots;
        _headlessNativeApps = headlessNativeApps;
    }

    /// <summary>
    /// The scan runs synchronously and the result is wrapped in a finished task; cancellation is
    /// checked once, before scanning starts.
    /// </summary>
    public Task<NativeDesktopAppListResponse> ListAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var apps = EnumerateEntries()
            .Select(static entry => entry.ToDto())
            .ToArray();
        return Task.FromResult(new NativeDesktopAppListResponse(
            Ok: true,
            Apps: apps));
    }

    public async Task<NativeDesktopAppLaunchResponse> LaunchAsync(
        NativeDesktopAppLaunchRequest request,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.AppId))
        {
            return new NativeDesktopAppLaunchResponse(
                Ok: false,
                Error: "appId required",
                null,
                null);
        }

        // Ids are matched ordinally against freshly scanned entries, and StableId only produces
        // lowercase hex, so an id sent in upper case will not be found.
        var entry = EnumerateEntries()
            .FirstOrDefault(item => string.Equals(item.Id, request.AppId, StringComparison.Ordinal));
        if (entry is null)
        {
            return new NativeDesktopAppLaunchResponse(
                Ok: false,
                Error: "native app not found",
                null,
                null);
        }

        // Awaiting an already finished task continues at once, so the launch below runs on the
        // calling thread.
        await Task.CompletedTask.ConfigureAwait(false);
        var outcome = _headlessNativeApps.Launch(entry.Label, entry.Path);
        // A failed launch still returns the matched app, so the caller can see which entry failed;
        // Source stays null.
        if (!outcome.Ok)
        {
            return new NativeDesktopAppLaunchResponse(
                Ok: false,
                Error: outcome.Error,
                entry.ToDto(),
                null);
        }

        return new NativeDesktopAppLaunchResponse(
            Ok: true,
            Error: null,
            entry.ToDto(),
            outcome.Source);
    }

    /// <summary>
    /// Paths are deduplicated case-insensitively across roots, so a file reached through two roots
    /// is listed once. Entries whose label comes back null or blank are dropped, which includes
    /// hidden .desktop files. Ordering by label and then by path keeps the output stable, so
    /// "Editor.lnk" and "editor.url" tie on label and are ordered by their full paths.
    /// </summary>
    internal IReadOnlyList<NativeDesktopAppEntry> EnumerateEntries()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<NativeDesktopAppEntry>();
        foreach (var root in _desktopRoots())
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            foreach (var path in SafeEnumerateFiles(root))
            {
                var extension = Path.GetExtension(path);
                if (!LaunchableExtensions.Contains(extension) || !seen.Add(path))
                {
                    continue;
                }

                var label = string.Equals(extension, ".desktop", StringComparison.OrdinalIgnoreCase)
                    ? ReadDesktopEntryName(path)
                    : Path.GetFileNameWithoutExtension(path).Trim();
                if (string.IsNullOrWhiteSpace(label))
                {
                    continue;
                }

                entries.Add(new NativeDesktopAppEntry(
                    StableId(path),
                    label,
                    NormalizeKind(extension),
                    DetailFor(path, extension),
                    path));
            }
        }

        return entries
            .OrderBy(static entry => entry.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Linux uses the XDG application folders; every other OS uses the user and shared desktop
    /// folders.
    /// </summary>
    private static IReadOnlyList<string> DefaultDesktopRoots()
    {
        var roots = new List<string>();
        if (OperatingSystem.IsLinux())
        {
            AddLinuxApplicationRoots(roots);
        }
        else
        {
            AddSpecialFolder(roots, Environment.SpecialFolder.DesktopDirectory);
            AddSpecialFolder(roots, Environment.SpecialFolder.CommonDesktopDirectory);
        }
        return roots
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// With XDG_DATA_HOME unset, "/home/u" yields "/home/u/.local/share/applications".
    /// XDG_DATA_DIRS "/opt/share: :/usr/share" yields roots under "/opt/share" and "/usr/share",
    /// because the blank middle piece becomes empty after trimming and is removed.
    /// </summary>
    private static void AddLinuxApplicationRoots(List<string> roots)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(dataHome) && !string.IsNullOrWhiteSpace(home))
        {
            dataHome = Path.Combine(home, ".local", "share");
        }
        if (!string.IsNullOrWhiteSpace(dataHome))
        {
            roots.Add(Path.Combine(dataHome, "applications"));
        }

        var dataDirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        if (string.IsNullOrWhiteSpace(dataDirs))
        {
            dataDirs = "/usr/local/share:/usr/share";
        }
        foreach (var entry in dataDirs.Split(
                     ':',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            roots.Add(Path.Combine(entry, "applications"));
        }
    }

    private static void AddSpecialFolder(List<string> roots, Environment.SpecialFolder folder)
    {
        try
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(path))
            {
                roots.Add(path);
            }
        }
        catch
        {
            // Some profiles do not register every desktop-adjacent special folder.
        }
    }

    /// <summary>
    /// ToArray forces the enumeration inside the try, so errors raised while iterating are caught
    /// too and an unreadable root simply contributes nothing.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(string root)
    {
        try
        {
            return Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The full path is uppercased on Windows so that case variants of one path give the same id.
    /// The first 12 bytes of the SHA-256 hash become 24 lowercase hex characters after "desktop:".
    /// </summary>
    private static string StableId(string path)
    {
        var normalized = Path.GetFullPath(path);
        var comparable = OperatingSystem.IsWindows()
            ? normalized.ToUpperInvariant()
            : normalized;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(comparable));
        return "desktop:" + Convert.ToHexString(bytes, 0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// Reads only keys inside the [Desktop Entry] section; a header for any other section turns
    /// reading off until that section header appears again. A null result means the file is
    /// skipped.
    /// </summary>
    private static string? ReadDesktopEntryName(string path)
    {
        try
        {
            var inDesktopEntry = false;
            string? name = null;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    inDesktopEntry = string.Equals(line, "[Desktop Entry]", StringComparison.Ordinal);
                    continue;
                }

                if (!inDesktopEntry || line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                // Only the exact key=value spelling matches, ignoring case; a match hides the
                // entry however late in the section it appears.
                if (line.Equals("Hidden=true", StringComparison.OrdinalIgnoreCase)
                    || line.Equals("NoDisplay=true", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Localized keys such as "Name[de]=" do not match, a bare "Name=" is ignored, and
                // when Name appears more than once the last one wins.
                if (line.StartsWith("Name=", StringComparison.Ordinal) && line.Length > "Name=".Length)
                {
                    name = line["Name=".Length..].Trim();
                }
            }

            // With no usable Name, the file name without its extension is used as the label.
            return string.IsNullOrWhiteSpace(name)
                ? Path.GetFileNameWithoutExtension(path).Trim()
                : name;
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeKind(string extension) =>
        extension.ToLowerInvariant() switch
        {
            ".lnk" => "shortcut",
            ".url" => "url",
            ".appref-ms" => "appref",
            ".exe" => "executable",
            ".desktop" => "desktop-entry",
            _ => "file",
        };

    /// <summary>
    /// For "/usr/share/applications/foo.desktop" the result is "Linux application - foo.desktop".
    /// </summary>
    private static string DetailFor(string path, string extension)
    {
        var kind = NormalizeKind(extension);
        var prefix = kind switch
        {
            "shortcut" => "Desktop shortcut",
            "url" => "Desktop web link",
            "appref" => "Desktop application reference",
            "executable" => "Desktop executable",
            "desktop-entry" => "Linux application",
            _ => "Desktop launcher",
        };
        return prefix + " - " + Path.GetFileName(path);
    }
}

/// <summary>
/// Path is kept for launching; ToDto leaves it out, so responses carry only id, label, kind and
/// detail.
/// </summary>
internal sealed record NativeDesktopAppEntry(
    string Id,
    string Label,
    string Kind,
    string? Detail,
    string Path)
{
    public NativeDesktopApp ToDto() => new(
        Id,
        Label,
        Kind,
        Detail);
}

public sealed record NativeDesktopApp(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("detail")] string? Detail = null);

public sealed record NativeDesktopAppListResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("apps")] IReadOnlyList<NativeDesktopApp> Apps);

public sealed record NativeDesktopAppLaunchRequest(
    [property: JsonPropertyName("appId")] string AppId);

/// <summary>
/// Source is filled only on a successful launch, taken from the registry's outcome.
/// </summary>
public sealed record NativeDesktopAppLaunchResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("app")] NativeDesktopApp? App = null,
    [property: JsonPropertyName("source")] ScreenSource? Source = null);
