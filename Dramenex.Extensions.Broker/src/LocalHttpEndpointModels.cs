/*
 * Records holding an endpoint's base URL, allowed methods and paths, and pinned IP addresses, plus
 * grant details pairing its name with a handle.
 */
using System.Net;

namespace Dramenex.Extensions.Broker;

public sealed record ApprovedLocalHttpEndpoint(
    string Name,
    string BaseUrl,
    IReadOnlySet<string> Methods,
    IReadOnlySet<string> Paths,
    IReadOnlyList<IPAddress> PinnedAddresses);

public sealed record LocalHttpEndpointGrantInfo(
    string Name,
    string Handle,
    string BaseUrl);
