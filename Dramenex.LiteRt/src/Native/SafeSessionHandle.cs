namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns a native LiteRT-LM session and keeps its originating engine alive until the session is
/// deleted, even if a caller disposes the managed owner while the session is still in use.
/// </summary>
internal sealed class SafeSessionHandle : SafeLiteRtHandle
{
    private readonly SafeEngineHandle _engine;
    private bool _engineReferenceHeld;

    /// <summary>
    /// The caller must already hold a DangerousAddRef on engine. This handle releases exactly that
    /// one reference.
    /// </summary>
    public SafeSessionHandle(INativeLiteRtApi api, IntPtr value, SafeEngineHandle engine) : base(api, value)
    {
        _engine = engine;
        _engineReferenceHeld = true;
    }

    internal SafeEngineHandle Engine
    {
        get { return _engine; }
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        try
        {
            Api.SessionDelete(value);
        }
        finally
        {
            // This runs even if SessionDelete throws, and only after the session is gone, so the
            // engine is never freed first.
            if (_engineReferenceHeld)
            {
                _engineReferenceHeld = false;
                _engine.DangerousRelease();
            }
        }
    }
}
