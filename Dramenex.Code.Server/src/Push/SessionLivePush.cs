using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.Code.Server.Push;

/// <summary>
/// Durable current-activity push for the out-of-app Android notification. This is deliberately a
/// small per-installation/session replacement state, unlike ordinary wake pushes whose collapse
/// identity is one-to-one with one durable notification and whose cancellation reconcile must never
/// clear a still-meaningful attention notification.
/// </summary>
internal static partial class SessionLivePush
{
    internal const string Running = "running";
    internal const string Attention = "attention";
    internal const string Clear = "clear";

    [GeneratedRegex("^[A-Za-z0-9._:-]{1,160}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeSessionId();

    internal static PushMessage? Build(string? sessionId, string? state)
    {
        // The pattern admits only ASCII characters, so the ASCII encoding below loses nothing. A
        // null result means nothing is sent.
        if (string.IsNullOrWhiteSpace(sessionId) || !SafeSessionId().IsMatch(sessionId)) return null;
        if (state is not (Running or Attention or Clear)) return null;
        // Unpadded base64url of the id, e.g. "ab" gives "YWI". Every state shares this id, so each
        // push replaces the previous card.
        var notificationId = "dramenex-live-" + Base64UrlAscii(sessionId);
        var deepLink = $"glixocode:///sessions/{Uri.EscapeDataString(sessionId)}/notifications/latest";
        var data = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "live-session",
            ["sessionId"] = sessionId,
            ["state"] = state,
            ["notificationId"] = notificationId,
        };
        if (state == Clear)
        {
            return new PushMessage(notificationId, deepLink, null, data,
                ChannelId: null, Ongoing: false, AutoDismiss: true, Cancel: true,
                LockScreenVisibility: "secret");
        }
        var attention = state == Attention;
        var channel = attention ? "dramenex-live-attention" : "dramenex-live-running";
        data["channelId"] = channel;
        data["lockScreenVisibility"] = "secret";
        return new PushMessage(notificationId, deepLink, "Dramenex Code",
            data,
            Body: attention ? "A session needs your attention." : "An agent is working.",
            ChannelId: channel,
            Ongoing: true,
            AutoDismiss: false,
            Cancel: false,
            LockScreenVisibility: "secret",
            Actions: [new PushAction("open", "Open", true)]);
    }

    /// <summary>Select only Expo/Android installation rows that both opted in and present an Android
    /// platform. APNs and web rows never receive FCM-only live-notification aesthetics.</summary>
    internal static bool IsEligibleAndroidTarget(string provider, string platform, bool liveActivity)
        => liveActivity &&
           (string.Equals(provider, "fcm", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(provider, "android", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(platform, "android", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Inactive or not thinking clears, and thinking sends Running. Active with unknown thinking
    /// yields null. Attention never comes from here.
    /// </summary>
    internal static string? StateForActivity(bool active, bool? thinking)
        => !active || thinking == false ? Clear : thinking == true ? Running : null;

    private static string Base64UrlAscii(string value) =>
        Convert.ToBase64String(Encoding.ASCII.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// Suppresses repeat live pushes per account, device, push token and session. One slot per key,
/// whose gate serialises sends.
/// </summary>
internal sealed class SessionLivePushThrottle
{
    private sealed class Slot
    {
        public string? State;
        public DateTimeOffset At;
        public DateTimeOffset LastTouched;
        public int Users;
        public bool Retired;
        public readonly object LifetimeGate = new();
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    private readonly TimeSpan _interval;
    private readonly ConcurrentDictionary<string, Slot> _slots;
    private int _maxEntries;

    public SessionLivePushThrottle(TimeSpan? interval = null, int maxEntries = 2048)
    {
        _interval = interval ?? TimeSpan.FromSeconds(30);
        _slots = new ConcurrentDictionary<string, Slot>(StringComparer.Ordinal);
        _maxEntries = maxEntries;
    }

    internal async Task<bool> SendIfDueAsync(
        string accountId,
        string deviceId,
        string pushToken,
        string sessionId,
        string state,
        DateTimeOffset now,
        Func<CancellationToken, Task<bool>> send,
        CancellationToken cancellationToken = default)
    {
        // The token enters the key only as a SHA-256 hex fingerprint. A new token for the same
        // device starts with no state.
        var key = $"{accountId}\n{deviceId}\n{TokenFingerprint(pushToken)}\n{sessionId}";
        var slot = RentSlot(key);
        var enteredGate = false;
        try
        {
            // If cancelled here, the gate was never entered, so the finally block must not release
            // it but still drops the user count.
            await slot.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            enteredGate = true;
            // Only a repeat of the last sent state is held back. A repeated Clear is always held
            // back, and Running or Attention while younger than the interval (30 s by default). A
            // state change sends at once.
            if (string.Equals(slot.State, state, StringComparison.Ordinal))
            {
                // Clear is a reconcile point, not a duplicate high-priority alert to throttle.
                if (string.Equals(state, SessionLivePush.Clear, StringComparison.Ordinal) ||
                    now - slot.At < _interval) return false;
            }

            var sent = await send(cancellationToken).ConfigureAwait(false);
            if (sent)
            {
                slot.State = state;
                slot.At = now; // A dropped card is not a send; retry remains observable after failure.
            }
            slot.LastTouched = now;
            return sent;
        }
        finally
        {
            if (enteredGate) slot.Gate.Release();
            // Users drops only after the gate is released, so a slot with zero users also has a
            // free gate.
            lock (slot.LifetimeGate) slot.Users--;
            TrimIfNeeded();
        }
    }

    private Slot RentSlot(string key)
    {
        while (true)
        {
            var slot = _slots.GetOrAdd(key, static _ => new Slot());
            lock (slot.LifetimeGate)
            {
                // A retired slot has already left the dictionary, so loop until GetOrAdd returns
                // or creates the live one.
                if (slot.Retired) continue;
                slot.Users++;
                return slot;
            }
        }
    }

    private void TrimIfNeeded()
    {
        // Evicts idle slots, least recently touched first, up to an eighth of the limit (256 at
        // the default 2048, at least 1). Busy slots stay, so Count can exceed the limit.
        if (_slots.Count <= _maxEntries) return;
        foreach (var pair in _slots.Where(pair => Volatile.Read(ref pair.Value.Users) == 0 &&
                     pair.Value.Gate.CurrentCount == 1)
                     .OrderBy(pair => pair.Value.LastTouched)
                     .Take(Math.Max(1, _maxEntries / 8)))
        {
            lock (pair.Value.LifetimeGate)
            {
                // Never discard the state/time of a caller already bound to this instance. Removing
                // a different key is safe: a newcomer merely starts with no state. The retired guard
                // makes this atomic with the increment above for a caller blocked at capture time.
                if (pair.Value.Users == 0 && _slots.TryRemove(pair)) pair.Value.Retired = true;
            }
        }
    }

    private static string TokenFingerprint(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
