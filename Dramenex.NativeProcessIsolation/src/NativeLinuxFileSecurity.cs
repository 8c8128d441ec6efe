/*
 * Reads single regular files and validates whole directory trees beneath a pinned root directory
 * anchor on Linux. Every path is resolved from the anchor's borrowed descriptor through openat2
 * with resolve flags that forbid symlinks, magic links, leaving the starting directory and
 * crossing mounts. Each object's statx metadata is compared before opening, after opening and
 * after reading or listing, and any difference raises an IOException. DescriptorLease keeps the
 * anchor's handle referenced while its raw descriptor number is in use, and
 * DirectoryDescriptorHandle closes each descriptor these methods open. Both public operations call
 * the anchor's AssertUnchanged before starting and again before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Owns a raw descriptor number and closes it through NativeLinuxInterop.CloseHandle when disposed
/// or finalized. As a SafeHandleMinusOneIsInvalid it treats -1 as invalid. The same wrapper is used
/// here for directory, O_PATH and read descriptors.
/// </summary>
internal sealed class DirectoryDescriptorHandle : SafeHandleMinusOneIsInvalid
{
    /// <summary>
    /// ownsHandle is true, so this wrapper closes the descriptor and callers must not close it
    /// themselves.
    /// </summary>
    internal DirectoryDescriptorHandle(int descriptor)
        : base(ownsHandle: true)
    {
        SetHandle(descriptor);
    }

    protected override bool ReleaseHandle()
    {
        // Release counts as successful only when the close call returns 0.
        return NativeLinuxInterop.CloseHandle((int)handle) == 0;
    }
}

/// <summary>
/// Pins a SafeHandle with DangerousAddRef so the descriptor number stays open and is not reused
/// while it is passed as a plain int to native calls. Dispose drops the reference.
/// </summary>
internal sealed class DescriptorLease : IDisposable
{
    private SafeHandle? _handle;
    private readonly bool _addedReference;

    internal DescriptorLease(SafeHandle handle)
    {
        _handle = handle;
        bool success = false;
        try
        {
            // success becomes true only once the reference is taken. If the cast below throws, the
            // catch block sees this and releases, so a failed constructor does not leave the
            // handle pinned.
            handle.DangerousAddRef(ref success);
            // The checked cast throws OverflowException for a handle value that does not fit in an
            // int, rather than truncating it to a different descriptor number.
            Descriptor = checked((int)handle.DangerousGetHandle());
            _addedReference = success;
        }
        catch
        {
            if (success)
            {
                handle.DangerousRelease();
            }
            throw;
        }
    }

    internal int Descriptor { get; }

    public void Dispose()
    {
        // Swapping in null means only the first Dispose call, even among concurrent ones, gets the
        // handle back. Repeated disposal therefore cannot release the reference twice.
        SafeHandle? handle = Interlocked.Exchange(ref _handle, null);
        if (handle is not null && _addedReference)
        {
            handle.DangerousRelease();
        }
    }
}

/// <summary>
/// Provides secure traversal, validation, and retrieval of native Linux filesystem objects
/// and metadata using capability-scoped <c>openat2</c>, <c>statx</c>, and <c>getdents64</c> system calls.
/// </summary>
public static class NativeLinuxFileSecurity
{
    /// <summary>
    /// Open flag values for OpenHow.Flags. O_NOFOLLOW and O_DIRECTORY are not declared here; they
    /// come from NativeLinuxInterop.
    /// </summary>
    private const ulong OpenReadOnly = 0x0;
    private const ulong OpenNoControllingTerminal = 0x100;
    private const ulong OpenNonBlocking = 0x800;
    private const ulong OpenCloseOnExec = 0x80000;
    private const ulong OpenPathOnly = 0x200000;

    /// <summary>
    /// Resolve bits for OpenHow.Resolve. Every openat2 call in this class sets all four, so a path
    /// may not climb out of the starting descriptor, follow any symlink or magic link, or cross
    /// onto another mount.
    /// </summary>
    private const ulong ResolveNoXDev = 0x01;
    private const ulong ResolveNoMagicLinks = 0x02;
    private const ulong ResolveNoSymlinks = 0x04;
    private const ulong ResolveBeneath = 0x08;

    /// <summary>
    /// Every Statx call passes this same mask, so the snapshots that get compared carry the same
    /// fields.
    /// </summary>
    private const int StatxRequestMask = 0x1100;

    /// <summary>
    /// Masks for the Mode field. For example, 0x81A4 &amp; FileTypeMask is 0x8000, a regular file,
    /// and 0x81A4 &amp; PermissionBitsMask is 0x1A4, which is octal 0644.
    /// </summary>
    private const int FileTypeMask = 0xF000;
    private const int DirectoryType = 0x4000;
    private const int RegularFileType = 0x8000;
    private const int SymbolicLinkType = 0xA000;
    private const int PermissionBitsMask = 0xFFF;

    /// <summary>
    /// ErrorInterrupted is the error code that triggers a retry after a failed read.
    /// MaximumPathBytes caps the accumulated byte length of a path during tree validation.
    /// </summary>
    private const int ErrorInterrupted = 4;
    private const int MaximumPathBytes = 4096;

    /// <summary>
    /// Securely reads a regular file anchored to the specified root directory anchor without returning its mode.
    /// </summary>
    /// <param name="root">The pinned root directory anchor.</param>
    /// <param name="relativePath">The relative file path to read.</param>
    /// <param name="maximumBytes">The maximum number of bytes allowed to be read.</param>
    /// <param name="cancellationToken">A token to observe while waiting for the read operation to complete.</param>
    /// <returns>The read bytes of the file.</returns>
    public static byte[] ReadRegularFile(NativeLinuxDirectoryAnchor root, string relativePath, int maximumBytes, CancellationToken cancellationToken = default)
    {
        // Discards both identity and mode, and never enforces the private-file check.
        return ReadRegularFile(
            root,
            relativePath,
            maximumBytes,
            out _,
            out _,
            cancellationToken,
            requirePrivateFile: false);
    }

    /// <summary>
    /// Securely reads a regular file anchored to the specified root directory anchor,
    /// returning its permission mode bits.
    /// </summary>
    /// <param name="root">The pinned root directory anchor.</param>
    /// <param name="relativePath">The relative file path to read.</param>
    /// <param name="maximumBytes">The maximum number of bytes allowed to be read.</param>
    /// <param name="fileMode">The on-disk Linux permission bits of the validated file.</param>
    /// <param name="cancellationToken">A token to observe while waiting for the read operation to complete.</param>
    /// <returns>The read bytes of the file.</returns>
    public static byte[] ReadRegularFileWithMode(
        NativeLinuxDirectoryAnchor root,
        string relativePath,
        int maximumBytes,
        out UnixFileMode fileMode,
        CancellationToken cancellationToken = default)
    {
        // Same read as above, but the permission bits are returned; private ownership is not
        // required.
        return ReadRegularFile(
            root,
            relativePath,
            maximumBytes,
            out _,
            out fileMode,
            cancellationToken,
            requirePrivateFile: false);
    }

    /// <summary>
    /// Securely reads a regular file anchored to the specified root directory anchor,
    /// returning its stable file identity along with the file bytes.
    /// </summary>
    /// <param name="root">The pinned root directory anchor.</param>
    /// <param name="relativePath">The relative file path to read.</param>
    /// <param name="maximumBytes">The maximum number of bytes allowed to be read.</param>
    /// <param name="fileIdentity">The validated stable identity of the opened file.</param>
    /// <param name="cancellationToken">A token to observe while waiting for the read operation to complete.</param>
    /// <param name="requirePrivateFile">When <c>true</c>, rejects files not owned by the effective user or whose mode is not exactly 0600.</param>
    /// <returns>The read bytes of the file.</returns>
    internal static byte[] ReadRegularFile(NativeLinuxDirectoryAnchor root, string relativePath, int maximumBytes, out NativeLinuxFileIdentity fileIdentity, CancellationToken cancellationToken = default, bool requirePrivateFile = false)
    {
        // Only this overload can demand a private file. The identity it returns is the device,
        // inode and mount triple seen after the read-capable open.
        return ReadRegularFile(
            root,
            relativePath,
            maximumBytes,
            out fileIdentity,
            out _,
            cancellationToken,
            requirePrivateFile);
    }

    /// <summary>
    /// Inspects the target through an O_PATH descriptor, reopens it read-only, and checks that
    /// identity and metadata did not change. It then reads exactly the inspected size, confirms
    /// EOF, and inspects again after reading. Any mismatch throws IOException. The one exception is
    /// a file whose link count dropped to 0 during the read, which throws
    /// NativeLinuxFileUnlinkedDuringReadException.
    /// </summary>
    private static byte[] ReadRegularFile(
        NativeLinuxDirectoryAnchor root,
        string relativePath,
        int maximumBytes,
        out NativeLinuxFileIdentity fileIdentity,
        out UnixFileMode fileMode,
        CancellationToken cancellationToken,
        bool requirePrivateFile)
    {
        NativeLinuxInterop.EnsureSupportedPlatform();
        ArgumentNullException.ThrowIfNull(root);
        fileIdentity = default;
        fileMode = UnixFileMode.None;

        // The normalized form returned here is what actually gets opened; relativePath itself is
        // not used after this.
        string normalizedPath = NativeLinuxInterop.ValidateRelativePath(relativePath);
        // Zero or negative limits are rejected before any descriptor is opened.
        if (maximumBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes), "maximumBytes must be a positive integer.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked on both sides of the anchor check, so no descriptor is borrowed
        // once cancellation has been requested.
        root.AssertUnchanged();
        cancellationToken.ThrowIfCancellationRequested();

        // The path bytes are built once and reused for both opens, so both opens resolve the same
        // name.
        byte[] utf8Path = NativeLinuxInterop.GetNullTerminatedUtf8(normalizedPath);

        using DescriptorLease rootLease = root.BorrowDescriptor();

        // Step 1: Open O_PATH temporary descriptor to pre-inspect file metadata via statx
        OpenHow pathHow = new()
        {
            Flags = OpenPathOnly | OpenCloseOnExec,
            Resolve = ResolveNoMagicLinks |
                        ResolveNoSymlinks |
                        ResolveBeneath |
                        ResolveNoXDev
        };

        // Declared outside the using block so the pre-open snapshot outlives the O_PATH descriptor
        // and can be compared later.
        NativeLinuxFileIdentity preInspectIdentity;
        StatxBuffer preStat;

        using (DirectoryDescriptorHandle pathHandle = new(NativeLinuxInterop.OpenAt2(rootLease.Descriptor, utf8Path, ref pathHow, cancellationToken)))
        {
            // An O_PATH descriptor lets type, link count, ownership and size be checked before any
            // read-capable open is attempted.
            preStat = NativeLinuxInterop.Statx(pathHandle.DangerousGetHandle(), StatxRequestMask, cancellationToken);

            if ((preStat.Mode & FileTypeMask) != RegularFileType)
            {
                throw new IOException($"Target path is not a regular file (mode 0x{preStat.Mode:X}).");
            }

            // Only files with exactly one name are accepted.
            if (preStat.NLink != 1)
            {
                throw new IOException($"Target file has hard link count {preStat.NLink}; only single-link regular files are permitted.");
            }

            if (requirePrivateFile)
            {
                // requiredMode is octal 0600. All twelve permission bits are compared, so any
                // group or other bit, or any setuid, setgid or sticky bit, fails the check. So
                // does any owner other than the effective uid.
                const uint requiredMode = unchecked((uint)(UnixFileMode.UserRead | UnixFileMode.UserWrite));
                if (preStat.Uid != NativeLinuxInterop.Geteuid() || (preStat.Mode & PermissionBitsMask) != requiredMode)
                {
                    throw new IOException("Target file is not owned by the effective user with private mode 0600.");
                }
            }

            // Size is unsigned, so maximumBytes is widened to ulong for the comparison. With
            // maximumBytes 4096, a 5000-byte file throws here and a 4096-byte file passes.
            if (preStat.Size > (ulong)maximumBytes)
            {
                throw new IOException($"File size ({preStat.Size} bytes) exceeds maximumBytes ({maximumBytes}).");
            }

            preInspectIdentity = new NativeLinuxFileIdentity(preStat.DevMajor, preStat.DevMinor, preStat.Ino, preStat.MountId);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Step 2: Open isolated O_RDONLY read descriptor with matching security limits
        OpenHow readHow = new()
        {
            Flags = OpenReadOnly | NativeLinuxInterop.GetNoFollowFlag() | OpenNonBlocking | OpenNoControllingTerminal | OpenCloseOnExec,
            Resolve = ResolveNoMagicLinks |
                        ResolveNoSymlinks |
                        ResolveBeneath |
                        ResolveNoXDev
        };

        using DirectoryDescriptorHandle handle = new(NativeLinuxInterop.OpenAt2(rootLease.Descriptor, utf8Path, ref readHow, cancellationToken));

        // Inspect isolated read descriptor metadata via statx
        StatxBuffer stat = NativeLinuxInterop.Statx(handle.DangerousGetHandle(), StatxRequestMask, cancellationToken);

        // Defense in depth: verify identity matches pre-inspect
        NativeLinuxFileIdentity postOpenIdentity = new(stat.DevMajor, stat.DevMinor, stat.Ino, stat.MountId);
        // Matching device, inode and mount ids show that the read descriptor refers to the object
        // inspected through O_PATH, not a different object placed at the same name in between.
        if (postOpenIdentity != preInspectIdentity)
        {
            throw new IOException("File identity changed between O_PATH inspect and read open.");
        }

        // Enforce regular file and single hard link
        if ((stat.Mode & FileTypeMask) != RegularFileType)
        {
            throw new IOException("Target is no longer a regular file upon read open.");
        }

        if (stat.NLink != 1)
        {
            throw new IOException($"Target file nlink changed to {stat.NLink}.");
        }

        // Verify metadata is identical to pre-inspection
        if (stat.Uid != preStat.Uid || stat.Gid != preStat.Gid || stat.Mode != preStat.Mode)
        {
            throw new IOException("Target file owner or mode changed between inspection and read open.");
        }

        // Size, ctime and mtime are compared down to nanoseconds to catch changes between the two
        // opens. ctime also moves on metadata changes such as chmod or a new link.
        if (stat.Size != preStat.Size)
        {
            throw new IOException("Target file size changed between inspection and read open.");
        }

        if (stat.Ctime.Sec != preStat.Ctime.Sec || stat.Ctime.Nsec != preStat.Ctime.Nsec)
        {
            throw new IOException("Target file ctime changed between inspection and read open.");
        }

        if (stat.Mtime.Sec != preStat.Mtime.Sec || stat.Mtime.Nsec != preStat.Mtime.Nsec)
        {
            throw new IOException("Target file mtime changed between inspection and read open.");
        }

        // stat.Size equals preStat.Size, which was already shown to be at most maximumBytes, so
        // the value fits in an int. A zero-length file gets the shared empty array and skips the
        // read loop.
        int expectedSize = checked((int)stat.Size);
        byte[] buffer = expectedSize == 0 ? Array.Empty<byte>() : new byte[expectedSize];
        int totalRead = 0;
        // Counts interrupted reads in a row. The counter resets after each successful read, so up
        // to 16 retries are allowed between progress, and the 17th consecutive EINTR throws.
        int consecutiveEintr = 0;
        while (totalRead < expectedSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int remaining = expectedSize - totalRead;
            // Each call asks only for the remaining bytes at offset totalRead, so short reads are
            // resumed. For example, if the first read returns 8192 of 10000 bytes, the next call
            // asks for 1808 bytes at offset 8192.
            nint readResult = NativeLinuxInterop.ReadFromDescriptor((int)handle.DangerousGetHandle(), buffer, totalRead, remaining);
            cancellationToken.ThrowIfCancellationRequested();
            if (readResult < 0)
            {
                // Errors other than EINTR go to ThrowNativeError. A zero return before
                // expectedSize bytes means the file turned out shorter than statx reported.
                int errorCode = Marshal.GetLastPInvokeError();
                if (errorCode == ErrorInterrupted)
                {
                    consecutiveEintr++;
                    if (consecutiveEintr <= 16)
                    {
                        continue; // Retry read call on EINTR
                    }
                    throw new IOException($"Read operation exceeded maximum consecutive EINTR retries (16).");
                }
                NativeLinuxInterop.ThrowNativeError("read", errorCode);
            }
            if (readResult == 0)
            {
                throw new IOException($"Premature end of file: expected {expectedSize} bytes, read {totalRead} bytes.");
            }
            consecutiveEintr = 0;
            totalRead += checked((int)readResult);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Step 3: Verify read stream contains no extra bytes
        byte[] eofBuffer = new byte[1];
        // One more one-byte read must return 0. Any byte beyond the statx size means the file grew
        // after inspection. EINTR follows the same 16-retry rule here, with its own counter.
        int eofConsecutiveEintr = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            nint eofReadResult = NativeLinuxInterop.ReadFromDescriptor((int)handle.DangerousGetHandle(), eofBuffer, 0, 1);
            cancellationToken.ThrowIfCancellationRequested();
            if (eofReadResult == 0)
            {
                break; // EOF reached
            }
            if (eofReadResult > 0)
            {
                throw new IOException($"File content exceeded expected length of {expectedSize} bytes.");
            }
            int errorCode = Marshal.GetLastPInvokeError();
            if (errorCode == ErrorInterrupted)
            {
                eofConsecutiveEintr++;
                if (eofConsecutiveEintr <= 16)
                {
                    continue;
                }
                throw new IOException($"EOF verification exceeded maximum EINTR retry attempts (16).");
            }
            NativeLinuxInterop.ThrowNativeError("read_eof_check", errorCode);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Capture post-read status to catch modifications during read loop
        StatxBuffer postStat = NativeLinuxInterop.Statx(handle.DangerousGetHandle(), StatxRequestMask, cancellationToken);
        // The post-read snapshot is compared with the post-open one, so any change while bytes
        // were being copied invalidates the whole buffer.
        NativeLinuxFileIdentity finalIdentity = new(postStat.DevMajor, postStat.DevMinor, postStat.Ino, postStat.MountId);
        if (finalIdentity != postOpenIdentity)
        {
            throw new IOException("File identity changed during read operation.");
        }
        if ((postStat.Mode & FileTypeMask) != RegularFileType)
        {
            throw new IOException("File type changed during read operation.");
        }
        if (postStat.Uid != stat.Uid || postStat.Gid != stat.Gid || postStat.Mode != stat.Mode)
        {
            throw new IOException("File permissions changed during read operation.");
        }
        if (postStat.Size != (ulong)expectedSize)
        {
            throw new IOException("File size changed during read operation.");
        }
        if (postStat.Mtime.Sec != stat.Mtime.Sec || postStat.Mtime.Nsec != stat.Mtime.Nsec)
        {
            throw new IOException("File mtime changed during read operation.");
        }
        // A link count of 0 means the file was unlinked while it was open. The dedicated exception
        // carries the identity and is raised only after the anchor is checked, so if
        // AssertUnchanged throws, that exception surfaces instead.
        if (postStat.NLink == 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            root.AssertUnchanged();
            throw new NativeLinuxFileUnlinkedDuringReadException(postOpenIdentity);
        }
        if (postStat.NLink != 1)
        {
            throw new IOException("File link count changed during read operation.");
        }
        if (postStat.Ctime.Sec != stat.Ctime.Sec || postStat.Ctime.Nsec != stat.Ctime.Nsec)
        {
            throw new IOException("File ctime changed during read operation.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The anchor is checked once more before any result is handed out.
        root.AssertUnchanged();
        cancellationToken.ThrowIfCancellationRequested();

        // The returned identity is the one seen after the read open. The mode is only the low
        // twelve permission bits, with the type bits masked off.
        fileIdentity = postOpenIdentity;
        fileMode = unchecked((UnixFileMode)(stat.Mode & PermissionBitsMask));
        return buffer;
    }

    /// <summary>
    /// Validates that the specified directory tree anchored to the root directory anchor contains
    /// only allowed regular files and directories. Rejects symlinks, hardlinks, and special files.
    /// </summary>
    /// <param name="root">The pinned root directory anchor.</param>
    /// <param name="maximumEntries">The maximum number of file and directory entries allowed in the tree.</param>
    /// <param name="cancellationToken">A token to observe while waiting for the operation to complete.</param>
    public static void ValidateRegularTree(NativeLinuxDirectoryAnchor root, int maximumEntries, CancellationToken cancellationToken = default)
    {
        NativeLinuxInterop.EnsureSupportedPlatform();
        ArgumentNullException.ThrowIfNull(root);
        // At least one entry must be allowed. The limit covers every name except . and .. across
        // all directory levels.
        if (maximumEntries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumEntries), "maximumEntries must be a positive integer.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        root.AssertUnchanged();
        cancellationToken.ThrowIfCancellationRequested();

        int entriesCount = 0;
        using (DescriptorLease rootLease = root.BorrowDescriptor())
        {
            // Anchor to root descriptor using "." path
            OpenHow how = new()
            {
                Flags = OpenReadOnly | NativeLinuxInterop.GetDirectoryFlag() | OpenCloseOnExec,
                Resolve = ResolveNoMagicLinks |
                            ResolveNoSymlinks |
                            ResolveBeneath |
                            ResolveNoXDev
            };

            // Opening "." from the borrowed descriptor with the directory flag gives a fresh open
            // of the root with its own read position, so getdents64 does not advance the anchor's
            // own descriptor.
            using (DirectoryDescriptorHandle dirHandle = new(NativeLinuxInterop.OpenAt2(rootLease.Descriptor, NativeLinuxInterop.DotPathBytes, ref how, cancellationToken)))
            {
                // Verify root descriptor identity matches anchor identity
                StatxBuffer rootStat = NativeLinuxInterop.Statx(dirHandle.DangerousGetHandle(), StatxRequestMask, cancellationToken);
                NativeLinuxFileIdentity actualRootIdentity = new(rootStat.DevMajor, rootStat.DevMinor, rootStat.Ino, rootStat.MountId);
                // The scanned directory must have the anchor's stored Identity, which ties the
                // walk to the object the anchor was created for.
                if (actualRootIdentity != root.Identity)
                {
                    throw new IOException("Root scan descriptor identity does not match root anchor identity.");
                }

                // Recursively validate directory tree
                ValidateDirectoryRecursive((int)dirHandle.DangerousGetHandle(), root.Identity, ref entriesCount, maximumEntries, 0, 0, cancellationToken);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        root.AssertUnchanged();
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Holds a child's name and the d_ino that getdents64 reported, so the statx of the
    /// later-opened child can be checked against it.
    /// </summary>
    private readonly record struct DirectoryChildEntry(string Name, ulong DIno);

    /// <summary>
    /// Checks that dirFd is a directory on the root's mount and device, then lists all its names
    /// before opening any child. Each child is then opened beneath dirFd, classified by its statx
    /// type, and recursed into if it is a directory. Finally dirFd is inspected again. entriesCount
    /// is shared by reference across the whole recursion, so maximumEntries bounds the total tree.
    /// currentPathBytes carries the path's byte length from the root, counting one separator byte
    /// per level.
    /// </summary>
    private static void ValidateDirectoryRecursive(
        int dirFd,
        NativeLinuxFileIdentity rootIdentity,
        ref int entriesCount,
        int maximumEntries,
        int currentDepth,
        int currentPathBytes,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The root is depth 0, and a directory at depth 65 throws, so at most 65 levels of
        // directories are entered.
        if (currentDepth > 64)
        {
            throw new IOException("Directory traversal exceeded maximum recursion depth limit (64).");
        }

        // Inspect current directory descriptor metadata with statx
        StatxBuffer dirStat = NativeLinuxInterop.Statx(dirFd, StatxRequestMask, cancellationToken);
        if ((dirStat.Mode & FileTypeMask) != DirectoryType)
        {
            throw new IOException("Traversed descriptor is not a directory.");
        }

        // Enforce same-mount containment: check dirs don't cross mount/device boundaries
        if (dirStat.MountId != rootIdentity.MountId || dirStat.DevMajor != rootIdentity.DeviceMajor || dirStat.DevMinor != rootIdentity.DeviceMinor)
        {
            throw new IOException("Traversed directory crossed a mount or device boundary.");
        }

        // Read directory entries sequentially via getdents64 buffer (batched, no retained FDs)
        byte[] buffer = new byte[8192]; // 8 KiB batch read buffer
        // The whole listing is collected first, so no child descriptor is held open while
        // getdents64 is still reading dirFd.
        List<DirectoryChildEntry> childNamesAndInodes = new();
        // Ordinal comparison: two names count as duplicates only if their decoded strings are
        // identical.
        HashSet<string> localSeenNames = new(StringComparer.Ordinal);

        int batchCount = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            batchCount++;
            // Each batch either parses at least one record or throws, so this cap ends the loop if
            // the descriptor keeps returning data. With maximumEntries 100, for example, the 165th
            // batch throws.
            if (batchCount > maximumEntries + 64)
            {
                throw new IOException($"Exceeded maximum getdents batches ({maximumEntries + 64}) without completion.");
            }

            // A return of 0 marks the end of the directory. The 8 KiB buffer can end partway
            // through the listing, so reading repeats until then.
            int bytesRead = NativeLinuxInterop.Getdents64(dirFd, buffer, cancellationToken);
            if (bytesRead == 0)
            {
                break; // Directory read successfully completed
            }

            // Parse Linux dirent64 records inside buffer
            int offset = 0;
            int entriesInBatch = 0;
            while (offset < bytesRead)
            {
                // Read record fields in native byte order, as written by the kernel
                if (offset + 19 > bytesRead)
                {
                    throw new IOException($"Malformed getdents64 buffer boundary.");
                }
                // dirent64 layout: an 8-byte d_ino at 0, an 8-byte d_off at 8, a 2-byte d_reclen
                // at 16, a 1-byte d_type at 18, and the name from 19. The check above ensures
                // bytes 0 to 18 exist before d_reclen is read.
                ushort dReclen = BitConverter.ToUInt16(buffer, offset + 16);
                // A record must hold the 19-byte header plus at least one byte for the terminator,
                // and it must end inside the returned bytes. Because offset advances by dReclen, a
                // length of at least 20 also guarantees progress.
                if (dReclen < 20 || offset + dReclen > bytesRead)
                {
                    throw new IOException($"Malformed getdents64 record length: {dReclen}.");
                }

                ulong dIno = BitConverter.ToUInt64(buffer, offset);

                // d_name starts at offset 19 (8-byte d_ino + 8-byte d_off + 2-byte d_reclen + 1-byte d_type)
                int nameStart = offset + 19;
                int nullTerminatorIndex = -1;
                // The terminator is searched only within this record, and bytes after the first
                // zero are ignored.
                for (int i = nameStart; i < offset + dReclen; i++)
                {
                    if (buffer[i] == 0)
                    {
                        nullTerminatorIndex = i;
                        break;
                    }
                }

                if (nullTerminatorIndex == -1)
                {
                    throw new IOException("Missing null terminator in getdents64 name.");
                }

                int nameLength = nullTerminatorIndex - nameStart;
                if (nameLength == 0)
                {
                    throw new IOException("Empty dirent entry name.");
                }

                // . and .. are neither counted, validated nor traversed.
                bool isDot = (nameLength == 1 && buffer[nameStart] == (byte)'.');
                bool isDotDot = (nameLength == 2 && buffer[nameStart] == (byte)'.' && buffer[nameStart + 1] == (byte)'.');

                if (!isDot && !isDotDot)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Counting happens while listing, so one very large directory is stopped
                    // before any of its children are opened.
                    entriesCount++;
                    if (entriesCount > maximumEntries)
                    {
                        throw new IOException($"Tree entry count exceeded maximumEntries ({maximumEntries}).");
                    }

                    string childName;
                    try
                    {
                        // StrictUtf8 raises DecoderFallbackException on invalid sequences, which
                        // is turned into an IOException. Every collected name is therefore valid
                        // text that can be encoded back for reopening.
                        childName = NativeLinuxInterop.StrictUtf8.GetString(buffer, nameStart, nameLength);
                    }
                    catch (DecoderFallbackException ex)
                    {
                        throw new IOException("Directory entry name contains invalid UTF-8.", ex);
                    }

                    // Rejects names containing either slash or a NUL, so each collected name is
                    // passed to openat2 as a single path component.
                    if (childName.Contains('/') || childName.Contains('\\') || childName.Contains('\0'))
                    {
                        throw new IOException($"Directory entry name '{childName}' contains illegal characters.");
                    }

                    // A name that appears twice in one listing is refused rather than validated
                    // twice.
                    if (!localSeenNames.Add(childName))
                    {
                        throw new IOException($"Duplicate directory entry name '{childName}' detected.");
                    }

                    childNamesAndInodes.Add(new DirectoryChildEntry(childName, dIno));
                }

                entriesInBatch++;
                offset += dReclen;
            }

            if (entriesInBatch == 0)
            {
                throw new IOException("getdents64 batch made no progress.");
            }
        }

        // Children are validated in listing order, only after enumeration has finished.
        foreach (DirectoryChildEntry direntRecord in childNamesAndInodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string childName = direntRecord.Name;
            ulong expectedInode = direntRecord.DIno;
            // Measured in UTF-8 bytes. At currentPathBytes 4090, a 5-byte name gives 4090 + 1 + 5
            // = 4096 and is allowed, while a 6-byte name gives 4097 and throws.
            int utf8ByteCount = NativeLinuxInterop.StrictUtf8.GetByteCount(childName);

            // Enforce maximum accumulated path length in bytes
            if (currentPathBytes + 1 + utf8ByteCount > MaximumPathBytes)
            {
                throw new IOException($"Tree path length exceeded maximum limit of {MaximumPathBytes} bytes.");
            }

            // These bytes are reused for the O_PATH open and, for directories, for the second open
            // as well.
            byte[] utf8Path = NativeLinuxInterop.GetNullTerminatedUtf8(childName);

            // Perform secure O_PATH child open inside current dirFd
            OpenHow pathHow = new()
            {
                Flags = OpenPathOnly | OpenCloseOnExec,
                Resolve = ResolveNoMagicLinks |
                            ResolveNoSymlinks |
                            ResolveBeneath |
                            ResolveNoXDev
            };

            using DirectoryDescriptorHandle childPathHandle = new(NativeLinuxInterop.OpenAt2(dirFd, utf8Path, ref pathHow, cancellationToken));
            // The O_PATH descriptor lets the child's type be read before any read-capable open is
            // made.
            StatxBuffer childStat = NativeLinuxInterop.Statx(childPathHandle.DangerousGetHandle(), StatxRequestMask, cancellationToken);

            // Enforce mount boundaries: prevent mount crossing attacks
            if (childStat.MountId != rootIdentity.MountId || childStat.DevMajor != rootIdentity.DeviceMajor || childStat.DevMinor != rootIdentity.DeviceMinor)
            {
                throw new IOException($"Child '{childName}' crosses mount or device boundary.");
            }

            // Enforce dirent64 inode stability
            if (expectedInode != 0 && childStat.Ino != expectedInode)
            {
                // A d_ino of 0 is not compared. Otherwise, a different inode means the name now
                // refers to another object than the one listed.
                throw new IOException($"Child '{childName}' inode mismatch: getdents enumerated d_ino={expectedInode}, statx ino={childStat.Ino}.");
            }

            // Only the type bits are kept. Only regular files and directories pass, and every
            // other type, such as a FIFO, socket or device, reaches a throwing branch.
            ushort fileType = (ushort)(childStat.Mode & FileTypeMask);

            if (fileType == SymbolicLinkType)
            {
                throw new IOException($"Child '{childName}' is a symbolic link; symbolic links are prohibited.");
            }
            else if (fileType == RegularFileType)
            {
                // Regular file: enforce single hard link constraint (nlink == 1)
                if (childStat.NLink != 1)
                {
                    throw new IOException($"Child regular file '{childName}' has hard link count {childStat.NLink}; only single-link regular files are permitted.");
                }
            }
            else if (fileType == DirectoryType)
            {
                // Recurse securely into subdirectory
                OpenHow dirHow = new()
                {
                    Flags = OpenReadOnly | NativeLinuxInterop.GetDirectoryFlag() | OpenCloseOnExec,
                    Resolve = ResolveNoMagicLinks |
                                ResolveNoSymlinks |
                                ResolveBeneath |
                                ResolveNoXDev
                };

                using DirectoryDescriptorHandle subdirHandle = new(NativeLinuxInterop.OpenAt2(dirFd, utf8Path, ref dirHow, cancellationToken));
                // The reopen with the directory flag yields a descriptor that getdents64 can read.
                // Comparing it with the O_PATH statx shows that both opens reached the same
                // object.
                StatxBuffer subdirStat = NativeLinuxInterop.Statx(subdirHandle.DangerousGetHandle(), StatxRequestMask, cancellationToken);

                // Verify same identity between O_PATH and actual read/dir open descriptors
                if (subdirStat.DevMajor != childStat.DevMajor || subdirStat.DevMinor != childStat.DevMinor ||
                    subdirStat.Ino != childStat.Ino || subdirStat.MountId != childStat.MountId)
                {
                    throw new IOException($"Subdirectory '{childName}' identity changed between O_PATH and read-capable open.");
                }

                // Recursively traverse subdirectory
                ValidateDirectoryRecursive(
                    (int)subdirHandle.DangerousGetHandle(),
                    rootIdentity,
                    ref entriesCount,
                    maximumEntries,
                    currentDepth + 1,
                    currentPathBytes + 1 + utf8ByteCount,
                    cancellationToken);
            }
            else
            {
                throw new IOException($"Child '{childName}' has prohibited non-regular file type 0x{fileType:X}.");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Adding, removing or renaming an entry updates a directory's mtime and ctime.
        // Re-inspecting after all children are done therefore fails if this directory changed
        // while it was being walked.
        StatxBuffer finalDirStat = NativeLinuxInterop.Statx(dirFd, StatxRequestMask, cancellationToken);
        if (finalDirStat.DevMajor != dirStat.DevMajor ||
            finalDirStat.DevMinor != dirStat.DevMinor ||
            finalDirStat.Ino != dirStat.Ino ||
            finalDirStat.MountId != dirStat.MountId)
        {
            throw new IOException("Directory identity changed during validation.");
        }
        if ((finalDirStat.Mode & FileTypeMask) != DirectoryType)
        {
            throw new IOException("Directory type changed during validation.");
        }
        if (finalDirStat.Uid != dirStat.Uid || finalDirStat.Gid != dirStat.Gid || finalDirStat.Mode != dirStat.Mode)
        {
            throw new IOException("Directory owner or mode changed during validation.");
        }
        if (finalDirStat.Ctime.Sec != dirStat.Ctime.Sec || finalDirStat.Ctime.Nsec != dirStat.Ctime.Nsec)
        {
            throw new IOException("Directory ctime changed during validation.");
        }
        if (finalDirStat.Mtime.Sec != dirStat.Mtime.Sec || finalDirStat.Mtime.Nsec != dirStat.Mtime.Nsec)
        {
            throw new IOException("Directory mtime changed during validation.");
        }
    }
}
