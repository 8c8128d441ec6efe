using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices.Update;

/// <summary>
/// HTTP-pull implementation of <see cref="IHealthProbe"/>. POSTs to the
/// daemon's local <c>/ping</c> endpoint until it answers with a 2xx
/// response or the time budget runs out.
///
/// <para><b>Port discovery:</b> by default the endpoint (port and bearer
/// token) is read through
/// <c>RuntimeHomePaths.ReadDaemonControlPlaneEndpoint</c> on each attempt.
/// A caller may inject a custom <c>Func&lt;int?&gt;</c> port provider and
/// bearer provider, e.g. for tests.</para>
///
/// <para><b>Auth posture:</b> when a bearer token is available it is sent
/// as an <c>Authorization: Bearer</c> header.</para>
/// </summary>
public sealed class DaemonHealthProbe : IHealthProbe
{
    private readonly Func<DaemonControlPlaneEndpoint?> _endpointProvider;
    private readonly ILogger _log;

    /// <summary>Construct with optional port + bearer providers
    /// (both are read on each probe attempt so a port/bearer change
    /// mid-burn-in is reflected without restarting the launcher).</summary>
    public DaemonHealthProbe(
        Func<int?>? portProvider = null,
        ILogger<DaemonHealthProbe>? logger = null,
        Func<string?>? bearerTokenProvider = null)
    {
        // With a port provider, the bearer provider is called only when a port is returned. A null
        // port yields no endpoint, so that round just waits 500 ms.
        _endpointProvider = portProvider is null
            ? RuntimeHomePaths.ReadDaemonControlPlaneEndpoint
            : () => portProvider() is { } port
                ? new DaemonControlPlaneEndpoint(port, bearerTokenProvider?.Invoke())
                : null;
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DaemonHealthProbe>.Instance;
    }

    /// <inheritdoc />
    public async Task<bool> ProbeReadyAsync(TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        // Each request is capped at 3 s, so the call can overrun the deadline. With a 10 s
        // timeout, an attempt started at 9.9 s may finish near 12.9 s.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        // A zero or negative timeout makes no attempt and returns false.
        while (DateTimeOffset.UtcNow < deadline)
        {
            var endpoint = _endpointProvider();
            if (endpoint is not null)
            {
                try
                {
                    using var request = CreateProbeRequest(endpoint);
                    using var resp = await http.SendAsync(request).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Connection refused while the daemon is still
                    // booting, the inner timeout — all expected; the
                    // budget is the ultimate exit, so swallow per attempt.
                    _log.LogDebug(ex, "Health probe attempt failed; will retry until timeout.");
                }
            }

            try
            {
                 // The 500 ms pause follows both failed attempts and rounds with no endpoint.
                 await Task.Delay(TimeSpan.FromMilliseconds(500))
                           .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;  // Treat as "did not become healthy in time."
            }
        }

        return false;
    }

    internal static HttpRequestMessage CreateProbeRequest(DaemonControlPlaneEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Loopback IPv4 only. The Authorization header is omitted when the token is null or blank.
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{endpoint.Port}/ping");
        if (!string.IsNullOrWhiteSpace(endpoint.BearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", endpoint.BearerToken);
        }
        return request;
    }
}
