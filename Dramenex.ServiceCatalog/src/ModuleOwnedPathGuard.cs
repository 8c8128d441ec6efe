/*
 * Confines file-system work to a module root. It derives the fixed compile-cache, uninstall-export
 * and uninstall-audit subfolders, resolves candidates to full paths, and checks containment by
 * case-insensitive prefix comparison. It also walks ancestors to reject reparse points whose link
 * targets land outside the root. TryResolveRelative feeds TryResolveInside, which joins the
 * containment check with that reparse walk, and TryEnumerateFilesWithoutEscaping repeats the same
 * checks per directory and file during a stack-based walk. Resolution problems become false
 * results or error strings; only RequireRoot and the delete helpers let exceptions out. Every
 * member is static and keeps no state.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

public static class ModuleOwnedPathGuard
{
    /// <summary>
    /// RequireRoot throws for a null or whitespace root, so these three helpers fail fast instead
    /// of building a relative subfolder.
    /// </summary>
    public static string CompileCacheRoot(string modulesRoot) =>
        Path.GetFullPath(Path.Combine(RequireRoot(modulesRoot), ".compile-cache"));

    public static string ExportRoot(string modulesRoot) =>
        Path.GetFullPath(Path.Combine(RequireRoot(modulesRoot), ".uninstall-exports"));

    public static string AuditRoot(string modulesRoot) =>
        Path.GetFullPath(Path.Combine(RequireRoot(modulesRoot), ".uninstall-audit"));

    /// <summary>
    /// Inputs that cannot be resolved count as outside.
    /// </summary>
    public static bool IsInside(string root, string candidate)
    {
        if (!TryGetFullPath(root, out var fullRoot)
            || !TryGetFullPath(candidate, out var fullCandidate))
        {
            return false;
        }

        var normalizedRoot = TrimPath(fullRoot);
        var normalizedCandidate = TrimPath(fullCandidate);
        // Trailing separators are trimmed first, so 'C:\m\' equals 'C:\m' and 'C:\m\a' is inside
        // it. 'C:\mods' is not inside 'C:\m', because a separator must follow the root prefix.
        return string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(
                normalizedRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || normalizedCandidate.StartsWith(
                normalizedRoot + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false instead of throwing for blank input and for the exceptions Path.GetFullPath
    /// raises on malformed or overlong paths; fullPath stays empty in those cases.
    /// </summary>
    public static bool TryGetFullPath(string path, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(path);
            return !string.IsNullOrWhiteSpace(fullPath);
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or NotSupportedException
                or PathTooLongException
                or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks run in order: resolution, lexical containment, then the reparse walk. fullPath is set
    /// only when all three pass, and error names the first check that failed.
    /// </summary>
    public static bool TryResolveInside(
        string root,
        string candidate,
        out string fullPath,
        out string? error)
    {
        fullPath = "";
        error = null;
        if (!TryGetFullPath(candidate, out var fullCandidate))
        {
            error = "Path could not be resolved.";
            return false;
        }

        if (!IsInside(root, fullCandidate))
        {
            error = "Path is outside the owned root.";
            return false;
        }

        // Lexical containment alone is not enough, because a link inside the root can point
        // elsewhere; the walk inspects the candidate and each ancestor up to the root.
        if (EscapesViaReparse(root, fullCandidate))
        {
            error = "Path escapes the owned root through a reparse point.";
            return false;
        }

        fullPath = fullCandidate;
        return true;
    }

    /// <summary>
    /// Rooted input is rejected up front because Path.Combine discards the first argument when the
    /// second is rooted. '..' segments are still accepted here and are caught by containment once
    /// GetFullPath collapses them; for example, '../x' under /m resolves to /x and fails.
    /// </summary>
    public static bool TryResolveRelative(
        string root,
        string relative,
        out string fullPath,
        out string? error)
    {
        fullPath = "";
        error = null;
        if (string.IsNullOrWhiteSpace(relative))
        {
            error = "Relative path is empty.";
            return false;
        }

        if (Path.IsPathRooted(relative) || Path.IsPathFullyQualified(relative))
        {
            error = "Rooted paths are not allowed.";
            return false;
        }

        if (!TryGetFullPath(root, out var fullRoot))
        {
            error = "Owned root could not be resolved.";
            return false;
        }

        return TryResolveInside(
            fullRoot,
            Path.Combine(fullRoot, relative),
            out fullPath,
            out error);
    }

    /// <summary>
    /// A path that does not exist is not a reparse point. Any IO, access or argument failure while
    /// reading attributes counts as one, so callers treat unreadable entries as unsafe.
    /// </summary>
    public static bool IsReparsePoint(string path)
    {
        try
        {
            if (!PathExists(path))
            {
                return false;
            }

            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// Walks from the path up through its parents until it reaches the root or the file-system top.
    /// It returns true at the first reparse point whose final target cannot be resolved or lies
    /// outside the root, and unresolvable inputs also count as escaping.
    /// </summary>
    public static bool EscapesViaReparse(string root, string path)
    {
        if (!TryGetFullPath(root, out var fullRoot)
            || !TryGetFullPath(path, out var current))
        {
            return true;
        }

        while (!string.IsNullOrWhiteSpace(current))
        {
            if (IsReparsePoint(current)
                && (!TryResolveLinkTarget(current, out var target) || !IsInside(fullRoot, target)))
            {
                return true;
            }

            // The reparse test above runs before this equality check, so a root that is itself a
            // link pointing elsewhere still reports an escape.
            if (string.Equals(TrimPath(current), TrimPath(fullRoot), StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // GetParent yields null at a drive or file-system root; the equality guard also stops
            // the loop if a parent ever repeats.
            var parent = Directory.GetParent(current)?.FullName;
            if (string.IsNullOrWhiteSpace(parent)
                || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            current = parent;
        }

        return false;
    }

    /// <summary>
    /// Appends the full paths of files under directory, depth-first via a stack. A missing
    /// directory is an empty success; a rejected start directory or any directory that fails to
    /// list returns false. Directory reparse points are skipped rather than followed, file reparse
    /// points are kept only when their targets stay inside ownedRoot, and files added before a
    /// failure remain in the collection.
    /// </summary>
    public static bool TryEnumerateFilesWithoutEscaping(
        string directory,
        string ownedRoot,
        ICollection<string> files,
        ICollection<string> errors)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(errors);
        if (!Directory.Exists(directory))
        {
            return true;
        }

        if (!TryGetFullPath(directory, out var fullDirectory) || !IsInside(ownedRoot, fullDirectory))
        {
            errors.Add("Directory is outside the owned root.");
            return false;
        }

        if (IsReparsePoint(fullDirectory))
        {
            errors.Add("Refusing to enumerate a reparse point as an owned directory.");
            return false;
        }

        var pending = new Stack<string>();
        pending.Push(fullDirectory);
        var complete = true;
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            // Directories skipped here add no error and leave complete unchanged.
            if (!IsInside(ownedRoot, current) || IsReparsePoint(current))
            {
                continue;
            }

            string[] children;
            string[] items;
            try
            {
                children = Directory.GetDirectories(current);
                items = Directory.GetFiles(current);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the last path segment goes into the message, and the walk continues with
                // the remaining directories.
                errors.Add($"Failed to enumerate '{Path.GetFileName(current)}': {ex.Message}");
                complete = false;
                continue;
            }

            foreach (var child in children)
            {
                if (!IsReparsePoint(child) && IsInside(ownedRoot, child))
                {
                    pending.Push(child);
                }
            }

            foreach (var item in items)
            {
                if (!IsInside(ownedRoot, item))
                {
                    continue;
                }

                if (IsReparsePoint(item) && EscapesViaReparse(ownedRoot, item))
                {
                    continue;
                }

                files.Add(Path.GetFullPath(item));
            }
        }

        return complete;
    }

    /// <summary>
    /// A missing path is a no-op. A directory at the path raises IOException instead of being
    /// deleted, and File.Delete's own exceptions propagate.
    /// </summary>
    public static void DeleteFileOrThrow(string path)
    {
        if (!PathExists(path))
        {
            return;
        }

        if (Directory.Exists(path) && !File.Exists(path))
        {
            throw new IOException($"Refusing to delete directory '{path}' as a file.");
        }

        File.Delete(path);
    }

    /// <summary>
    /// Does nothing for missing, reparse-point or non-empty directories. It deletes non-recursively
    /// so only an empty directory is removed, and errors from Directory.Delete propagate.
    /// </summary>
    public static void DeleteEmptyDirectoryOrThrow(string path)
    {
        if (!Directory.Exists(path) || IsReparsePoint(path))
        {
            return;
        }

        if (Directory.EnumerateFileSystemEntries(path).Any())
        {
            return;
        }

        Directory.Delete(path, false);
    }

    /// <summary>
    /// Follows the link chain to its final target and returns that target's full path. It returns
    /// false when the entry is not a link, has no resolvable target, or access fails.
    /// </summary>
    private static bool TryResolveLinkTarget(string path, out string target)
    {
        target = "";
        try
        {
            FileSystemInfo info = Directory.Exists(path)
                ? new DirectoryInfo(path)
                : new FileInfo(path);
            if (!info.Exists || !info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return false;
            }

            var resolved = info.ResolveLinkTarget(returnFinalTarget: true);
            if (resolved is null || string.IsNullOrWhiteSpace(resolved.FullName))
            {
                return false;
            }

            target = Path.GetFullPath(resolved.FullName);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lookup failures read as absent.
    /// </summary>
    private static bool PathExists(string path)
    {
        try
        {
            return File.Exists(path) || Directory.Exists(path);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static string RequireRoot(string modulesRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        return Path.GetFullPath(modulesRoot);
    }

    private static string TrimPath(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
