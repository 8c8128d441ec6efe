/*
 * Keeps pairing beacons in memory keyed by pairing id and drops any beacon whose Unix-millisecond
 * expiry has passed each time one is published or the active list is read. A later publish with
 * the same pairing id replaces the earlier beacon.
 */
using System.Collections.Concurrent;

namespace Dramenex.Code.Server;

internal sealed class PairingLanBeaconStore
{
    private readonly ConcurrentDictionary<string, LanBeacon> _beacons = new(StringComparer.Ordinal);

    public void Publish(LanBeacon beacon)
    {
        ArgumentNullException.ThrowIfNull(beacon);
        TrimExpired();
        _beacons[beacon.PairingId] = beacon;
    }

    public IReadOnlyList<LanBeacon> ListActive()
    {
        TrimExpired();
        // Expiry is checked again here because a beacon can lapse between the trim and this read.
        // Results are ordered with the latest expiry first.
        return _beacons.Values
            .Where(beacon => beacon.ExpiresAtMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            .OrderByDescending(beacon => beacon.ExpiresAtMs)
            .ToArray();
    }

    private void TrimExpired()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var (id, beacon) in _beacons)
        {
            if (beacon.ExpiresAtMs <= now)
                _ = _beacons.TryRemove(id, out _);
        }
    }

    internal sealed record LanBeacon(
        string ServerUrl,
        string ServerIdentity,
        int ProtocolVersion,
        string PairingId,
        string ClaimSecret,
        long ExpiresAtMs,
        string? Label);
}
