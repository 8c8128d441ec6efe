namespace Dramenex.LiteRt.Native;

/// <summary>
/// Represents ownership of a native LiteRT-LM engine. Creating, attaching, and disposing
/// sessions must hold a reference to this handle so the engine cannot be deleted while
/// native code still depends on it.
/// </summary>
internal sealed class SafeEngineHandle : SafeLiteRtHandle
{
    public SafeEngineHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    /// <summary>
    /// EngineDelete runs first, and Api is disposed in finally, so it is still released if
    /// EngineDelete throws.
    /// </summary>
    protected override void ReleaseNativeHandle(IntPtr value)
    {
        try
        {
            Api.EngineDelete(value);
        }
        finally
        {
            Api.Dispose();
        }
    }
}
