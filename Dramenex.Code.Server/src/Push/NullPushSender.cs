using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server.Push;

/// <summary>
/// The placeholder <see cref="IPushSender"/> used until a real push provider is wired in.
/// Logs and reports <c>IsConfigured == false</c>; nothing is sent.
/// </summary>
public sealed class NullPushSender : IPushSender
{
    private readonly ILogger<NullPushSender> _logger;

    public NullPushSender(ILogger<NullPushSender> logger) => _logger = logger;

    public bool IsConfigured => false;

    public Task<bool> SendAsync(Dramenex.Auth.DevicePushTarget target, PushMessage message, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Push skipped (no provider configured) for device {DeviceId} via {Provider}.", target.DeviceId, target.Provider);
        // Reports not-sent rather than success, so callers keep no record of a delivery that never
        // happened.
        return Task.FromResult(false);
    }
}
