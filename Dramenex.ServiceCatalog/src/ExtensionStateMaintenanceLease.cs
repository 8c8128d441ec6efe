using System.Security;
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Holds an exclusive file lock at &lt;home&gt;/locks/extension-state-maintenance.lock for
/// extension-state maintenance. TryAcquire refuses to go through reparse points both before and
/// after creating the lock directory. It returns null when the lock cannot be taken. Disposing the
/// lease releases the lock, and repeat calls do nothing.
/// </summary>
public sealed class ExtensionStateMaintenanceLease : IDisposable
{
    private readonly InstalledPackageFileLock _fileLock;
    private bool _disposed;

    private ExtensionStateMaintenanceLease(InstalledPackageFileLock fileLock)
    {
        _fileLock = fileLock;
        LeaseId = Guid.NewGuid().ToString("N");
    }

    public string LeaseId { get; }

    public static string LockPathForHome(string homeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        return Path.Combine(
            Path.GetFullPath(homeDirectory),
            "locks",
            "extension-state-maintenance.lock");
    }

    public static ExtensionStateMaintenanceLease? TryAcquire(string homeDirectory)
    {
        var lockPath = LockPathForHome(homeDirectory);
        var lockDirectory = Path.GetDirectoryName(lockPath)!;
        if (HasExistingReparseAncestor(lockDirectory) ||
            IsReparsePoint(lockDirectory) ||
            IsReparsePoint(lockPath))
        {
            throw new InvalidDataException(
                "Extension-state maintenance lock cannot traverse a reparse point.");
        }

        // The check is repeated after creation because CreateDirectory may have made new path
        // parts, and a reparse point could exist by then that the first check did not see.
        Directory.CreateDirectory(lockDirectory);
        if (HasExistingReparseAncestor(lockDirectory) ||
            IsReparsePoint(lockDirectory) ||
            IsReparsePoint(lockPath))
        {
            throw new InvalidDataException(
                "Extension-state maintenance lock cannot traverse a reparse point.");
        }
        var fileLock = InstalledPackageFileLock.TryAcquire(lockPath);
        // A null file lock means another holder has it, so callers get null instead of an
        // exception.
        return fileLock is null ? null : new ExtensionStateMaintenanceLease(fileLock);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _fileLock.Dispose();
    }

    private static bool HasExistingReparseAncestor(string path)
        => HasExistingReparseAncestor(path, File.GetAttributes);

    internal static bool HasExistingReparseAncestor(
        string path,
        Func<string, FileAttributes> getAttributes)
    {
        // The boundary may be null or blank, in which case the walk goes up to the filesystem
        // root.
        return HasExistingReparseAncestor(
            path,
            getAttributes,
            ExtensionStatePathGuard.ResolveTrustedAndroidFilesRoot(path));
    }

    internal static bool HasExistingReparseAncestor(
        string path,
        Func<string, FileAttributes> getAttributes,
        string? trustedBoundary)
    {
        ArgumentNullException.ThrowIfNull(getAttributes);
        var current = Path.GetFullPath(path);
        var trusted = string.IsNullOrWhiteSpace(trustedBoundary)
            ? null
            : Path.GetFullPath(trustedBoundary);
        // A start path outside a given boundary is an error, not a plain false.
        if (trusted is not null && !ExtensionStatePathGuard.IsInsideOrEqual(trusted, current))
        {
            throw new InvalidDataException(
                "The lock path escaped its trusted Android app-private root.");
        }

        while (true)
        {
            try
            {
                // Example with path /h/locks and boundary /h: /h/locks is checked, then /h, which
                // equals the boundary, so the result is false unless either one is a reparse
                // point.
                if ((getAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return true;
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
                // Any other I/O failure is counted as a reparse point, so an unreadable ancestor
                // blocks the lock.
                return true;
            }

            if (trusted is not null && string.Equals(current, trusted, PathComparison))
                return false;

            var parent = Directory.GetParent(current)?.FullName;
            // The root has no parent, or is its own parent; stopping here ends the loop.
            if (parent is null || string.Equals(parent, current, PathComparison))
                return false;
            if (trusted is not null &&
                !ExtensionStatePathGuard.IsInsideOrEqual(trusted, parent))
            {
                // Reaching a parent outside the boundary gives true, which blocks the lock, rather
                // than checking ancestors outside the boundary.
                return true;
            }
            current = parent;
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            // Unlike the ancestor walk, access denied here gives true, so an unreadable lock
            // directory or file blocks the lock. A missing one gives false.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Case-insensitive on Windows to match its filesystem. Elsewhere the paths must match exactly.
    /// </summary>
    private static StringComparison PathComparison
        => OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
}
