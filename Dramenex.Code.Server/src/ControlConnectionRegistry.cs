using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace Dramenex.Code.Server;

/// <summary>
/// Open SignalR hub connections per (account, device), so that revoking the device can abort every connection it
/// still holds.
/// </summary>
internal sealed class ControlConnectionRegistry
{
  private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, HubCallerContext>> _byDevice = new(StringComparer.Ordinal);

  /// <summary>
  /// Account and device are joined with a newline, which keeps the two parts apart as long as
  /// neither id contains one.
  /// </summary>
  private static string Key(string accountId, string deviceId) => accountId + "\n" + deviceId;

  public void Add(string accountId, string deviceId, HubCallerContext context)
  {
    var devices = _byDevice.GetOrAdd(Key(accountId, deviceId), _ => new ConcurrentDictionary<string, HubCallerContext>(StringComparer.Ordinal));
    devices[context.ConnectionId] = context;
  }

  public void Remove(string accountId, string deviceId, string connectionId)
  {
    string key = Key(accountId, deviceId);
    if(!_byDevice.TryGetValue(key, out var devices)) return;
    devices.TryRemove(connectionId, out _);
    if(devices.IsEmpty) _byDevice.TryRemove(key, out _);
  }

  public int AbortDevice(string accountId, string deviceId)
  {
    if(string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId)) return 0;
    // Removing the entry before aborting means later Remove calls for these connections find
    // nothing and return, and a connection added afterwards starts a fresh set.
    if(!_byDevice.TryRemove(Key(accountId, deviceId), out var devices)) return 0;
    int aborted = 0;
    foreach(HubCallerContext context in devices.Values)
      try { context.Abort(); ++aborted; } catch(ObjectDisposedException) { }
    return aborted;
  }

  public int Count(string accountId, string deviceId)
    => _byDevice.TryGetValue(Key(accountId, deviceId), out var devices) ? devices.Count : 0;
}
