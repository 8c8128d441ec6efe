using System.Runtime.CompilerServices;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Immutable POSIX file identity: device major/minor, inode, and statx mount ID.
/// </summary>
public readonly record struct NativeLinuxFileIdentity(uint DeviceMajor, uint DeviceMinor, ulong Inode, ulong MountId);

/// <summary>
/// Exception when a file is unlinked while being read.
/// </summary>
internal sealed class NativeLinuxFileUnlinkedDuringReadException : IOException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NativeLinuxFileUnlinkedDuringReadException"/> class.
    /// </summary>
    /// <param name="fileIdentity">The identity of the file that was unlinked.</param>
    public NativeLinuxFileUnlinkedDuringReadException(NativeLinuxFileIdentity fileIdentity)
        : base("File was unlinked during read operation.")
    {
        // Equality compares all four fields, so the same inode reached through a different mount
        // is a different identity.
        FileIdentity = fileIdentity;
    }

    /// <summary>
    /// Gets the identity of the file that was unlinked.
    /// </summary>
    internal NativeLinuxFileIdentity FileIdentity { get; }
}
