/*
 * Performs an outbound HTTP or HTTPS fetch for a caller-supplied request and returns the status,
 * filtered headers and a size-capped base64 body, or a failure record carrying an error code.
 * FetchAsync validates the URL and the allowlist and pre-resolves the host through the address
 * rules. It then runs its own redirect loop, rechecking scheme, allowlist and addresses at every
 * hop. The handler's connect callback resolves and checks addresses again when the socket opens,
 * so the rules apply to the connection actually made. Blocked-address failures travel as a private
 * exception type, and exception filters turn them back into error codes.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Dramenex.Contracts;

namespace Dramenex.Daemon.Net;

// Low-level `proxy.fetch` implementation. Requests are restricted to the app's
// host allowlist and to non-private addresses, and credentials are only
// forwarded when the request carries a credentialRef.
public static class NetProxyService
{
    /// <summary>
    /// BuildRequest trims keys before looking them up, and the lookup ignores case, so " host" or
    /// "HOST" is dropped silently rather than rejected.
    /// </summary>
    private static readonly HashSet<string> ForbiddenRequestHeaders = new(["Host", "Connection", "Transfer-Encoding", "TE", "Trailer", "Upgrade", "Keep-Alive", "Proxy-Connection", "Proxy-Authorization"], StringComparer.OrdinalIgnoreCase);

    private const int DefaultTimeoutMs = 15_000;
    private const int MaxTimeoutMs = 60_000;
    private const int DefaultMaxBytes = 2 * 1024 * 1024;
    private const int MaxMaxBytes = 8 * 1024 * 1024;

    public static async Task<NetProxyFetchResponse> FetchAsync(NetProxyFetchRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.Url))
        {
            // Every validation failure returns a Fail record instead of throwing; only a null
            // request throws.
            return Fail("invalid", "url is required");
        }

        // The URL is trimmed first, so surrounding whitespace is accepted. A relative URL or any
        // scheme other than http or https, for example ftp, is refused.
        if (!Uri.TryCreate(request.Url.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return Fail("invalid", "url must be an absolute http or https URL");
        }

        // An absent or empty allowlist refuses everything; there is no allow-all default.
        if (request.AllowedHosts is null || request.AllowedHosts.Count == 0)
        {
            return Fail("host_not_allowed", "allowedHosts is required");
        }

        if (!HostMatchesAllowlist(uri.Host, request.AllowedHosts))
        {
            return Fail("host_not_allowed", $"host {uri.Host} is not in the app allowlist");
        }

        // A null AllowPrivateHosts counts as false. The flag only relaxes the loopback rule in
        // IsBlockedIp; the private IPv4 ranges and the IPv6 local ranges stay blocked either way.
        var allowLoopback = request.AllowPrivateHosts == true;
        // This pre-check returns a readable reason before any connection is attempted;
        // ConnectWithAddressGuardAsync repeats the check when the socket is opened.
        var blocked = await IsBlockedAddressAsync(uri, allowLoopback, ct).ConfigureAwait(false);
        if (blocked is not null)
        {
            return Fail("blocked_address", blocked);
        }

        // Worked values: a TimeoutMs of 500 becomes 1000 and 120000 becomes 60000. A MaxBytes of 0
        // becomes 1 and 20 MiB becomes 8 MiB.
        var timeoutMs = Clamp(request.TimeoutMs ?? DefaultTimeoutMs, 1_000, MaxTimeoutMs);
        var maxBytes = Clamp(request.MaxBytes ?? DefaultMaxBytes, 1, MaxMaxBytes);
        // A missing method defaults to GET, and " post " becomes "POST", so later comparisons such
        // as method != "HEAD" see a normalized value.
        var method = string.IsNullOrWhiteSpace(request.Method) ? "GET" : request.Method!.Trim().ToUpperInvariant();
        // Automatic redirects are off so the loop below can check each hop. Because decompression
        // happens in the handler, maxBytes limits decompressed bytes.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectCallback = (context, token) => ConnectWithAddressGuardAsync(context, allowLoopback, token),
        };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMs),
        };

        try
        {
            var current = uri;
            var sendBody = true;
            var sendCredentials = true;
            // Up to eight requests go out, so at most seven redirects are followed; if the eighth
            // response is still a redirect the loop ends with "too many redirects".
            for (var hop = 0; hop < 8; hop++)
            {
                // HttpClient will not send the same HttpRequestMessage twice, so each hop rebuilds
                // the message from the original request and then strips parts according to the
                // flags.
                using var message = BuildRequest(current, method, request);
                // sendBody and sendCredentials only ever change from true to false. Once dropped,
                // the body or credentials stay dropped for every later hop, even one that returns
                // to the first host.
                if (!sendBody)
                {
                    message.Content?.Dispose();
                    message.Content = null;
                }

                if (!sendCredentials)
                {
                    message.Headers.Remove("Authorization");
                    message.Headers.Remove("Cookie");
                }
                // ResponseHeadersRead leaves the body unbuffered, so ReadBodyAsync decides how
                // much of it is read.
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                var status = (int)response.StatusCode;
                // A 3xx response without a Location header is not followed; it is returned as the
                // final response.
                if (status is >= 300 and <= 399 && response.Headers.Location is not null)
                {
                    // A relative Location is resolved against the current hop's URI, not the
                    // original URL.
                    var next = new Uri(current, response.Headers.Location);
                    if (next.Scheme is not ("http" or "https"))
                    {
                        return Fail("blocked_address", "redirect to non-http(s) URL blocked");
                    }

                    if (!HostMatchesAllowlist(next.Host, request.AllowedHosts))
                    {
                        return Fail("host_not_allowed", $"redirect host {next.Host} is not in the app allowlist");
                    }

                    blocked = await IsBlockedAddressAsync(next, allowLoopback, ct).ConfigureAwait(false);
                    if (blocked is not null)
                    {
                        return Fail("blocked_address", blocked);
                    }

                    // A 303 continues as a GET without the request body.
                    if (status == 303 && method != "HEAD")
                    {
                        method = "GET";
                        sendBody = false;
                    }

                    // Credentials are not carried to a different host.
                    if (!string.Equals(next.Host, current.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        sendCredentials = false;
                    }

                    current = next;
                    continue;
                }

                // Only the final, non-redirect response body is read; redirect bodies are
                // discarded when the response is disposed.
                var body = await ReadBodyAsync(response.Content, maxBytes, ct).ConfigureAwait(false);
                var headers = SanitizeResponseHeaders(response.Headers, response.Content.Headers);
                // A body is only marked truncated when the cap was reached and the declared length
                // is unknown or larger. With maxBytes of 2 MiB and Content-Length of exactly 2
                // MiB, Truncated is false; with no Content-Length and exactly 2 MiB read, it is
                // true.
                var bodyTruncated = body.Length >= maxBytes && (response.Content.Headers.ContentLength is null || response.Content.Headers.ContentLength > maxBytes);

                return new NetProxyFetchResponse(
                    Ok: true,
                    Status: status,
                    StatusText: response.ReasonPhrase ?? string.Empty,
                    Headers: headers,
                    BodyEncoding: "base64",
                    BodyData: Convert.ToBase64String(body),
                    Truncated: bodyTruncated);
            }

            return Fail("upstream_error", "too many redirects");
        }
        catch (Exception ex) when (TryFindBlockedAddress(ex, out var message))
        {
            return Fail("blocked_address", message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail("timeout", "proxy.fetch timed out");
        }
        catch (HttpRequestException ex)
        {
            return Fail("upstream_error", ex.Message);
        }
    }

    private static HttpRequestMessage BuildRequest(Uri uri, string method, NetProxyFetchRequest request)
    {
        var message = new HttpRequestMessage(new HttpMethod(method), uri);

        if (request.Headers is not null)
        {
            foreach (var (key, value) in request.Headers)
            {
                // Entries with blank keys or null values are skipped rather than failing the whole
                // request.
                if (string.IsNullOrWhiteSpace(key) || value is null || ForbiddenRequestHeaders.Contains(key.Trim()))
                {
                    continue;
                }

                // Cookie and Authorization entries from the header map are forwarded only when a
                // non-blank CredentialRef is present.
                if (key.Trim().Equals("Cookie", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(request.CredentialRef))
                {
                    continue;
                }

                if (key.Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(request.CredentialRef))
                {
                    continue;
                }

                // Without validation, a header the request header collection does not accept, such
                // as a content header, is simply not added.
                message.Headers.TryAddWithoutValidation(key.Trim(), value);
            }
        }

        // An explicit Authorization value is only sent alongside a credentialRef.
        if (!string.IsNullOrWhiteSpace(request.CredentialRef) &&
            !string.IsNullOrWhiteSpace(request.Authorization))
        {
            message.Headers.TryAddWithoutValidation("Authorization", request.Authorization);
        }

        // Only the exact, case-sensitive encoding "base64" is decoded; any other value, including
        // null, is sent as UTF-8 text. An empty Data string sends no content at all.
        if (request.Body?.Data is not null && !string.IsNullOrEmpty(request.Body.Data))
        {
            var bytes = request.Body.Encoding == "base64"
                ? Convert.FromBase64String(request.Body.Data)
                : System.Text.Encoding.UTF8.GetBytes(request.Body.Data);
            message.Content = new ByteArrayContent(bytes);
            if (!string.IsNullOrWhiteSpace(request.Body.ContentType))
            {
                message.Content.Headers.TryAddWithoutValidation("Content-Type", request.Body.ContentType);
            }
        }

        return message;
    }

    private static async Task<byte[]> ReadBodyAsync(HttpContent? content, int maxBytes, CancellationToken ct)
    {
        if (content is null)
        {
            return [];
        }

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        // Example with maxBytes 20000: the first read adds 16384 bytes, the second read returns
        // 16384 but only the remaining 3616 are written, and the loop stops at exactly 20000.
        while (buffer.Length < maxBytes)
        {
            var read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            var remaining = maxBytes - (int)buffer.Length;
            buffer.Write(chunk, 0, Math.Min(read, remaining));
            if (buffer.Length >= maxBytes)
            {
                break;
            }
        }

        return buffer.ToArray();
    }

    private static Dictionary<string, string> SanitizeResponseHeaders(HttpResponseHeaders headers, HttpContentHeaders contentHeaders)
    {
        // Set-Cookie is removed from both collections, and multiple values are joined with ", ". A
        // key present in both collections keeps the content-header value, because that loop runs
        // second.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in headers)
        {
            if (header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            result[header.Key] = string.Join(", ", header.Value);
        }

        foreach (var header in contentHeaders)
        {
            if (header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            result[header.Key] = string.Join(", ", header.Value);
        }

        return result;
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace on both sides. Blank allowlist entries are
    /// ignored.
    /// </summary>
    public static bool HostMatchesAllowlist(string host, IReadOnlyList<string> allowedHosts)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalized = host.Trim().ToLowerInvariant();
        foreach (var raw in allowedHosts)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var entry = raw.Trim().ToLowerInvariant();
            if (entry == normalized)
            {
                return true;
            }

            // For "*.example.com" the suffix is ".example.com", so "api.example.com" matches.
            // Neither "example.com" nor "badexample.com" matches unless listed on its own. The
            // length check rejects a host equal to the bare suffix.
            if (entry.StartsWith("*.", StringComparison.Ordinal) && entry.Length > 2)
            {
                var suffix = entry[1..];
                if (normalized.EndsWith(suffix, StringComparison.Ordinal) && normalized.Length > suffix.Length)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static async ValueTask<Stream> ConnectWithAddressGuardAsync(
        SocketsHttpConnectionContext context,
        bool allowLoopback,
        CancellationToken ct)
    {
        // If any resolved address is blocked, a BlockedAddressException is thrown here and no
        // connection is attempted.
        var addresses = await ResolveAllowedAddressesAsync(context.DnsEndPoint.Host, allowLoopback, ct).ConfigureAwait(false);
        Exception? lastError = null;

        // Addresses are tried in resolver order and the first successful connect wins. On success
        // the NetworkStream owns the socket; on failure the socket is disposed before the next
        // address is tried.
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            };

            try
            {
                await socket.ConnectAsync(address, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                lastError = ex;
                socket.Dispose();
            }
        }

        // Only the last connect error is kept as the inner exception.
        throw new HttpRequestException($"Unable to connect to {context.DnsEndPoint.Host}:{context.DnsEndPoint.Port}", lastError);
    }

    private static async Task<string?> IsBlockedAddressAsync(Uri uri, bool allowLoopback, CancellationToken ct)
    {
        try
        {
            // The resolved addresses are discarded here; only whether any of them is blocked
            // matters.
            await ResolveAllowedAddressesAsync(uri.Host, allowLoopback, ct).ConfigureAwait(false);
            return null;
        }
        catch (BlockedAddressException ex)
        {
            return ex.Message;
        }
    }

    private static async Task<IPAddress[]> ResolveAllowedAddressesAsync(string host, bool allowLoopback, CancellationToken ct)
    {
        IPAddress[] addresses;
        // An IP literal skips DNS but is still checked against the same rules.
        if (IPAddress.TryParse(host, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            }
            catch
            {
                // Any lookup failure is reported as a blocked address rather than an upstream
                // error, so FetchAsync returns blocked_address.
                throw new BlockedAddressException("DNS resolution failed");
            }
        }

        if (addresses.Length == 0)
        {
            throw new BlockedAddressException("DNS resolution returned no addresses");
        }

        // One blocked address rejects the whole host, even if other addresses for it are public.
        foreach (var address in addresses)
        {
            if (IsBlockedIp(address, allowLoopback))
            {
                throw new BlockedAddressException($"blocked address {address}");
            }
        }

        return addresses;
    }

    internal static bool IsBlockedIp(IPAddress address, bool allowLoopback)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return !allowLoopback;
        }

        if (address.Equals(IPAddress.Parse("169.254.169.254")))
        {
            return true;
        }

        // Ranges checked: 10/8, 100.64/10, 169.254/16, 172.16/12, 192.168/16, 127/8 (subject to
        // the loopback flag) and 0/8. For example, 172.20.x.x is blocked, while 172.32.x.x passes
        // because 32 is above 31.
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            if (bytes[0] == 10) return true;
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) return true;
            if (bytes[0] == 169 && bytes[1] == 254) return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            if (bytes[0] == 127) return !allowLoopback;
            if (bytes[0] == 0) return true;
        }

        // IPv4-compatible (including ::), NAT64 (64:ff9b::/96) and 6to4 (2002::/16) forms are
        // checked against the rules for the IPv4 address they carry.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var v6 = address.GetAddressBytes();
            var embedsAtEnd = v6.Take(12).All(b => b == 0) ||
                (v6[0] == 0x00 && v6[1] == 0x64 && v6[2] == 0xFF && v6[3] == 0x9B && v6.Skip(4).Take(8).All(b => b == 0));
            if (embedsAtEnd && IsBlockedIp(new IPAddress(v6[12..16]), allowLoopback)) return true;
            if (v6[0] == 0x20 && v6[1] == 0x02 && IsBlockedIp(new IPAddress(v6[2..6]), allowLoopback)) return true;
        }

        // The mask test covers fc00::/7; for example, fd12:: gives 0xFD & 0xFE = 0xFC and is
        // blocked.
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal ||
            (address.AddressFamily == AddressFamily.InterNetworkV6 && (address.GetAddressBytes()[0] & 0xFE) == 0xFC))
        {
            return true;
        }

        return false;
    }

    private static bool TryFindBlockedAddress(Exception ex, out string message)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is BlockedAddressException blocked)
            {
                message = blocked.Message;
                return true;
            }
        }

        message = string.Empty;
        return false;
    }

    /// <summary>
    /// Failure records always carry status 0 and no headers or body; callers distinguish failures
    /// by ErrorCode.
    /// </summary>
    private static NetProxyFetchResponse Fail(string code, string message) =>
        new(Ok: false, Status: 0, StatusText: string.Empty, Headers: null, BodyEncoding: null, BodyData: null, Truncated: false, ErrorCode: code, Error: message);

    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    private sealed class BlockedAddressException : Exception
    {
        public BlockedAddressException(string message)
            : base(message)
        {
        }
    }
}
