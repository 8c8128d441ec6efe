/*
 * Sends push messages to device targets, and exposes IsConfigured for callers to check.
 */
using Dramenex.Auth;

namespace Dramenex.Code.Server.Push;

public interface IPushSender
{
    bool IsConfigured { get; }
    Task<bool> SendAsync(DevicePushTarget target, PushMessage message, CancellationToken cancellationToken = default);
}
