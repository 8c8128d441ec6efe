namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns a session config until the session constructor consumes it.
/// </summary>
internal sealed class SafeSessionConfigHandle : SafeLiteRtHandle
{
    public SafeSessionConfigHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        // Frees the config directly. This handle keeps no engine reference.
        Api.SessionConfigDelete(value);
    }
}
