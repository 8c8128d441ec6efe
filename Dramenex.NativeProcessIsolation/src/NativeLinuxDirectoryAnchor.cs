/*
 * Builds a directory anchor by walking an absolute path from "/" one component at a time with
 * openat2. Each step is opened relative to the previous component's descriptor, with symlinks and
 * magic links refused, and the statx identity of every directory on the way is recorded. Open
 * keeps all those descriptors open for the anchor's lifetime and treats the deepest one as the
 * held handle behind BorrowDescriptor and FileDescriptorPath. AssertUnchanged later re-stats that
 * held handle and repeats the same walk with fresh descriptors, comparing each identity by
 * position and the target's owner and mode with the values captured at Open.
 */
using System.Runtime.CompilerServices;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// A live handle-backed anchor for a canonical absolute Linux path.
/// Successful ownership retains a no-follow handle opened from the immutable
/// filesystem root through each canonical component, but no contained path is
/// a durable authority.
/// </summary>
public sealed class NativeLinuxDirectoryAnchor : IDisposable
{
    /// <summary>
    /// AT_FDCWD; because the first open uses the absolute path "/", the starting directory does not
    /// affect where it lands.
    /// </summary>
    private const int AtFdCwd = -100;
    private const ulong OpenCloseOnExec = 0x80000;
    /// <summary>
    /// openat2 resolve flags; RESOLVE_BENEATH is added only for the per-component opens, never for
    /// the initial open of "/".
    /// </summary>
    private const ulong ResolveNoMagicLinks = 0x02;
    private const ulong ResolveNoSymlinks = 0x04;
    private const ulong ResolveBeneath = 0x08;
    /// <summary>
    /// statx request mask; the returned device numbers, inode and mount id make up each
    /// NativeLinuxFileIdentity.
    /// </summary>
    private const int StatxInodeAndMountId = 0x1100;
    /// <summary>
    /// Mode &amp; FileTypeMask isolates the file-type bits, and equality with FileTypeDirectory
    /// means a directory; e.g. mode 0x41ED (drwxr-xr-x) masks to 0x4000.
    /// </summary>
    private const int FileTypeMask = 0xF000;
    private const int FileTypeDirectory = 0x4000;

    /// <summary>
    /// Handle of the deepest path component, the anchored target, which is "/" only when the path
    /// is "/"; it is also the last entry of _ancestryHandles, which Dispose accounts for.
    /// </summary>
    private readonly DirectoryDescriptorHandle _rootHandle;
    /// <summary>
    /// Every descriptor opened during Open, "/" first and the target last; all of them stay open
    /// until Dispose.
    /// </summary>
    private readonly List<DirectoryDescriptorHandle> _ancestryHandles;
    /// <summary>
    /// Identities in walk order: index 0 is "/", and index i+1 is component i. For "/srv/data" this
    /// holds three entries: /, srv, data.
    /// </summary>
    private readonly List<NativeLinuxFileIdentity> _ancestryIdentities;
    private readonly string _canonicalPath;
    private readonly uint _ownerUid;
    /// <summary>
    /// Full statx mode of the target, type bits included; AssertUnchanged compares it for exact
    /// equality, so any permission change fails it.
    /// </summary>
    private readonly ushort _fileMode;
    private readonly bool _requirePrivateOwner;
    /// <summary>
    /// Kept as an int rather than a bool so that Dispose can swap it atomically with
    /// Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    private NativeLinuxDirectoryAnchor(
        DirectoryDescriptorHandle rootHandle,
        List<DirectoryDescriptorHandle> ancestryHandles,
        List<NativeLinuxFileIdentity> ancestryIdentities,
        string canonicalPath,
        NativeLinuxFileIdentity rootIdentity,
        uint ownerUid,
        ushort fileMode,
        bool requirePrivateOwner)
    {
        _rootHandle = rootHandle;
        _ancestryHandles = ancestryHandles;
        _ancestryIdentities = ancestryIdentities;
        _canonicalPath = canonicalPath;
        Identity = rootIdentity;
        _ownerUid = ownerUid;
        _fileMode = fileMode;
        _requirePrivateOwner = requirePrivateOwner;
        FullPath = canonicalPath;

        // Built once from the process id and the held descriptor's number; e.g. pid 4200 with
        // descriptor 17 gives /proc/4200/fd/17. It names that descriptor only while this anchor is
        // undisposed.
        FileDescriptorPath = $"/proc/{Environment.ProcessId}/fd/{(int)rootHandle.DangerousGetHandle()}";
    }

    /// <summary>
    /// The canonical absolute path anchored by this object, preserved for display.
    /// Verified value with no semantic use beyond display metadata.
    /// </summary>
    public string FullPath { get; }

    /// <summary>
    /// The device major/minor, inode, and mount id of the anchored root node, as last confirmed.
    /// </summary>
    public NativeLinuxFileIdentity Identity { get; }

    /// <summary>
    /// The transient procfs path for the held root handle.
    /// Not a canonical authority handle by default.
    /// </summary>
    public string FileDescriptorPath { get; }

    /// <summary>
    /// Opens and canonicalises an absolute path into an anchor, rejecting any symlink or relative
    /// component before the path can be bound into the spawned process. <paramref name="requirePrivateOwner"/>
    /// additionally requires the anchored node to be owned by the invoking user with no write for
    /// group or other; the anchor takes no other opinion on authorisation.
    /// </summary>
    public static NativeLinuxDirectoryAnchor Open(
        string absolutePath, bool requirePrivateOwner = false)
    {
        NativeLinuxInterop.EnsureSupportedPlatform();
        // The path is validated before any descriptor is opened, so the walk below can split it on
        // '/' directly.
        string canonicalPath = NativeLinuxInterop.ValidateCanonicalLinuxPath(absolutePath);

        var ancestryHandles = new List<DirectoryDescriptorHandle>();
        var ancestryIdentities = new List<NativeLinuxFileIdentity>();

        // Each descriptor is added to ancestryHandles as soon as it is opened, so the catch block
        // can close all of them if any later step throws.
        try
        {
            // Start with open("/", O_DIRECTORY | O_CLOEXEC) with RESOLVE_NO_SYMLINKS | RESOLVE_NO_MAGICLINKS
            var openHow = new OpenHow
            {
                Flags = NativeLinuxInterop.GetDirectoryFlag() | OpenCloseOnExec,
                Resolve = ResolveNoMagicLinks | ResolveNoSymlinks
            };

            // This open has no RESOLVE_BENEATH because "/" is absolute and there is no parent
            // descriptor to stay beneath.
            var currentHandle = new DirectoryDescriptorHandle(
                NativeLinuxInterop.OpenAt2(AtFdCwd, NativeLinuxInterop.SlashPathBytes, ref openHow));
            ancestryHandles.Add(currentHandle);

            // Use statx to request inode and mount id and verify type is a directory
            StatxBuffer rootStat = NativeLinuxInterop.Statx(
                currentHandle.DangerousGetHandle(),
                StatxInodeAndMountId);

            if ((rootStat.Mode & FileTypeMask) != FileTypeDirectory)
            {
                throw new IOException("Root '/' is not a directory.");
            }

            var rootIdentity = new NativeLinuxFileIdentity(
                rootStat.DevMajor,
                rootStat.DevMinor,
                rootStat.Ino,
                rootStat.MountId);
            ancestryIdentities.Add(rootIdentity);

            // For "/" itself, the root handle is both the held handle and the only ancestry entry.
            if (canonicalPath == "/")
            {
                NativeLinuxInterop.ValidateRootOwnerAndMode(rootStat, requirePrivateOwner);
                return new NativeLinuxDirectoryAnchor(currentHandle, ancestryHandles, ancestryIdentities, canonicalPath, rootIdentity, rootStat.Uid, rootStat.Mode, requirePrivateOwner);
            }

            // Example: "/srv/data" splits into ["srv", "data"]; the empty entry produced by the
            // leading slash is dropped.
            string[] components = canonicalPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            DirectoryDescriptorHandle parentHandle = currentHandle;

            for (int i = 0; i < components.Length; i++)
            {
                string component = components[i];
                byte[] componentBytes = NativeLinuxInterop.GetNullTerminatedUtf8(component);

                // open("component", O_DIRECTORY | O_CLOEXEC) with RESOLVE_BENEATH | RESOLVE_NO_SYMLINKS | RESOLVE_NO_MAGICLINKS
                openHow = new OpenHow
                {
                    Flags = NativeLinuxInterop.GetDirectoryFlag() | OpenCloseOnExec,
                    Resolve = ResolveNoMagicLinks | ResolveNoSymlinks | ResolveBeneath
                };

                // Each component is opened relative to its parent's descriptor rather than by its
                // full path, so replacing an already-opened ancestor cannot redirect later steps.
                // RESOLVE_BENEATH keeps resolution inside that parent.
                var nextHandle = new DirectoryDescriptorHandle(
                    NativeLinuxInterop.OpenAt2((int)parentHandle.DangerousGetHandle(), componentBytes, ref openHow));
                ancestryHandles.Add(nextHandle);

                StatxBuffer stat = NativeLinuxInterop.Statx(
                    nextHandle.DangerousGetHandle(),
                    StatxInodeAndMountId);

                if ((stat.Mode & FileTypeMask) != FileTypeDirectory)
                {
                    throw new IOException($"Path component '{component}' is not a directory.");
                }

                var identity = new NativeLinuxFileIdentity(
                    stat.DevMajor,
                    stat.DevMinor,
                    stat.Ino,
                    stat.MountId);
                ancestryIdentities.Add(identity);

                // The last component becomes the held handle; intermediate handles are not closed
                // as the walk advances but stay in ancestryHandles.
                if (i == components.Length - 1)
                {
                    // Owner and mode policy is applied only to the target, not to the intermediate
                    // directories.
                    NativeLinuxInterop.ValidateRootOwnerAndMode(stat, requirePrivateOwner);
                    return new NativeLinuxDirectoryAnchor(
                        nextHandle,
                        ancestryHandles,
                        ancestryIdentities,
                        canonicalPath,
                        identity,
                        stat.Uid,
                        stat.Mode,
                        requirePrivateOwner);
                }

                parentHandle = nextHandle;
            }

            throw new InvalidOperationException("Failed to open canonical directory anchor.");
        }
        catch
        {
            // Every handle opened so far is disposed, the target included, and the original
            // exception is then rethrown unchanged.
            foreach (var handle in ancestryHandles)
            {
                handle.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Verifies whether the exact anchored path from '/' to this anchor has not changed.
    /// </summary>
    public void AssertUnchanged()
    {
        NativeLinuxInterop.EnsureSupportedPlatform();
        ThrowIfDisposed();

        // 1. Check held descriptor
        using (var lease = BorrowDescriptor())
        {
            // Phase one re-stats the held descriptor itself: it must still be a directory with the
            // identity, owner uid and exact mode captured at Open.
            StatxBuffer heldStat = NativeLinuxInterop.Statx(
                lease.Descriptor,
                StatxInodeAndMountId);

            if ((heldStat.Mode & FileTypeMask) != FileTypeDirectory)
            {
                throw new IOException("Held anchor descriptor is no longer a directory.");
            }

            var heldIdentity = new NativeLinuxFileIdentity(
                heldStat.DevMajor,
                heldStat.DevMinor,
                heldStat.Ino,
                heldStat.MountId);

            if (heldIdentity != Identity)
            {
                throw new IOException("Held anchor descriptor identity changed.");
            }

            if (heldStat.Uid != _ownerUid) throw new UnauthorizedAccessException("Held anchor descriptor owner UID changed.");
            if (heldStat.Mode != _fileMode) throw new UnauthorizedAccessException("Held anchor descriptor mode changed.");
        }

        // 2. Reopen canonical path and compare
        var reopenedAncestryHandles = new List<DirectoryDescriptorHandle>();
        // Phase two repeats Open's walk with fresh descriptors, which catches a path that now
        // resolves elsewhere while the held descriptor is unchanged. The finally block closes all
        // of them on every exit, including the early returns.
        try
        {
            // Open root "/"
            var openHow = new OpenHow
            {
                Flags = NativeLinuxInterop.GetDirectoryFlag() | OpenCloseOnExec,
                Resolve = ResolveNoMagicLinks | ResolveNoSymlinks
            };

            var currentHandle = new DirectoryDescriptorHandle(
                NativeLinuxInterop.OpenAt2(AtFdCwd, NativeLinuxInterop.SlashPathBytes, ref openHow));
            reopenedAncestryHandles.Add(currentHandle);

            StatxBuffer rootStat = NativeLinuxInterop.Statx(
                currentHandle.DangerousGetHandle(),
                StatxInodeAndMountId);

            if ((rootStat.Mode & FileTypeMask) != FileTypeDirectory)
            {
                throw new IOException("Root '/' is no longer a directory.");
            }

            var rootIdentity = new NativeLinuxFileIdentity(
                rootStat.DevMajor,
                rootStat.DevMinor,
                rootStat.Ino,
                rootStat.MountId);

            // Position 0 of the recorded ancestry is the root recorded by Open.
            if (rootIdentity != _ancestryIdentities[0])
            {
                throw new IOException("Root '/' identity changed.");
            }

            if (_canonicalPath == "/")
            {
                NativeLinuxInterop.ValidateRootOwnerAndMode(rootStat, _requirePrivateOwner);
                return;
            }

            string[] components = _canonicalPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            DirectoryDescriptorHandle parentHandle = currentHandle;

            for (int i = 0; i < components.Length; i++)
            {
                string component = components[i];
                byte[] componentBytes = NativeLinuxInterop.GetNullTerminatedUtf8(component);

                openHow = new OpenHow
                {
                    Flags = NativeLinuxInterop.GetDirectoryFlag() | OpenCloseOnExec,
                    Resolve = ResolveNoMagicLinks | ResolveNoSymlinks | ResolveBeneath
                };

                var nextHandle = new DirectoryDescriptorHandle(
                    NativeLinuxInterop.OpenAt2((int)parentHandle.DangerousGetHandle(), componentBytes, ref openHow));
                reopenedAncestryHandles.Add(nextHandle);

                StatxBuffer stat = NativeLinuxInterop.Statx(
                    nextHandle.DangerousGetHandle(),
                    StatxInodeAndMountId);

                if ((stat.Mode & FileTypeMask) != FileTypeDirectory)
                {
                    throw new IOException($"Path component '{component}' is no longer a directory.");
                }

                var identity = new NativeLinuxFileIdentity(
                    stat.DevMajor,
                    stat.DevMinor,
                    stat.Ino,
                    stat.MountId);

                // Component i is compared with recorded entry i+1 because entry 0 is the root; for
                // "/srv/data", "data" (i = 1) is checked against entry 2.
                if (identity != _ancestryIdentities[i + 1])
                {
                    throw new IOException($"Path component '{component}' identity changed.");
                }

                if (i == components.Length - 1)
                {
                    NativeLinuxInterop.ValidateRootOwnerAndMode(stat, _requirePrivateOwner);
                    // Beyond the ancestry match, the reopened target must equal the held identity
                    // and keep the owner uid and mode recorded at Open.
                    if (identity != Identity) throw new IOException("Reopened target directory identity does not match held anchor identity.");
                    if (stat.Uid != _ownerUid) throw new UnauthorizedAccessException("Reopened target directory owner UID changed.");
                    if (stat.Mode != _fileMode) throw new UnauthorizedAccessException("Reopened target directory mode changed.");
                    return;
                }

                parentHandle = nextHandle;
            }
        }
        finally
        {
            foreach (var handle in reopenedAncestryHandles)
            {
                handle.Dispose();
            }
        }
    }

    /// <summary>
    /// The lease wraps the held target handle; callers scope it with using, as AssertUnchanged
    /// does.
    /// </summary>
    internal DescriptorLease BorrowDescriptor()
    {
        ThrowIfDisposed();
        return new DescriptorLease(_rootHandle);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first caller goes on; repeated or concurrent calls read 1 and return.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _rootHandle.Dispose();
        foreach (var handle in _ancestryHandles)
        {
            // The held handle is also in the ancestry list and was already disposed above, so it
            // is skipped here.
            if (!ReferenceEquals(handle, _rootHandle))
            {
                handle.Dispose();
            }
        }
    }

    private void ThrowIfDisposed()
    {
        // This also throws when the held handle was closed by other means, even if Dispose was
        // never called.
        ObjectDisposedException.ThrowIf(_disposed != 0 || _rootHandle.IsClosed, this);
    }
}
