namespace Dramenex.CodeAgent;

/// <summary>
/// Resolves agent-supplied paths relative to the session working directory and,
/// where appropriate, enforces that they stay inside it.
/// </summary>
public static class WorkingDirectoryGuard
{
    /// <summary>
    /// Resolves <paramref name="userSuppliedPath"/> against <paramref name="workingDirectory"/>.
    /// When <paramref name="allowEscape"/> is false, an absolute path or a <c>..</c> traversal that lands
    /// outside the working directory is rejected; relative paths still resolve against the working directory.
    /// </summary>
    public static string Resolve(string workingDirectory, string userSuppliedPath, bool allowEscape = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(workingDirectory);
        ArgumentException.ThrowIfNullOrEmpty(userSuppliedPath);

        // A rooted input ignores the working directory. GetFullPath collapses ".." segments, so
        // the check below sees the final location.
        var resolved = Path.IsPathRooted(userSuppliedPath)
            ? Path.GetFullPath(userSuppliedPath)
            : Path.GetFullPath(Path.Combine(workingDirectory, userSuppliedPath));

        if (allowEscape)
        {
            return resolved;
        }

        // The root and the candidate both go through link resolution. A symlink inside the root
        // that points outside, or a linked root, is then compared by its real target.
        var rootFull = TrimEndingDirectorySeparator(ResolveLinkAware(TrimEndingDirectorySeparator(Path.GetFullPath(workingDirectory))));
        var candidateFull = TrimEndingDirectorySeparator(ResolveLinkAware(resolved));
        // The appended separator stops a sibling such as "/work-other" from passing the StartsWith
        // test for the root "/work".
        var prefix = rootFull + Path.DirectorySeparatorChar;

        // The comparison ignores case only on platforms whose file systems are usually case-insensitive.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!candidateFull.Equals(rootFull, comparison) &&
            !candidateFull.StartsWith(prefix, comparison))
        {
            throw new UnauthorizedAccessException($"Refusing to operate outside the session working directory: {resolved}");
        }

        return resolved;
    }

    /// <summary>
    /// True for permission modes that intentionally unlock out-of-root writes.
    /// Restricted modes keep path operations inside the session working directory.
    /// </summary>
    public static bool PermissionModeAllowsEscape(string? permissionMode)
    {
        return string.Equals(permissionMode, "bypassPermissions", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the path one segment at a time and replaces each existing segment with its final link
    /// target, so links in parent folders are followed too. Segments that do not exist yet are
    /// appended unchanged, which lets paths to new files resolve.
    /// </summary>
    private static string ResolveLinkAware(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root))
        {
            return fullPath;
        }

        var current = root;
        foreach (var segment in fullPath[root.Length..].Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(current, segment);
            var info = GetExistingFileSystemInfo(candidate);
            current = info is null ? candidate : ResolveExistingLink(info);
        }

        return Path.GetFullPath(current);
    }

    private static FileSystemInfo? GetExistingFileSystemInfo(string path)
    {
        if (Directory.Exists(path))
        {
            return new DirectoryInfo(path);
        }

        return File.Exists(path) ? new FileInfo(path) : null;
    }

    private static string ResolveExistingLink(FileSystemInfo info)
    {
        if (string.IsNullOrEmpty(info.LinkTarget))
        {
            return info.FullName;
        }

        // returnFinalTarget follows chains of links. If no target resolves, the link's own path is
        // kept.
        var resolved = info.ResolveLinkTarget(returnFinalTarget: true);
        return resolved?.FullName ?? info.FullName;
    }

    /// <summary>
    /// Strips trailing separators. A root path loses only alternate separators, so on Windows "C:\"
    /// keeps its backslash.
    /// </summary>
    private static string TrimEndingDirectorySeparator(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var rootPath = Path.GetPathRoot(fullPath);
        var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return !string.Equals(
                trimmed,
                rootPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : fullPath.TrimEnd(Path.AltDirectorySeparatorChar);
    }
}
