namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns an unopened LiteRT-LM engine settings object until ownership is transferred into
/// <see cref="SafeEngineHandle"/>.
/// </summary>
internal sealed class SafeSettingsHandle : SafeLiteRtHandle
{
    public SafeSettingsHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    /// <summary>
    /// Deletes settings still owned by this handle. It keeps no reference to any engine.
    /// </summary>
    protected override void ReleaseNativeHandle(IntPtr value)
    {
        Api.EngineSettingsDelete(value);
    }
}
