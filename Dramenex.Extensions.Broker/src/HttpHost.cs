using System.Net;

namespace Dramenex.Extensions.Broker;

// Helpers for http.fetch host extraction and risk analysis.
internal static class HttpHost
{
    // Extract the host portion of a URL; returns false if the URL is unparseable.
    public static bool TryGetHost(string url, out string host)
    {
        host = "";
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        // Relative URLs are rejected. IdnHost gives internationalised names in punycode form.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.IdnHost))
        {
            return false;
        }

        host = uri.IdnHost;
        return true;
    }

    // Block localhost, .local TLDs, and anything that looks like a raw IP literal.
    public static bool IsRebindingHost(string host)
    {
        // Any IPv4 or IPv6 literal counts, public addresses included.
        if (IPAddress.TryParse(host, out _))
        {
            return true;
        }
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The leading dot limits this to subdomains: "api.localhost" matches, "xlocalhost" does
        // not.
        if (host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return host.Equals("metadata.google.internal", StringComparison.OrdinalIgnoreCase);
    }

    // Detect glob wildcards in a policy allowlist entry.
    public static bool LooksLikeWildcard(string host) =>
        host.Contains('*', StringComparison.Ordinal) || host.Contains('?', StringComparison.Ordinal);

    // Detect redirect URLs by path/query keyword or by explicit caller flag.
    public static bool LooksLikeRedirect(string url, bool flagged)
    {
        // A caller flag wins without parsing the URL.
        if (flagged)
        {
            return true;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // This is a substring match in either case, so a path like "/redirectTo" or a query like
        // "?redirect_uri=x" counts.
        return uri.AbsolutePath.Contains("redirect", StringComparison.OrdinalIgnoreCase)
               || uri.Query.Contains("redirect", StringComparison.OrdinalIgnoreCase);
    }
}
