/*
 * Sends one session notification for an account, optionally to a delivery target, returning a
 * bool.
 */
using Dramenex.Wire;

namespace Dramenex.Daemon.Transport;

public interface IAccountNotificationEmitter
{
    Task<bool> EmitAccountNotificationAsync(
        SessionNotificationEvent notification,
        string? deliveryTarget = null,
        CancellationToken cancellationToken = default);
}
