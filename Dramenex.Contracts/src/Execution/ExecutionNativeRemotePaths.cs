using System;
using System.Collections.Generic;
using System.Linq;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Canonical Dramenex OS / RemoteNode native destination paths.
///
/// This is deliberately separate from <c>SourcePaths</c>: local Windows,
/// Linux, and macOS source paths are not remote RemoteNode destination paths.
/// Absolute paths are reduced to one lexical form so equivalent spellings
/// cannot become different native authority, auth, verification, or execution
/// destinations.
/// </summary>
public static class ExecutionNativeRemotePaths
{
    public const string Windows = "windows";
    public const string Linux = "linux";
    public const string MacOs = "macos";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Windows" is unsupported.
    /// </summary>
    public static bool IsSupportedOperatingSystem(string targetOperatingSystem) =>
        targetOperatingSystem is Windows or Linux or MacOs;

    /// <summary>
    /// Canonicalises an absolute native destination path without touching the
    /// filesystem and without changing its meaning. Relative, dot-segment or
    /// empty-segment paths are rejected rather than normalised, because the
    /// caller must present the exact authorised destination.
    /// </summary>
    public static bool TryCanonicalizeAbsolute(
        string path,
        string targetOperatingSystem,
        out string canonicalPath)
    {
        canonicalPath = string.Empty;
        // Length must be 1 to 1024, and control characters are refused on every target.
        if (path == null || path.Length is < 1 or > 1024 || path.Any(char.IsControl) ||
            !IsSupportedOperatingSystem(targetOperatingSystem))
        {
            return false;
        }

        return targetOperatingSystem == Windows
            ? TryCanonicalizeWindows(path, out canonicalPath)
            : TryCanonicalizeUnix(path, out canonicalPath);
    }

    public static bool IsCanonicalAbsolute(string path, string targetOperatingSystem)
    {
        // Windows compares ignoring case, so a lower-case drive letter still counts as canonical,
        // but a trailing separator does not.
        return TryCanonicalizeAbsolute(path, targetOperatingSystem, out var canonical) &&
               string.Equals(path, canonical, targetOperatingSystem == Windows
                   ? StringComparison.OrdinalIgnoreCase
                   : StringComparison.Ordinal);
    }

    /// <summary>
    /// Target-OS file-system comparison. Unix destinations are byte-exact after
    /// canonicalisation; Windows NTFS destinations deliberately compare
    /// ASCII-case-insensitively while preserving the stored/announced spelling.
    /// </summary>
    public static bool IsEqual(string left, string right, string targetOperatingSystem)
    {
        if (!TryCanonicalizeAbsolute(left, targetOperatingSystem, out var canonicalLeft) ||
            !TryCanonicalizeAbsolute(right, targetOperatingSystem, out var canonicalRight))
        {
            return false;
        }

        return string.Equals(
            canonicalLeft,
            canonicalRight,
            targetOperatingSystem == Windows
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);
    }

    /// <summary>
    /// Target-OS aware containment check. A destination must be exactly the
    /// allowed root or a child beneath it. Sibling names that merely share a
    /// prefix (<c>root-other</c>, <c>/root-other</c>) do not match.
    /// </summary>
    public static bool IsWithin(string path, string root, string targetOperatingSystem)
    {
        if (!TryCanonicalizeAbsolute(path, targetOperatingSystem, out var canonicalPath) ||
            !TryCanonicalizeAbsolute(root, targetOperatingSystem, out var canonicalRoot))
        {
            return false;
        }

        var comparison = targetOperatingSystem == Windows
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (string.Equals(canonicalPath, canonicalRoot, comparison))
        {
            return true;
        }

        var separator = targetOperatingSystem == Windows ? '\\' : '/';
        // A bare "/" root already ends in the separator; appending another would demand a "//"
        // prefix that canonical paths never have.
        if (canonicalRoot.Length == 1 && canonicalRoot[0] == separator)
        {
            return canonicalPath.StartsWith(canonicalRoot, comparison);
        }

        if (targetOperatingSystem == Windows && canonicalRoot.Length == 3 && canonicalRoot[2] == separator)
        {
            // After canonicalisation this is the only valid Windows volume
            // prefix form; containment still requires an ASCII-case-insensitive
            // match of the volume root.
            return canonicalPath.StartsWith(canonicalRoot, comparison);
        }

        // The separator is appended so that a shared prefix is not enough: root "/srv/app"
        // contains "/srv/app/x" but not "/srv/app2".
        return canonicalPath.StartsWith(canonicalRoot + separator, comparison);
    }

    public static bool IsWithinAny(
        string path,
        IReadOnlyList<string> roots,
        string targetOperatingSystem)
    {
        // A null or empty root list allows nothing.
        if (roots == null || roots.Count == 0)
        {
            return false;
        }

        foreach (var root in roots)
        {
            if (IsWithin(path, root, targetOperatingSystem))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryCanonicalizeWindows(string path, out string canonicalPath)
    {
        canonicalPath = string.Empty;
        // Refuses any colon after the drive colon, so a stream suffix such as "C:\a:s" cannot name
        // something other than "C:\a". Forward slashes are refused rather than rewritten.
        if (path.Length < 3 || !IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\' ||
            path.Contains('/') || path.IndexOf(':', 2) >= 0)
        {
            return false;
        }

        if (path.Length == 3)
        {
            // Only the drive letter is upper-cased, so "c:\Data" becomes "C:\Data"; the rest keeps
            // the caller's spelling.
            canonicalPath = char.ToUpperInvariant(path[0]) + ":\\";
            return true;
        }

        // Only one trailing separator is dropped: "C:\a\" becomes "C:\a", while "C:\a\\" keeps an
        // empty segment and fails.
        if (path[^1] == '\\')
        {
            path = path[..^1];
        }

        var segments = path[3..].Split('\\');
        if (segments.Any(segment =>
                segment.Length == 0 ||
                segment == "." ||
                segment == ".." ||
                segment[^1] is ' ' or '.' ||
                segment.Any(character => character is '"' or '*' or '<' or '>' or '?' or '|') ||
                IsWindowsReservedName(segment)))
        {
            return false;
        }

        canonicalPath = char.ToUpperInvariant(path[0]) + ":\\" + string.Join('\\', segments);
        return true;
    }

    private static bool TryCanonicalizeUnix(string path, out string canonicalPath)
    {
        canonicalPath = string.Empty;
        // A backslash is refused even though Unix allows it in file names.
        if (path[0] != '/' || path.Contains('\\'))
        {
            return false;
        }

        if (path == "/")
        {
            canonicalPath = path;
            return true;
        }

        if (path[1] == '/')
        {
            return false;
        }

        if (path[^1] == '/')
        {
            path = path[..^1];
        }

        var segments = path[1..].Split('/');
        if (segments.Any(segment =>
                segment.Length == 0 ||
                segment == "." ||
                segment == ".."))
        {
            return false;
        }

        canonicalPath = "/" + string.Join('/', segments);
        return true;
    }

    private static bool IsWindowsReservedName(string segment)
    {
        // Device names stay reserved whatever the extension, so "NUL.txt" is checked by its stem
        // before the first dot.
        var stem = segment.Split('.', 2)[0];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matches COM1 to COM9 and LPT1 to LPT9; COM0 and COM10 pass as ordinary names.
        return stem.Length == 4 &&
               (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
               stem[3] is >= '1' and <= '9';
    }

    private static bool IsAsciiLetter(char value) => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z';
}
