using System.Collections.Concurrent;

namespace Dramenex.Code.Server;

/// <summary>
/// Per-account device presence, counted from the devices' control hub connections (ControlHub
/// opens and closes them); push delivery picks its targets from it.
/// </summary>
internal static partial class BundledLocalRuntime
{
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DevicePresence>> PresenceByAccount = new(StringComparer.Ordinal);

    internal sealed partial class DevicePresence
    {
        /// <summary>Open control hub connections of the device.</summary>
        public int Connections { get; set; }
        public long LastActiveAtMs { get; set; }
        public bool Foreground { get; set; }
        public string? DeliveryTarget { get; set; }
        public string? Platform { get; set; }
        public bool LiveNotificationRunningEligible { get; set; }
    }

    internal static void ControlConnectionOpened(string accountId, string deviceId) =>
        UpdatePresence(accountId, deviceId, +1);

    internal static void ControlConnectionClosed(string accountId, string deviceId) =>
        UpdatePresence(accountId, deviceId, -1);

    /// <summary>
    /// The devices of the account seen since the process started, keyed by device id.
    /// </summary>
    internal static IReadOnlyDictionary<string, DevicePresence> AccountPresence(string accountId) =>
        PresenceByAccount.TryGetValue(accountId, out var devices)
            ? new Dictionary<string, DevicePresence>(devices, StringComparer.Ordinal)
            : new Dictionary<string, DevicePresence>(StringComparer.Ordinal);

    private static void UpdatePresence(string accountId, string deviceId, int delta)
    {
        var presence = PresenceByAccount
            .GetOrAdd(accountId, static _ => new(StringComparer.Ordinal))
            .GetOrAdd(deviceId, static _ => new DevicePresence());
        lock (presence)
        {
            presence.Connections = Math.Max(0, presence.Connections + delta);
            presence.LastActiveAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
