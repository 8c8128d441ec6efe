using System.Runtime.InteropServices;

namespace Dramenex.LiteRt.Native;

/// <summary>
/// Base of the LiteRT-LM object handles: owns one native pointer and deletes it through the
/// bound C API exactly once, when the last DangerousAddRef borrow has ended.
/// </summary>
internal abstract class SafeLiteRtHandle : SafeHandle
{
    protected SafeLiteRtHandle(INativeLiteRtApi api, IntPtr value) : base(IntPtr.Zero, ownsHandle: true)
    {
        Api = api ?? throw new ArgumentNullException(nameof(api));
        SetHandle(value);
    }

    protected INativeLiteRtApi Api { get; }

    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>Deletes the native object behind <paramref name="value"/>.</summary>
    protected abstract void ReleaseNativeHandle(IntPtr value);

    protected sealed override bool ReleaseHandle()
    {
        ReleaseNativeHandle(handle);
        return true;
    }
}

/// <summary>Owns a library loaded with NativeLibrary.Load and its dependency directory.</summary>
internal sealed class SafeNativeLibraryHandle : SafeHandle
{
    private readonly SafeDllDirectoryHandle? _dependencyDirectory;

    public SafeNativeLibraryHandle(nint library, SafeDllDirectoryHandle? dependencyDirectory) : base(IntPtr.Zero, ownsHandle: true)
    {
        _dependencyDirectory = dependencyDirectory;
        SetHandle(library);
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        try
        {
            NativeLibrary.Free(handle);
        }
        finally
        {
            _dependencyDirectory?.Dispose();
        }
        return true;
    }
}

/// <summary>
/// On Windows, registers the library's directory for dependency loading (AddDllDirectory) and
/// removes it on release. Other systems resolve dependencies through the loader's rpath and get
/// no handle.
/// </summary>
internal sealed partial class SafeDllDirectoryHandle : SafeHandle
{
    private SafeDllDirectoryHandle(nint cookie) : base(IntPtr.Zero, ownsHandle: true) => SetHandle(cookie);

    public override bool IsInvalid => handle == IntPtr.Zero;

    public static SafeDllDirectoryHandle? AddForLibrary(string libraryPath)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var directory = Path.GetDirectoryName(Path.GetFullPath(libraryPath));
        if (string.IsNullOrEmpty(directory)) return null;
        var cookie = AddDllDirectory(directory);
        if (cookie == 0) throw new DllNotFoundException($"Could not add '{directory}' to the DLL search path.");
        return new SafeDllDirectoryHandle(cookie);
    }

    protected override bool ReleaseHandle() => RemoveDllDirectory(handle);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static partial nint AddDllDirectory(string newDirectory);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool RemoveDllDirectory(nint cookie);
}

/// <summary>A NUL-terminated UTF-8 copy of a string in unmanaged memory, freed on Dispose.</summary>
internal sealed class NativeUtf8Buffer : IDisposable
{
    private nint _pointer;

    private NativeUtf8Buffer(nint pointer) => _pointer = pointer;

    public static NativeUtf8Buffer FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new NativeUtf8Buffer(Marshal.StringToCoTaskMemUTF8(value));
    }

    public nint DangerousGetHandle() =>
        _pointer != 0 ? _pointer : throw new ObjectDisposedException(nameof(NativeUtf8Buffer));

    public void Dispose()
    {
        var pointer = Interlocked.Exchange(ref _pointer, 0);
        if (pointer != 0) Marshal.FreeCoTaskMem(pointer);
    }
}
