/*
 * Extracts zip and gzip-compressed tar archives into a directory while enforcing limits. Each
 * entry's resolved path must stay under the destination root, link entries are rejected, two files
 * may not resolve to the same path, and both the entry count and the total decompressed byte count
 * are capped. Both extractors resolve each entry against the full root path and check it with
 * IsInsideDirectory. They then create parent directories and stream data in 81920-byte chunks,
 * adding to one running total for the whole archive. Any violation throws InvalidDataException and
 * stops extraction at that entry.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace Dramenex.ServiceCatalog;

internal static class NativeDependencyArchiveSafety
{
    public static void ExtractZip(string archivePath, string destinationDirectory, int maxEntries, long maxBytes)
    {
        var destinationRoot = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(destinationRoot);
        using var archive = ZipFile.OpenRead(archivePath);
        long total = 0;
        var count = 0;
        // The comparer ignores case, so entries such as "lib/A.so" and "lib/a.so" count as
        // duplicates on every platform, not only where the filesystem would merge them.
        var seenDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            // Directory entries are counted too, so maxEntries limits every entry the archive
            // lists.
            if (++count > maxEntries)
            {
                throw new InvalidDataException($"Archive has too many entries (> {maxEntries}).");
            }
            // Backslashes become forward slashes before combining, so a name like "..\x" is
            // resolved as a parent-directory step and is caught by the containment check below.
            var relativePath = entry.FullName.Replace('\\', '/');
            var destination = Path.GetFullPath(Path.Combine(destinationRoot, relativePath));
            if (!IsInsideDirectory(destinationRoot, destination))
            {
                throw new InvalidDataException("Archive entry '" + entry.FullName + "' escapes the extraction directory.");
            }
            // This runs only after the containment check, so directory entries cannot create
            // folders outside the root either.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            if (!seenDestinations.Add(destination))
            {
                throw new InvalidDataException("Archive contains duplicate destination paths.");
            }
            // The upper 16 bits of ExternalAttributes hold the Unix mode for archives made on
            // Unix. Masking with 0xF000 keeps only the file-type field, which is then compared
            // with the symlink type.
            var unixType = (entry.ExternalAttributes >> 16) & 0xF000;
            if (unixType == 0xA000)
            {
                throw new InvalidDataException("Archive entry '" + entry.FullName + "' is a symlink, which is not allowed.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // CreateNew throws if the file already exists, so extraction never overwrites a file
            // that is already in the destination.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The total spans all entries, and the chunk that crosses the cap is not written.
                // With maxBytes 100000, a second 81920-byte chunk makes the total 163840, and it
                // throws before that chunk is written.
                total += read;
                if (total > maxBytes)
                {
                    throw new InvalidDataException($"Archive expands beyond the {maxBytes}-byte cap (zip-bomb guard).");
                }
                output.Write(buffer, 0, read);
            }
        }
    }

    public static void ExtractTarGz(string archivePath, string destinationDirectory, int maxEntries, long maxBytes)
    {
        var destinationRoot = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(destinationRoot);
        using var input = File.OpenRead(archivePath);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var reader = new TarReader(gzip, leaveOpen: false);
        long total = 0;
        var count = 0;
        var seenDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        TarEntry? entry;
        while ((entry = reader.GetNextEntry(copyData: false)) is not null)
        {
            if (++count > maxEntries)
            {
                throw new InvalidDataException($"Archive has too many entries (> {maxEntries}).");
            }
            // Trailing slashes are trimmed so "bin/" resolves like "bin". A name made only of
            // slashes becomes empty and is skipped, although it has already counted toward
            // maxEntries.
            var normalized = entry.Name.Replace('\\', '/').TrimEnd('/');
            if (normalized.Length == 0)
            {
                continue;
            }
            var destination = Path.GetFullPath(Path.Combine(destinationRoot, normalized));
            if (!IsInsideDirectory(destinationRoot, destination))
            {
                throw new InvalidDataException("Archive entry '" + entry.Name + "' escapes the extraction directory.");
            }
            if (entry.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            if (entry.EntryType is TarEntryType.SymbolicLink or TarEntryType.HardLink)
            {
                throw new InvalidDataException("Archive entry '" + entry.Name + "' is a symlink/hardlink, which is not allowed.");
            }
            // Any type left other than a regular file, such as a device or fifo entry, is
            // rejected.
            if (entry.EntryType is not TarEntryType.RegularFile and not TarEntryType.V7RegularFile)
            {
                throw new InvalidDataException($"Archive entry '{entry.Name}' has unsupported entry type '{entry.EntryType}'.");
            }
            if (!seenDestinations.Add(destination))
            {
                throw new InvalidDataException("Archive contains duplicate destination paths.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // With copyData false, the data stream reads straight from the gzip stream, so it is
            // consumed here before GetNextEntry advances. An entry with no data stream yields an
            // empty file.
            if (entry.DataStream is not null)
            {
                var buffer = new byte[81920];
                int read;
                while ((read = entry.DataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    if (total > maxBytes)
                    {
                        throw new InvalidDataException($"Archive expands beyond the {maxBytes}-byte cap (decompression-bomb guard).");
                    }
                    output.Write(buffer, 0, read);
                }
            }
            if (OperatingSystem.IsLinux())
            {
                // The archive's mode is masked so the owner keeps read, write and execute, while
                // group and others keep only read and execute. Group and other write bits and any
                // special bits are dropped.
                File.SetUnixFileMode(destination, entry.Mode & (UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead));
            }
        }
    }

    private static bool IsInsideDirectory(string root, string path)
    {
        // Both sides get exactly one trailing separator. The root "/data/out" becomes
        // "/data/out/", so "/data/outer/a" fails the prefix test, while a path equal to the root
        // passes.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Paths compare without case on Windows and macOS, and exactly on other platforms.
        return normalizedPath.StartsWith(normalizedRoot, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
