/*
 * Resolves the platform temporary directory to a full path and refuses it if any component of that
 * path is still a reparse point. On macOS the standard /var and /tmp aliases are first rewritten
 * to their /private targets, so these expected system links do not trip the reparse check that
 * follows.
 */
using System;
using System.IO;

namespace Dramenex.ServiceCatalog;

internal static class PrivateWorkTemporaryDirectory
{
    private const string MacOsVarAlias = "/var";
    private const string MacOsVarTarget = "/private/var";
    private const string MacOsTmpAlias = "/tmp";
    private const string MacOsTmpTarget = "/private/tmp";

    public static string ResolvePlatformTemporaryDirectory()
    {
        var path = Path.GetFullPath(Path.GetTempPath());

        if (OperatingSystem.IsMacOS())
        {
            path = ResolveKnownMacOsAlias(path, MacOsVarAlias, MacOsVarTarget);
            path = ResolveKnownMacOsAlias(path, MacOsTmpAlias, MacOsTmpTarget);
        }

        if (HasReparseAncestor(path))
        {
            throw new InvalidDataException("The platform temporary directory has an unresolved reparse ancestor.");
        }

        return path;
    }

    /// <summary>
    /// Acts only when path is the alias or lies beneath it and the alias is a reparse point; the
    /// final link target must equal the expected target exactly, or the call throws. The remainder
    /// is then reattached, so /var/folders/x with alias /var becomes /private/var/folders/x.
    /// </summary>
    private static string ResolveKnownMacOsAlias(
        string path,
        string aliasPath,
        string expectedTarget)
    {
        if (!string.Equals(path, aliasPath, StringComparison.Ordinal) &&
            !path.StartsWith(aliasPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return path;
        }

        var aliasDirectory = new DirectoryInfo(aliasPath);
        if ((aliasDirectory.Attributes & FileAttributes.ReparsePoint) == 0)
        {
            return path;
        }

        var target = Path.GetFullPath(
            (aliasDirectory.ResolveLinkTarget(returnFinalTarget: true) ??
             throw new InvalidDataException("The standard macOS temporary-directory alias could not be resolved.")).FullName);
        if (!string.Equals(target, expectedTarget, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The standard macOS temporary-directory alias resolved to an unexpected location.");
        }

        var suffix = path.Length == aliasPath.Length
            ? string.Empty
            : path[(aliasPath.Length + 1)..];
        return suffix.Length == 0
            ? target
            : Path.GetFullPath(Path.Combine(target, suffix));
    }

    /// <summary>
    /// Walks from path up to the root and returns true at the first reparse point. Missing
    /// components are skipped, while access or other I/O errors count as a reparse point. The
    /// not-found catches must come before the IOException filter, because both exceptions derive
    /// from IOException.
    /// </summary>
    internal static bool HasReparseAncestor(string path)
    {
        var current = Path.GetFullPath(path);

        while (true)
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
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
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                return true;
            }

            // The loop ends when there is no parent or the parent equals the current path,
            // compared case-insensitively only on Windows.
            var parent = Directory.GetParent(current)?.FullName;
            if (parent is null ||
                string.Equals(parent, current, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal))
            {
                return false;
            }

            current = parent;
        }
    }
}
