namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns a native LiteRT-LM input-data array.
/// </summary>
internal sealed class SafeInputDataHandle : SafeLiteRtHandle
{
    public SafeInputDataHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        // Frees only this array. No other handle reference is held or released.
        Api.InputDataDelete(value);
    }
}
