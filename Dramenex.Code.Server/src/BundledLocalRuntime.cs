using Dramenex.Auth;
using Dramenex.Code.Server.Push;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Shared dispatcher for cross-device session-state pushes — one per process
    // so its per-target throttle persists for the whole in-process Android
    // coordinator. See SessionLivePushThrottle.
    private static readonly SessionLivePushThrottle LivePushThrottle = new();

    internal static string ResolveDeliveryTarget(
        IReadOnlyDictionary<string, DevicePresence> presence,
        string? explicitTarget)
    {
        // A recognised explicit target overrides presence, and an unrecognised one is ignored.
        string? requested = NormalizeDeliveryTarget(explicitTarget);
        if (requested != null)
        {
            return requested;
        }

        List<DevicePresence> devices = presence.Values
            .Where(p => NormalizeDeliveryTarget(p.DeliveryTarget) != null)
            .ToList();
        List<DevicePresence> onlineDevices = devices.Where(p => p.Online).ToList();
        // Offline devices are used only when none is online. True sorts above false, so foreground
        // devices come first, then the most recently active. If no device has a recognised target,
        // the result is "activeDevice".
        return (onlineDevices.Count > 0 ? onlineDevices : devices)
            .OrderByDescending(p => p.Foreground)
            .ThenByDescending(p => p.LastActiveAtMs)
            .Select(p => NormalizeDeliveryTarget(p.DeliveryTarget))
            .FirstOrDefault(target => target != null) ?? "activeDevice";
    }

    private static string? NormalizeDeliveryTarget(string? value)
    {
        // Matching is ordinal and case-sensitive, so any other spelling maps to null.
        return value is "activeDevice"
            or "desktopsFirst"
            or "allDevices"
            ? value
            : null;
    }

    private static bool IsDesktopPlatform(string? platform)
    {
        return platform is "web" or "desktop" or "windows" or "macos" or "linux";
    }

    /// <summary>
    /// Pushes a thread's live state to the account's other devices while it is
    /// running or waiting on the user. Eligibility is evaluated per destination
    /// and per message: see <see cref="SessionLivePush.IsEligibleAndroidTarget"/>.
    /// Sends go through <see cref="SessionLivePushThrottle"/> so a busy thread
    /// doesn't bank one push per state change.
    /// </summary>
    private static async Task SendSessionLivePushAsync(
        IServiceProvider services,
        DeviceAuthService auth,
        string accountId,
        string sessionId,
        string state,
        IReadOnlyDictionary<string, DevicePresence> presence,
        IReadOnlySet<string>? selectedTargets,
        CancellationToken cancellationToken)
    {
        if (services.GetService(typeof(IPushSender)) is not IPushSender sender
            || !sender.IsConfigured
            || SessionLivePush.Build(sessionId, state) is not { } message)
        {
            return;
        }

        // A clear ignores selectedTargets and always counts as wanted, so it reaches every listed
        // target, including ones that never got a live push.
        bool clear = string.Equals(state, "clear", StringComparison.Ordinal);
        IReadOnlyList<DevicePushTarget> targets = await auth.ListPushTargetsAsync(
            accountId,
            clear ? null : selectedTargets,
            cancellationToken).ConfigureAwait(false);
        // One timestamp is shared by the whole pass, so every target is throttled against the same
        // instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (DevicePushTarget target in targets)
        {
            presence.TryGetValue(target.DeviceId, out DevicePresence? destination);
            // A device with no presence entry is only sent clears, because both eligibility flags
            // read as false.
            bool wantsLive = clear
                || (string.Equals(state, "attention", StringComparison.Ordinal)
                    ? destination?.LiveNotificationAttentionEligible == true
                    : destination?.LiveNotificationRunningEligible == true);
            if (!SessionLivePush.IsEligibleAndroidTarget(target.Provider, destination?.Platform, wantsLive))
            {
                continue;
            }
            await LivePushThrottle.SendIfDueAsync(
                accountId, target.DeviceId, target.Token, sessionId, state, now,
                token => sender.SendAsync(target, message, token),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
