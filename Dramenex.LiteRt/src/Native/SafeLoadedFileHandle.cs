namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns a LiteRT-LM <c>.litertlm</c> structural view between inspection and engine settings.
/// </summary>
internal sealed class SafeLoadedFileHandle : SafeLiteRtHandle
{
    public SafeLoadedFileHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        // Frees only the file view. No engine reference is held or released.
        Api.LoadedFileDelete(value);
    }
}
