namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns the native LiteRT-LM conversation configuration.
/// </summary>
internal sealed class SafeConversationConfigHandle : SafeLiteRtHandle
{
    public SafeConversationConfigHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        // Frees only the config. No engine reference is held or released here.
        Api.ConversationConfigDelete(value);
    }
}
