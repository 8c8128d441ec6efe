namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns a native LiteRT-LM tokenize result.
/// </summary>
internal sealed class SafeTokenizeResultHandle : SafeLiteRtHandle
{
    public SafeTokenizeResultHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        // Frees only this result. It holds no engine reference to release.
        Api.TokenizeResultDelete(value);
    }
}
