using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Dramenex.Daemon.Screen;

/// <summary>
/// Resolves the most user-reachable IPv4 address for the local host, preferring RFC1918 private ranges
/// (192.168.0.0/16 first, then 172.16.0.0/12, then 10.0.0.0/8) over any other address.
/// </summary>
internal static class LanIpResolver
{
    /// <summary>
    /// Returns the preferred LAN IPv4 literal or <c>127.0.0.1</c> when no usable address is discoverable.
    /// </summary>
    public static string Resolve()
    {
        var candidates = new List<IPAddress>();

        // Only NetworkInformationException is absorbed. Other exceptions reach the caller.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down interfaces and the loopback interface are skipped entirely. Loopback
                // addresses on other interfaces are dropped below.
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    if (IPAddress.IsLoopback(address))
                    {
                        continue;
                    }

                    candidates.Add(address);
                }
            }
        }
        catch (NetworkInformationException)
        {
            // No network interfaces visible (sandboxed test environment); fall through to loopback.
        }

        if (candidates.Count == 0)
        {
            return "127.0.0.1";
        }

        candidates.Sort(static (a, b) => Priority(a).CompareTo(Priority(b)));
        return candidates[0].ToString();
    }

    private static int Priority(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (bytes.Length != 4)
        {
            // Anything other than an IPv4 address ranks below every IPv4 address.
            return 4;
        }

        // RFC1918 192.168.0.0/16.
        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return 0;
        }

        // RFC1918 172.16.0.0/12.
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return 1;
        }

        // RFC1918 10.0.0.0/8.
        if (bytes[0] == 10)
        {
            return 2;
        }

        // CGNAT, public-internet or anything else.
        return 3;
    }
}
