namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns a native LiteRT-LM conversation while retaining the engine whose
/// pointer it derives. Keeping this edge in the safe handle prevents callers
/// from disposing the language engine before conversation finalization runs.
/// </summary>
internal sealed class SafeConversationHandle : SafeLiteRtHandle
{
    private readonly SafeEngineHandle _engine;
    private bool _engineReferenceHeld;

    /// <summary>
    /// The caller must already hold a DangerousAddRef on engine. This handle owns that one
    /// reference.
    /// </summary>
    internal SafeConversationHandle(
        INativeLiteRtApi api,
        IntPtr value,
        SafeEngineHandle engine) : base(api, value)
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
            Api.ConversationDelete(value);
        }
        finally
        {
            // The conversation is deleted before the engine reference drops, so the engine
            // outlives it. The flag limits the release to once.
            if (_engineReferenceHeld)
            {
                _engineReferenceHeld = false;
                _engine.DangerousRelease();
            }
        }
    }
}
