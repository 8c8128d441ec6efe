namespace Dramenex.Code.Server;

/// <summary>
/// What a device heartbeat (HandleDeviceHeartbeat) records and starts.
/// </summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Counts a heartbeat as activity of the device and keeps its delivery preferences; values the
    /// heartbeat leaves out stay as they were.
    /// </summary>
    private static void RecordDeviceHeartbeat(
        string accountId,
        string deviceId,
        bool foreground,
        string? sessionId,
        string? platform,
        string? deliveryTarget,
        bool? liveNotificationRunningEligible,
        bool? liveNotificationAttentionEligible)
    {
        _ = sessionId;
        var presence = PresenceByAccount
            .GetOrAdd(accountId, static _ => new(StringComparer.Ordinal))
            .GetOrAdd(deviceId, static _ => new DevicePresence());
        lock (presence)
        {
            presence.LastActiveAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            presence.Foreground = foreground;
            presence.Platform = platform ?? presence.Platform;
            presence.DeliveryTarget = deliveryTarget ?? presence.DeliveryTarget;
            presence.LiveNotificationRunningEligible = liveNotificationRunningEligible ?? presence.LiveNotificationRunningEligible;
            presence.LiveNotificationAttentionEligible = liveNotificationAttentionEligible ?? presence.LiveNotificationAttentionEligible;
        }
    }

    /// <summary>
    /// Starts the account's in-process machine runtime when a running device asks for it. False
    /// when nothing was asked, the device is in the background or no runtime host is registered.
    /// </summary>
    private static async Task<bool> MaintainCellRuntimeForHeartbeatAsync(
        IServiceProvider services,
        string accountId,
        bool running,
        bool ensureRuntime,
        CancellationToken cancellationToken)
    {
        if (!running || !ensureRuntime || services.GetService<ICellDaemonRuntimeDemand>() is not { } runtimes)
            return false;
        return await runtimes.EnsureRuntimeAsync(accountId, cancellationToken).ConfigureAwait(false);
    }
}
