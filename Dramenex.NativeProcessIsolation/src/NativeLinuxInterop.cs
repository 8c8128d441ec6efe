/*
 * Wraps the Linux calls openat2, statx, getdents64, read, lseek, fstatfs, close and geteuid in
 * static helpers that turn negative returns into .NET exceptions. It also holds validators for
 * absolute paths, relative paths and a directory's owner and mode. openat2, statx and getdents64
 * go through libc's generic syscall entry using numbers picked by architecture, and
 * EnsureSupportedPlatform limits that choice to x64 and Arm64. Paths pass a Validate method, then
 * GetNullTerminatedUtf8 builds the bytes OpenAt2 takes. The three syscall wrappers share one loop:
 * check cancellation, call, capture errno at once, retry on EINTR up to MaxEintrRetries, then send
 * any other errno to ThrowNativeError.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Linux system call interface interactions using direct P/Invokes.
/// </summary>
internal static class NativeLinuxInterop
{
    /// <summary>
    /// AT_FDCWD passed as the directory descriptor makes a relative path resolve against the
    /// current working directory; the AT_ flags go in statx's flags argument.
    /// </summary>
    internal const int AT_FDCWD             = -100;
    internal const int AT_EMPTY_PATH        = 0x1000;
    internal const int AT_SYMLINK_NOFOLLOW  = 0x100;

    /// <summary>
    /// The kernel reports in the returned Mask which fields it filled, and Statx checks these bits
    /// there.
    /// </summary>
    internal const uint STATX_BASIC_STATS = 0x000007ff;
    internal const uint STATX_MNT_ID = 0x00001000;

    internal static readonly byte[] SlashPathBytes = [0x2F, 0x00];
    internal static readonly byte[] DotPathBytes   = [0x2E, 0x00];
    internal static readonly byte[] EmptyPathBytes = new byte[1];

    /// <summary>
    /// Strict UTF-8 encoding that throws <see cref="EncoderFallbackException"/> instead of silently replacing invalid characters.
    /// </summary>
    internal static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// S_IFMT isolates the file type from a mode; for example 0x41ED &amp; 0xF000 = 0x4000, which
    /// matches S_IFDIR.
    /// </summary>
    internal const ushort S_IFMT   = 0xF000;
    internal const ushort S_IFREG  = 0x8000;
    internal const ushort S_IFDIR  = 0x4000;
    internal const ushort S_IFLNK  = 0xA000;
    internal const ushort S_IFIFO  = 0x1000;
    internal const ushort S_IFCHR  = 0x2000;
    internal const ushort S_IFBLK  = 0x6000;
    internal const ushort S_IFSOCK = 0xC000;
    /// <summary>
    /// 0x01C0 is octal 0700, which is read, write and execute for the owner and nothing for group
    /// or others.
    /// </summary>
    internal const ushort S_IRWXU  = 0x01C0;

    /// <summary>
    /// O_DIRECTORY and O_NOFOLLOW are not listed here because their values differ by architecture;
    /// they come from GetDirectoryFlag and GetNoFollowFlag.
    /// </summary>
    internal const ulong O_RDONLY   = 0x00;
    internal const ulong O_NONBLOCK = 0x800;
    internal const ulong O_NOCTTY   = 0x100;
    internal const ulong O_CLOEXEC  = 0x80000;
    internal const ulong O_PATH     = 0x200000;
    internal const ulong O_WRONLY   = 0x01;
    internal const ulong O_CREAT    = 0x40;
    internal const ulong O_EXCL     = 0x80;

    /// <summary>
    /// Resolve flags for openat2, checked by the kernel during path walking; for example
    /// RESOLVE_BENEATH rejects any resolution that would leave the tree under the directory
    /// descriptor.
    /// </summary>
    internal const ulong RESOLVE_NO_XDEV       = 0x01;
    internal const ulong RESOLVE_NO_MAGICLINKS = 0x02;
    internal const ulong RESOLVE_NO_SYMLINKS   = 0x04;
    internal const ulong RESOLVE_BENEATH       = 0x08;

    // The same values under the names the MXC supervisor and runtime measurement use.
    internal const ulong ResolveNoXDev = RESOLVE_NO_XDEV;
    internal const ulong ResolveNoXdev = RESOLVE_NO_XDEV;
    internal const ulong ResolveNoMagicLinks = RESOLVE_NO_MAGICLINKS;
    internal const ulong ResolveNoSymlinks = RESOLVE_NO_SYMLINKS;
    internal const ulong ResolveBeneath = RESOLVE_BENEATH;
    internal const int AtEmptyPath = AT_EMPTY_PATH;
    internal const int AtSymlinkNoFollow = AT_SYMLINK_NOFOLLOW;
    internal const ushort FileTypeMask = S_IFMT;
    internal const ushort DirectoryMode = S_IFDIR;
    internal const ushort DirectoryType = S_IFDIR;
    internal const ushort RegularFileMode = S_IFREG;
    internal const ushort RegularFileType = S_IFREG;
    internal const ushort CharacterDeviceMode = S_IFCHR;

    /// <summary>
    /// Generic Linux errno values, identical on x64 and Arm64; ThrowNativeError switches on them.
    /// </summary>
    internal const int EINTR = 4;
    internal const int Eintr = EINTR;
    internal const int ENODEV = 19;
    internal const int ENOENT = 2;
    internal const int EACCES = 13;
    internal const int EPERM = 1;
    internal const int EXDEV = 18;
    internal const int ELOOP = 40;
    internal const int ENOTDIR = 20;
    internal const int EISDIR = 21;
    internal const int ENOSYS = 38;

    /// <summary>
    /// Counts retries, not attempts: a call can run up to 17 times before the seventeenth EINTR
    /// throws.
    /// </summary>
    internal const int MaxEintrRetries = 16;

    /// <summary>
    /// Every architecture other than Arm64 gets the x86_64 value, so the result is only correct
    /// after EnsureSupportedPlatform has ruled out other architectures.
    /// </summary>
    internal static ulong GetDirectoryFlag()
    {
        // O_DIRECTORY on x86_64 is 0200000 (65536), on Arm64 it is 040000 (16384)
        return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 0x4000UL : 0x10000UL;
    }

    internal static ulong GetNoFollowFlag()
    {
        // O_NOFOLLOW on x86_64 is 0400000 (131072), on Arm64 it is 0100000 (32768)
        return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 0x8000UL : 0x20000UL;
    }

    /// <summary>
    /// Returns a constant because both supported architectures share this number, so no
    /// architecture test is needed.
    /// </summary>
    internal static nint GetOpenAt2Syscall()
    {
        // openat2 on x86_64 is 437, on Arm64 it is 437
        return 437;
    }

    internal static nint GetStatxSyscall()
    {
        // statx on x86_64 is 332, on Arm64 it is 291
        return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 291 : 332;
    }

    internal static nint GetGetdents64Syscall()
    {
        // getdents64 on x86_64 is 217, on Arm64 it is 61
        return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 61 : 217;
    }

    /// <summary>
    /// The syscall and flag helpers only tell Arm64 apart from everything else, so this check is
    /// what keeps them on the two tables they encode.
    /// </summary>
    internal static void EnsureSupportedPlatform()
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Native Linux file security is supported only on Linux.");
        }

        var arch = RuntimeInformation.ProcessArchitecture;
        if (arch != Architecture.X64 && arch != Architecture.Arm64)
        {
            throw new PlatformNotSupportedException($"Linux file security does not support architecture {arch}. Only x64 and Arm64 are supported.");
        }
    }

    /// <summary>
    /// Produces the NUL-terminated byte form the native path arguments take; lone surrogates become
    /// an ArgumentException rather than replacement characters.
    /// </summary>
    internal static byte[] GetNullTerminatedUtf8(string text)
    {
        byte[] bytes;
        try
        {
            bytes = StrictUtf8.GetBytes(text);
        }
        catch (EncoderFallbackException ex)
        {
            throw new ArgumentException("Path contains invalid Unicode text.", nameof(text), ex);
        }

        // The limit applies before the terminator is added, so the returned array can be up to
        // 4097 bytes long.
        if (bytes.Length > 4096)
        {
            throw new ArgumentException($"Path UTF-8 byte length ({bytes.Length}) exceeds maximum limit of 4096 bytes.", nameof(text));
        }

        // The new array starts zeroed, so assigning the last byte is explicit rather than
        // required.
        var result = new byte[bytes.Length + 1];
        Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
        result[^1] = 0;
        return result;
    }

    /// <summary>
    /// Accepts only absolute paths whose every component is a real name, and returns the input
    /// unchanged so it can be used inline.
    /// </summary>
    internal static string ValidateCanonicalLinuxPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (!path.StartsWith('/'))
        {
            throw new ArgumentException("Path must be a canonical absolute Linux path starting with '/'.", nameof(path));
        }

        if (path.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException("Path cannot contain backslash characters.", nameof(path));
        }

        if (path.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("Path cannot contain null characters.", nameof(path));
        }

        int byteCount;
        try
        {
            byteCount = StrictUtf8.GetByteCount(path);
        }
        catch (EncoderFallbackException ex)
        {
            throw new ArgumentException("Path contains invalid Unicode text.", nameof(path), ex);
        }

        if (byteCount > 4096)
        {
            throw new ArgumentException($"Canonical path UTF-8 length ({byteCount} bytes) exceeds maximum limit of 4096 bytes.", nameof(path));
        }

        // The length test lets the root path "/" through, which would otherwise fail as a trailing
        // separator.
        if (path.Length > 1 && path.EndsWith('/'))
        {
            throw new ArgumentException("Path must not have trailing separators.", nameof(path));
        }

        if (path.Contains("//", StringComparison.Ordinal))
        {
            throw new ArgumentException("Path must not contain repeated separators.", nameof(path));
        }

        if (path == "/")
        {
            return path;
        }

        // For "/a/b" Split gives ["", "a", "b"]; the leading empty piece is not a component, so
        // the count is 2 and the loop starts at index 1.
        var components = path.Split('/');
        var componentCount = components.Length - 1;
        if (componentCount > 64)
        {
            throw new ArgumentException($"Canonical path component count ({componentCount}) exceeds maximum limit (64).", nameof(path));
        }
        for (var i = 1; i < components.Length; i++)
        {
            var component = components[i];
            if (string.IsNullOrEmpty(component) || component == "." || component == "..")
            {
                throw new ArgumentException($"Path contains invalid component '{component}'.", nameof(path));
            }
        }

        return path;
    }

    /// <summary>
    /// Same rules as the canonical check but without a leading slash, and every piece from Split
    /// counts as a component.
    /// </summary>
    internal static string ValidateRelativePath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        if (relativePath.StartsWith('/'))
        {
            throw new ArgumentException("Relative path must not start with '/'.", nameof(relativePath));
        }

        if (relativePath.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException("Relative path cannot contain backslash characters.", nameof(relativePath));
        }

        if (relativePath.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("Relative path cannot contain null characters.", nameof(relativePath));
        }

        int byteCount;
        try
        {
            byteCount = StrictUtf8.GetByteCount(relativePath);
        }
        catch (EncoderFallbackException ex)
        {
            throw new ArgumentException("Relative path contains invalid Unicode text.", nameof(relativePath), ex);
        }

        if (byteCount > 4096)
        {
            throw new ArgumentException($"Relative path UTF-8 length ({byteCount} bytes) exceeds maximum limit of 4096 bytes.", nameof(relativePath));
        }

        if (relativePath.EndsWith('/'))
        {
            throw new ArgumentException("Relative path must not contain trailing separators.", nameof(relativePath));
        }

        if (relativePath.Contains("//", StringComparison.Ordinal))
        {
            throw new ArgumentException("Relative path must not contain repeated separators.", nameof(relativePath));
        }

        // For "a/b" Split gives ["a", "b"], so the count is 2; "a/../b" fails in the loop on "..".
        var components = relativePath.Split('/');
        if (components.Length > 64)
        {
            throw new ArgumentException($"Relative path component count ({components.Length}) exceeds maximum limit (64).", nameof(relativePath));
        }
        foreach (var component in components)
        {
            if (string.IsNullOrEmpty(component) || component == "." || component == "..")
            {
                throw new ArgumentException($"Relative path contains invalid component '{component}'.", nameof(relativePath));
            }
        }

        return relativePath;
    }

    /// <summary>
    /// Takes statx output for a directory and throws UnauthorizedAccessException if its owner, and
    /// in private mode its permissions, are not acceptable.
    /// </summary>
    internal static void ValidateRootOwnerAndMode(StatxBuffer statx, bool requirePrivateOwner)
    {
        uint currentUid = NativeLinuxInterop.Geteuid();
        if (requirePrivateOwner)
        {
            if (statx.Uid != currentUid)
            {
                throw new UnauthorizedAccessException($"Directory owner UID {statx.Uid} does not match current user UID {currentUid}.");
            }

            // The 0x0FFF mask keeps setuid, setgid and sticky bits, so 01700 fails as well as
            // 0755; only exactly 0700 passes.
            int perms = statx.Mode & 0x0FFF;
            if (perms != S_IRWXU)
            {
                throw new UnauthorizedAccessException($"Directory permissions 0{Convert.ToString(perms, 8)} (0x{perms:X}) do not match required private owner mode 0700.");
            }
        }
        else
        {
            // In non-private mode root ownership is also accepted and permission bits are not
            // checked.
            if (statx.Uid != currentUid && statx.Uid != 0)
            {
                throw new UnauthorizedAccessException($"Directory owner UID {statx.Uid} must be current user (UID {currentUid}) or root (UID 0).");
            }
        }
    }

    /// <summary>
    /// Returns a new descriptor that the caller owns and must close, for example with CloseHandle.
    /// </summary>
    internal static int OpenAt2(int dirFd, byte[] pathBytes, ref OpenHow how, CancellationToken cancellationToken = default)
    {
        nint syscallNumber = GetOpenAt2Syscall();
        nint fd;
        int error;
        int eintrRetries = 0;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The struct size tells the kernel which layout of the open_how argument is being
            // passed.
            fd = NativeMethods.SystemCallOpenAt2(syscallNumber, dirFd, pathBytes, ref how, (nuint)Marshal.SizeOf<OpenHow>());
            // errno is read straight after the call, before any other interop or cancellation
            // check can overwrite it.
            error = fd < 0 ? Marshal.GetLastPInvokeError() : 0;

            if (fd < 0 && error == EINTR)
            {
                eintrRetries++;
                if (eintrRetries > MaxEintrRetries)
                {
                    throw new IOException($"openat2 system call exceeded maximum EINTR retries ({MaxEintrRetries}).");
                }
            }
        } while (fd < 0 && error == EINTR);

        // ThrowNativeError always throws, so the return below never sees a negative descriptor.
        if (fd < 0)
        {
            ThrowNativeError("openat2", error);
        }

        // checked turns a descriptor outside int range into an OverflowException instead of a
        // truncated value.
        return checked((int)fd);
    }

    /// <summary>
    /// The path is always empty, so the flags the caller passes decide what the kernel examines for
    /// fd.
    /// </summary>
    internal static StatxBuffer Statx(nint fd, int flags, CancellationToken cancellationToken = default)
    {
        // Defensively zero-initialize statx buffer to prevent leakage of uninitialized
        // stack bytes if the kernel supports fewer fields than expected.
        StatxBuffer buf = default;
        var pathBytes = EmptyPathBytes;
        // Requests STATX_BASIC_STATS | STATX_MNT_ID, that is 0x7FF | 0x1000.
        uint mask = 0x000017FF;

        nint syscallNumber = GetStatxSyscall();
        nint result;
        int error;
        int eintrRetries = 0;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            result = NativeMethods.SystemCallStatx(syscallNumber, (int)fd, pathBytes, flags, mask, ref buf);
            error = result < 0 ? Marshal.GetLastPInvokeError() : 0;

            if (result < 0 && error == EINTR)
            {
                eintrRetries++;
                if (eintrRetries > MaxEintrRetries)
                {
                    throw new IOException($"statx system call exceeded maximum EINTR retries ({MaxEintrRetries}).");
                }
            }
        } while (result < 0 && error == EINTR);

        if (result < 0)
        {
            ThrowNativeError("statx", error);
        }

        // The kernel can succeed but leave fields unfilled, so the returned mask is checked rather
        // than trusting every field.
        if ((buf.Mask & STATX_BASIC_STATS) != STATX_BASIC_STATS)
        {
            throw new IOException($"Kernel statx did not return all basic stats. Mask: 0x{buf.Mask:X}.");
        }

        if ((buf.Mask & STATX_MNT_ID) == 0)
        {
            throw new IOException($"Kernel statx did not return STATX_MNT_ID. Mask: 0x{buf.Mask:X}.");
        }

        return buf;
    }

    /// <summary>
    /// Returns the number of bytes of directory records written into buffer; zero means the
    /// directory has no more entries.
    /// </summary>
    internal static int Getdents64(int fd, byte[] buffer, CancellationToken cancellationToken = default)
    {
        nint syscallNumber = GetGetdents64Syscall();
        nint result;
        int error;
        int eintrRetries = 0;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            result = NativeMethods.SystemCallGetdents64(syscallNumber, fd, buffer, (nuint)buffer.Length);
            error = result < 0 ? Marshal.GetLastPInvokeError() : 0;

            if (result < 0 && error == EINTR)
            {
                eintrRetries++;
                if (eintrRetries > MaxEintrRetries)
                {
                    throw new IOException($"getdents64 system call exceeded maximum EINTR retries ({MaxEintrRetries}).");
                }
            }
        } while (result < 0 && error == EINTR);

        if (result < 0)
        {
            ThrowNativeError("getdents64", error);
        }

        return checked((int)result);
    }

    /// <summary>
    /// For callers that do not need errno; a negative return still signals failure.
    /// </summary>
    internal static nint ReadFromDescriptor(int fd, byte[] buffer, int offset, int count)
    {
        return ReadFromDescriptor(fd, buffer, offset, count, out _);
    }

    /// <summary>
    /// The caller must keep offset + count within buffer, since the native read writes through a
    /// raw pointer with no bounds check; a zero count returns 0 without pinning or calling read.
    /// </summary>
    internal static nint ReadFromDescriptor(int fd, byte[] buffer, int offset, int count, out int error)
    {
        if (count == 0)
        {
            error = 0;
            return 0;
        }

        // Pinning stops the garbage collector from moving the array while read writes into it, and
        // the finally always releases the pin.
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            nint currentPtr = nint.Add(handle.AddrOfPinnedObject(), offset);
            nint read = NativeMethods.Read(fd, currentPtr, (nuint)count);
            error = read < 0 ? Marshal.GetLastPInvokeError() : 0;
            return read;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// origin is passed to lseek as its whence value; the result is the new position, or negative
    /// with errno in error.
    /// </summary>
    internal static nint SeekFromDescriptor(int fd, long offset, int origin, out int error)
    {
        nint result = NativeMethods.Seek(fd, (nint)offset, origin);
        error = result < 0 ? Marshal.GetLastPInvokeError() : 0;
        return result;
    }

    /// <summary>
    /// Returns the filesystem type from fstatfs, which is the first 64-bit field of struct statfs
    /// on x64 and Arm64 Linux.
    /// </summary>
    internal static long FileSystemType(int fd)
    {
        nint buffer = Marshal.AllocHGlobal(AT_SYMLINK_NOFOLLOW); // 256 bytes
        try
        {
            // The buffer is zeroed first, so any bytes the call does not fill read as zero.
            Marshal.Copy(new byte[AT_SYMLINK_NOFOLLOW], 0, buffer, AT_SYMLINK_NOFOLLOW);
            int result = NativeMethods.FStatfs(fd, buffer);
            if (result != 0)
            {
                ThrowNativeError("fstatfs", Marshal.GetLastPInvokeError());
            }
            return Marshal.ReadInt64(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Returns close's result directly, with no EINTR retry and no exception on failure.
    /// </summary>
    internal static int CloseHandle(int fd)
    {
        return NativeMethods.Close(fd);
    }

    internal static uint Geteuid()
    {
        return NativeMethods.Geteuid();
    }

    /// <summary>
    /// Always throws, choosing the exception type from errno; EPERM and EACCES both become
    /// UnauthorizedAccessException, and unlisted values fall to a plain IOException.
    /// </summary>
    internal static void ThrowNativeError(string operation, int errno)
    {
        switch (errno)
        {
            case ENOENT:
                throw new FileNotFoundException($"The specified file or path was not found ({operation}: ENOENT).");
            case EPERM:
            case EACCES:
                throw new UnauthorizedAccessException($"Access to the path was denied ({operation}: errno {errno}).");
            case ELOOP:
                throw new IOException($"Symbolic link loop or prohibited symbolic link encountered ({operation}: ELOOP).");
            case EXDEV:
                throw new IOException($"Cross-device or boundary violation encountered ({operation}: EXDEV).");
            case ENOTDIR:
                throw new IOException($"A component of the path is not a directory ({operation}: ENOTDIR).");
            case EISDIR:
                throw new IOException($"Expected regular file but found a directory ({operation}: EISDIR).");
            case ENOSYS:
                throw new PlatformNotSupportedException($"Kernel system call '{operation}' is not supported on this host (ENOSYS).");
            default:
                throw new IOException($"Operation '{operation}' failed with native errno {errno}.");
        }
    }

    /// <summary>
    /// Each call sets SetLastError so Marshal.GetLastPInvokeError can return the errno the call
    /// left behind.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// The three syscall entries bind to the same variadic libc syscall function, each with the
        /// argument list of one kernel call after the syscall number.
        /// </summary>
        [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
        internal static extern nint SystemCallOpenAt2(nint number, int directoryDescriptor, [In] byte[] path, ref OpenHow how, nuint size);

        [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
        internal static extern nint SystemCallStatx(nint number, int directoryDescriptor, [In] byte[] path, int flags, uint mask, ref StatxBuffer statxBuffer);

        [DllImport("libc", EntryPoint = "syscall", SetLastError = true)]
        internal static extern nint SystemCallGetdents64(nint number, int descriptor, [Out] byte[] dirp, nuint count);

        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        internal static extern nint Read(int fd, nint buf, nuint count);

        [DllImport("libc", EntryPoint = "lseek", SetLastError = true)]
        internal static extern nint Seek(int fd, nint offset, int origin);

        [DllImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
        internal static extern int FStatfs(int fd, nint buffer);

        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        internal static extern int Close(int fd);

        [DllImport("libc", EntryPoint = "geteuid", SetLastError = true)]
        internal static extern uint Geteuid();
    }
}
