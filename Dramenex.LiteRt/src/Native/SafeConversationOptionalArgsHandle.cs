/*
 * Wraps a native per-call conversation argument pointer, so releasing this handle frees it through
 * ConversationOptionalArgsDelete.
 */
namespace Dramenex.LiteRt.Native;

/// <summary>
/// Owns native per-call conversation arguments.
/// </summary>
internal sealed class SafeConversationOptionalArgsHandle : SafeLiteRtHandle
{
    public SafeConversationOptionalArgsHandle(INativeLiteRtApi api, IntPtr value) : base(api, value)
    {
    }

    protected override void ReleaseNativeHandle(IntPtr value)
    {
        Api.ConversationOptionalArgsDelete(value);
    }
}
