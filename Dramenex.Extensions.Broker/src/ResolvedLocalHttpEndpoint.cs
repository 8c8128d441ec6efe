/*
 * Holds an endpoint's name, base address as a parsed Uri, pinned IP addresses, and allowed methods
 * and paths.
 */
using System.Net;

namespace Dramenex.Extensions.Broker;

public sealed record ResolvedLocalHttpEndpoint(
    string Name,
    Uri BaseUri,
    IReadOnlyList<IPAddress> PinnedAddresses,
    IReadOnlySet<string> Methods,
    IReadOnlySet<string> Paths);
