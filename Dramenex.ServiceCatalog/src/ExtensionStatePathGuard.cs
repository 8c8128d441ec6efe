/*
 * Reports whether a path or any existing ancestor is a reparse point, walking upward until the
 * filesystem root or an optional boundary. When an environment flag marks a native Android target,
 * the boundary comes from a second variable and must be an existing, non-reparse
 * "/data/user/<n>/<pkg>/files" or "/data/data/<pkg>/files" directory containing the path;
 * otherwise InvalidDataException is thrown. Attribute lookups that are denied or fail with I/O
 * errors count as reparse points.
 */
namespace Dramenex.ServiceCatalog;

public static class ExtensionStatePathGuard
{
    /// <summary>
    /// The boundary is resolved before any attribute check, so a bad Android setup throws here
    /// instead of returning.
    /// </summary>
    public static bool HasExistingReparseAncestor(string path)
        => HasExistingReparseAncestor(path, File.GetAttributes, ResolveTrustedAndroidFilesRoot(path));

    internal static bool HasExistingReparseAncestor(
        string path,
        Func<string, FileAttributes> getAttributes,
        string? trustedBoundary)
    {
        var current = Path.GetFullPath(path);
        // A blank boundary means no limit, and the walk runs to the filesystem root.
        var boundary = string.IsNullOrWhiteSpace(trustedBoundary) ? null : Path.GetFullPath(trustedBoundary);
        // The start must lie at or under the boundary, or the walk would climb past it.
        if (boundary != null && !IsInsideOrEqual(boundary, current))
        {
            throw new InvalidDataException("The extension state path escaped its trusted Android app-private root.");
        }

        while (true)
        {
            try
            {
                // Missing entries fall through the empty catches, so a not-yet-created path is
                // judged by its parents.
                if ((getAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Unreadable attributes are treated the same as finding a reparse point.
                return true;
            }
            catch (IOException)
            {
                return true;
            }

            // The boundary entry is tested before stopping, so a boundary that is itself a reparse
            // point yields true.
            if (boundary != null && string.Equals(current, boundary, PathComparison))
            {
                return false;
            }

            var parent = Directory.GetParent(current)?.FullName;
            // GetParent gives null at the root; the equality test also ends the loop if a parent
            // equals its child.
            if (parent is null || string.Equals(parent, current, PathComparison))
            {
                return false;
            }

            current = parent;
        }
    }

    internal static string? ResolveTrustedAndroidFilesRoot(string path)
    {
        // Unless the flag is exactly "1", no boundary applies.
        if (Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_NATIVE_TARGET") != "1")
        {
            return null;
        }

        var root = Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_APP_PRIVATE_FILES_ROOT");
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidDataException("The native Android app-private files root is unavailable.");
        }

        var normalized = Path.GetFullPath(root);
        // Passing the root as its own boundary checks only the root entry, not "/data" above it.
        if ((!OperatingSystem.IsLinux() && !OperatingSystem.IsAndroid())
            || !IsAndroidPrivateFilesRoot(normalized)
            || !Directory.Exists(normalized)
            || HasExistingReparseAncestor(normalized, File.GetAttributes, normalized)
            || !IsInsideOrEqual(normalized, Path.GetFullPath(path)))
        {
            throw new InvalidDataException("The native Android app-private files root is invalid.");
        }

        return normalized;
    }

    // The native host may receive only a canonical Android "<app-private>/files"
    // root.
    private static bool IsAndroidPrivateFilesRoot(string path)
    {
        // "/data/user/0/com.example_app/files" splits into five segments with the package at index
        // 3; "/data/data/com.example/files" gives four with index 2.
        var segments = path.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var packageIndex = -1;

        if (segments.Length == 5
            && segments[0] == "data"
            && segments[1] == "user"
            && int.TryParse(segments[2], out _)
            && segments[4] == "files")
        {
            packageIndex = 3;
        }
        else if (segments.Length == 4
                 && segments[0] == "data"
                 && segments[1] == "data"
                 && segments[3] == "files")
        {
            packageIndex = 2;
        }

        // The package segment allows only ASCII letters, digits, dots and underscores, so a hyphen
        // fails.
        return packageIndex >= 0
            && segments[packageIndex].Length > 0
            && segments[packageIndex].All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '.' or '_');
    }

    internal static bool IsInsideOrEqual(string root, string candidate)
    {
        // Root "/a/b" with "/a/b/c" gives "c" (inside); with "/a/bc" it gives "../bc" (outside); a
        // rooted result, such as another drive, is rejected.
        var relative = Path.GetRelativePath(root, candidate);
        return relative == "."
            || (!Path.IsPathRooted(relative)
                && relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal));
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows only.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
