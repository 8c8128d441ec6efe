using System.Runtime.InteropServices;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// The kernel's struct open_how for openat2(2), field for field (24 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct OpenHow
{
    internal ulong Flags;
    internal ulong Mode;
    internal ulong Resolve;
}

/// <summary>
/// The kernel's struct statx_timestamp (16 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct StatxTimestamp
{
    internal long Sec;
    internal uint Nsec;
    private int _reserved;
}

/// <summary>
/// The kernel's struct statx for statx(2), field for field (256 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 256)]
internal struct StatxBuffer
{
    internal uint Mask;
    internal uint BlkSize;
    internal ulong Attributes;
    internal uint NLink;
    internal uint Uid;
    internal uint Gid;
    internal ushort Mode;
    private ushort _spare0;
    internal ulong Ino;
    internal ulong Size;
    internal ulong Blocks;
    internal ulong AttributesMask;
    internal StatxTimestamp Atime;
    internal StatxTimestamp Btime;
    internal StatxTimestamp Ctime;
    internal StatxTimestamp Mtime;
    internal uint RdevMajor;
    internal uint RdevMinor;
    internal uint DevMajor;
    internal uint DevMinor;
    internal ulong MountId;
}
