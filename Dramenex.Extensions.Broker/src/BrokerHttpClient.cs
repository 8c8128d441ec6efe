/*
 * Decides whether an outbound Broker URL may be called, and defines the result shape that an HTTP
 * invocation hands back. TryValidateAbsoluteHttps parses the URL and checks it in a fixed order:
 * user info, then scheme, then host shape, then the host name or literal address. It returns the
 * code of the first check that fails. IsForbiddenHostName and IsForbiddenAddress hold the name and
 * address rules, and IsForbiddenAddress can also be applied on its own to an address a name
 * resolved to. BrokerHttpWireResult carries the raw outcome flags, status, body, headers and
 * rate-limit hints for the client to map into a step output.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Destination, URL and network checks for the Broker's HTTP calls.
/// </summary>
public static class BrokerHttpDestination
{
    /// <summary>
    /// Default bounds for accepted response status codes, covering the 2xx range.
    /// </summary>
    public const int DefaultAcceptedMin = 200;
    public const int DefaultAcceptedMax = 299;
    /// <summary>
    /// Default request timeout in milliseconds, which is 15 seconds.
    /// </summary>
    public const int DefaultTimeoutMs = 15_000;

    /// <summary>
    /// IANA special-purpose blocks and their IPv6 equivalents, all of which are denied.
    /// </summary>
    private static readonly IPNetwork[] ForbiddenNetworks =
    [
        IPNetwork.Parse("0.0.0.0/8"),       // This network.
        IPNetwork.Parse("10.0.0.0/8"),      // Private.
        IPNetwork.Parse("100.64.0.0/10"),   // Shared address space.
        IPNetwork.Parse("127.0.0.0/8"),     // Loopback.
        IPNetwork.Parse("169.254.0.0/16"),  // Link-local and cloud metadata.
        IPNetwork.Parse("172.16.0.0/12"),   // Private.
        IPNetwork.Parse("192.168.0.0/16"),  // Private.
        IPNetwork.Parse("198.18.0.0/15"),   // Benchmarking.
        IPNetwork.Parse("224.0.0.0/4"),     // Multicast.
        IPNetwork.Parse("240.0.0.0/4"),     // Reserved.
        IPNetwork.Parse("::1/128"),         // Loopback.
        IPNetwork.Parse("::/128"),          // Unspecified.
        IPNetwork.Parse("fc00::/7"),        // Unique local.
        IPNetwork.Parse("fe80::/10"),       // Link-local.
        IPNetwork.Parse("ff00::/8"),        // Multicast.
        IPNetwork.Parse("2001:db8::/32"),  // Documentation.
        IPNetwork.Parse("64:ff9b::/96"),   // IPv4/IPv6 translation.
    ];

    public static bool TryGetHost(string url, out string host) => HttpHost.TryGetHost(url, out host);

    public static bool IsForbiddenHostName(string host)
    {
        // Fails closed, so a blank host or one shaped like a wildcard counts as forbidden.
        if (string.IsNullOrWhiteSpace(host) || HttpHost.LooksLikeWildcard(host)) return true;

        // Any literal address form is refused as a host name.
        if (IPAddress.TryParse(host, out _)) return true;

        // Suffixes include the leading dot, so "api.internal" matches but "myinternal" does not.
        // Because of the ".internal" suffix, "metadata.google.internal" would match even without
        // its own entry.
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".home", StringComparison.OrdinalIgnoreCase)
            || host.Equals("metadata.google.internal", StringComparison.OrdinalIgnoreCase)
            || host.Equals("metadata.internal", StringComparison.OrdinalIgnoreCase)
            || host.Equals("host.docker.internal", StringComparison.OrdinalIgnoreCase)
            // Kubernetes service DNS names.
            || host.Equals("kubernetes", StringComparison.OrdinalIgnoreCase)
            || host.Equals("kubernetes.default", StringComparison.OrdinalIgnoreCase)
            || host.Equals("kubernetes.default.svc", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsForbiddenAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)
            || address.IsIPv6LinkLocal
            || address.IsIPv6Multicast
            || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.Broadcast))
        {
            return true;
        }

        // Classify an IPv4-mapped IPv6 by its IPv4 form so it cannot enter the networks unclassified
        // through the v6 branch.
        var probe = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        foreach (var network in ForbiddenNetworks)
        {
            // An IPv4 probe is only compared with IPv4 networks, and an IPv6 probe only with IPv6
            // networks.
            if (network.BaseAddress.AddressFamily != probe.AddressFamily) continue;
            if (network.Contains(probe)) return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true with code "allow" only when every check passes; otherwise code holds the first
    /// failing reason.
    /// </summary>
    public static bool TryValidateAbsoluteHttps(string? url, out Uri uri, out string code)
    {
        uri = null!;
        // Stays "scope_mismatch" when the string is blank or does not parse as an absolute URI.
        code = "scope_mismatch";

        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var candidate) || candidate is null)
        {
            return false;
        }

        // From here on, uri is set even when validation fails, so callers can still inspect the
        // parsed value.
        uri = candidate;
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            code = "credential_forwarding";
            return false;
        }
        // A plain http URL is refused with code "tls".
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            code = "tls";
            return false;
        }
        // IdnHost is the ASCII (punycode) form, so the name checks see what DNS would be asked
        // for.
        if (string.IsNullOrWhiteSpace(uri.IdnHost) || HttpHost.LooksLikeWildcard(uri.IdnHost))
        {
            code = "wildcard";
            return false;
        }
        // IsForbiddenHostName refuses every literal address, so even a public IP literal yields
        // "rebinding".
        if (IsForbiddenHostName(uri.IdnHost)
            || (IPAddress.TryParse(uri.IdnHost, out var literal) && IsForbiddenAddress(literal)))
        {
            code = "rebinding";
            return false;
        }

        code = "allow";
        return true;
    }
}

/// <summary>
/// The invocation result the Broker client maps into a step output.
/// </summary>
public sealed class BrokerHttpWireResult
{
    /// <summary>
    /// Defaults to true; a caller sets it to false when failure came before any connection was
    /// tried.
    /// </summary>
    public bool ConnectAttempted { get; init; } = true;
    public bool Canceled { get; init; }
    public bool TimedOut { get; init; }
    public bool TooLarge { get; init; }
    public bool NetworkFailure { get; init; }
    public int Status { get; init; }
    public string Body { get; init; } = "";
    /// <summary>
    /// Header lookups ignore case, so "Retry-After" and "retry-after" find the same entry.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string? RetryAfterHeader { get; init; }
    public string? RateLimitResetHeader { get; init; }
    public string? ContentEncoding { get; init; }
    public string? Location { get; init; }

    /// <summary>
    /// Builds a response-bearing result and leaves every failure flag false.
    /// </summary>
    public static BrokerHttpWireResult Ok(int status, string body, IReadOnlyDictionary<string, string>? headers = null, string? retryAfter = null, string? rateLimitReset = null, string? location = null, bool connectAttempted = true) => new()
    {
        ConnectAttempted = connectAttempted,
        Status = status,
        Body = body,
        Headers = headers ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        RetryAfterHeader = retryAfter,
        RateLimitResetHeader = rateLimitReset,
        Location = location,
    };
}
