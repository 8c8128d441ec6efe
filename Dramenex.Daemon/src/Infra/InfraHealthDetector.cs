using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Infra;

/// <summary>
/// Detects the real state of the infrastructure components on which Dramenex depends.
/// Each probe has its own short timeout so <see cref="DetectAsync"/> does not
/// hang even if Ollama or the gateway goes dark mid-run.
/// </summary>
public sealed class InfraHealthDetector
{
    /// <summary>Probe timeout for a single tick. Does not include any internal retries.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly Func<InfraConfig> _configFactory;
    private readonly Func<TcpProbeRequest, CancellationToken, Task<bool>> _tcpProbe;
    private readonly ILogger<InfraHealthDetector>? _logger;

    /// <summary>Creates a detector. Mostly DI-injected; tests use direct constructor parameters.</summary>
    public InfraHealthDetector(
        HttpClient http,
        ILogger<InfraHealthDetector>? logger = null,
        Func<InfraConfig>? configFactory = null,
        Func<TcpProbeRequest, CancellationToken, Task<bool>>? tcpProbe = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _logger = logger;
        _configFactory = configFactory ?? (() => InfraConfig.Resolve(null));
        _tcpProbe = tcpProbe ?? DefaultTcpProbe;
    }

    /// <summary>
    /// Performs a complete reading of the infrastructure. Per-probe exceptions
    /// are converted to degraded states (HTTP probes) or <c>Exception.Message</c>
    /// (TCP fallback); this method never throws on transport failures.
    /// </summary>
    public async Task<InfraHealth> DetectAsync(CancellationToken ct = default)
    {
        // Config is resolved on every call, so changed settings take effect on the next probe.
        var cfg = _configFactory();

        // Both probes start before either is awaited, so they run concurrently and a full reading
        // takes about as long as the slower probe.
        var gatewayTask = ProbeGatewayAsync(cfg.OpenclawGatewayUrl, ct);
        var ollamaTask = ProbeOllamaAsync(cfg.OllamaUrl, ct);

        await Task.WhenAll(gatewayTask, ollamaTask).ConfigureAwait(false);

        // Reading Result is non-blocking here because WhenAll has already completed both tasks.
        return new InfraHealth(
            Gateway: gatewayTask.Result,
            Ollama: ollamaTask.Result,
            CheckedAt: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    internal async Task<GatewayHealth> ProbeGatewayAsync(string? url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return new GatewayHealth(false, "unreachable", "not-configured");
        }

        // Try the HTTP health port first.
        string gatewayUrl = ShiftPort(url, oldPort: 18789, newPort: 18790);
        try
        {
            // Linking means either the caller's token or the 3 s limit ends the request.
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(ProbeTimeout);

            using HttpResponseMessage response = await _http.GetAsync(
                TrimSlash(gatewayUrl) + "/health",
                probeCts.Token).ConfigureAwait(false);

            // A non-success status still means something answered, so Reachable stays true.
            return response.IsSuccessStatusCode
                ? new GatewayHealth(true, "ok", "healthy")
                : new GatewayHealth(true, "error", $"http-{(int)response.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            _logger?.LogDebug(ex, "Gateway HTTP probe failed; falling back to TCP probe.");
        }

        // Fallback: plain TCP probe.
        try
        {
            (string host, int port) = ParseHostAndPort(url, defaultPort: 18789);
            // The TCP fallback gets its own ProbeTimeout, so a dark gateway can take about twice
            // ProbeTimeout (3 s HTTP plus 3 s TCP).
            bool ok = await _tcpProbe(new TcpProbeRequest(host, port, ProbeTimeout), ct).ConfigureAwait(false);
            return ok
                ? new GatewayHealth(true, "ok", "tcp-connected")
                : new GatewayHealth(false, "unreachable", "connection-refused");
        }
        catch (Exception ex)
        {
            // This catches failures from URL parsing and from an injected tcpProbe delegate, which
            // may throw where the default never does.
            return new GatewayHealth(false, "unreachable", ex.Message ?? "unknown");
        }
    }

    internal async Task<OllamaHealth> ProbeOllamaAsync(string? url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return new OllamaHealth(false, false, "unreachable", "not-configured", null);
        }

        try
        {
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(ProbeTimeout);

            using HttpResponseMessage response = await _http.GetAsync(
                TrimSlash(url) + "/api/ps",
                probeCts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new OllamaHealth(true, false, "error", $"http-{(int)response.StatusCode}", null);
            }

            // The body read uses the same linked token, so the 3 s limit covers headers and body
            // together.
            string body = await response.Content.ReadAsStringAsync(probeCts.Token).ConfigureAwait(false);
            return ParseOllamaPsResponse(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            string reason = ExtractReason(ex);
            return new OllamaHealth(false, false, "unreachable", reason, null);
        }
    }

    internal static OllamaHealth ParseOllamaPsResponse(string body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;

            // A missing, non-array or empty "models" counts as reachable with no model loaded, not
            // as an error.
            if (!root.TryGetProperty("models", out JsonElement models) ||
                models.ValueKind != JsonValueKind.Array ||
                models.GetArrayLength() == 0)
            {
                return new OllamaHealth(true, false, "no-model", "No model loaded in VRAM", null);
            }

            // Only the first listed model is reported, even when several are loaded.
            JsonElement first = models[0];
            string? name = first.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()
                : null;

            return new OllamaHealth(true, true, "ok", "model loaded", name);
        }
        catch (JsonException ex)
        {
            return new OllamaHealth(true, false, "error", "parse: " + ex.Message, null);
        }
    }

    private static string TrimSlash(string url) => url.TrimEnd('/');

    internal static string ShiftPort(string url, int oldPort, int newPort)
    {
        string oldToken = ":" + oldPort.ToString();
        int idx = url.IndexOf(oldToken, StringComparison.Ordinal);
        if (idx < 0)
        {
            return url;
        }

        int afterIdx = idx + oldToken.Length;
        // A '\0' sentinel stands for end of string, so a port at the very end of the URL still
        // counts as a whole port token.
        char next = afterIdx < url.Length ? url[afterIdx] : '\0';
        if (next is not ('\0' or '/' or '?' or '#'))
        {
            // Port followed by further digits (e.g. ":187890") or other text;
            // do not shift to avoid corrupting the URL.
            return url;
        }

        return url.Substring(0, idx) + ":" + newPort.ToString() + url.Substring(afterIdx);
    }

    internal static (string Host, int Port) ParseHostAndPort(string url, int defaultPort)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return (uri.Host, uri.Port > 0 ? uri.Port : defaultPort);
        }

        // A URL that does not parse falls back to probing localhost.
        return ("localhost", defaultPort);
    }

    private static string ExtractReason(Exception ex)
    {
        // Every TaskCanceledException is reported as "timeout", including one raised by cancelling
        // ct.
        if (ex is TaskCanceledException)
        {
            return "timeout";
        }

        // The inner exception usually holds the socket-level cause, so it is preferred over the
        // outer message.
        return ex.InnerException?.Message ?? ex.Message ?? "unknown";
    }

    /// <summary>
    /// TCP probe against the host and port of <paramref name="request"/>.
    /// The overrideable default uses <see cref="TcpClient"/> with a
    /// timeout controlled via the cancellation token. Returns <see langword="true"/>
    /// when the connection was established, <see langword="false"/> on timeout
    /// or failure. All exceptions are swallowed.
    /// </summary>
    private static async Task<bool> DefaultTcpProbe(TcpProbeRequest request, CancellationToken ct)
    {
        try
        {
            // ReceiveTimeout does not bound the connect; the cancellation token below does.
            using var client = new TcpClient { ReceiveTimeout = (int)request.Timeout.TotalMilliseconds };
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(request.Timeout);
            await client.ConnectAsync(request.Host, request.Port, probeCts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Immutable envelope of a TCP probe.</summary>
    public sealed record TcpProbeRequest(string Host, int Port, TimeSpan Timeout);
}
