using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Http;

/// <summary>
/// A null, empty or whitespace BearerToken turns authorization off, and a null origin set means any
/// request carrying an Origin header is refused with 403.
/// </summary>
public sealed record LocalHttpServerOptions(
    string? BearerToken = null,
    IReadOnlySet<string>? AllowedCorsOrigins = null);

/// <summary>
/// Loopback-only HTTP/1.1 server exposing a JSON routing layer for browser callers.
/// </summary>
public sealed class LocalHttpServer : IAsyncDisposable
{
    /// <summary>
    /// Default body cap in bytes, used when Post gets no limit and for every GET route.
    /// </summary>
    private const long DefaultMaximumRequestBodyBytes = 67_108_864;
    private readonly ILogger _logger;
    private readonly HttpListener _listener = new();
    private readonly List<RouteEntry> _routes = [];
    private readonly string? _bearerToken;
    private readonly HashSet<string> _allowedCorsOrigins;
    /// <summary>
    /// Null until StartAsync builds it from _routes.
    /// </summary>
    private Dictionary<(string Method, string Path), RouteEntry>? _routeIndex;
    private CancellationTokenSource? _stopCts;
    private Task? _acceptLoop;

    /// <summary>
    /// Shared by every response: camelCase property names, null properties omitted and enums
    /// written as camelCase strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public LocalHttpServer(ILogger logger, LocalHttpServerOptions? options = null)
    {
        _logger = logger;
        // A whitespace-only token is stored as null, so IsAuthorized lets every request through.
        _bearerToken = string.IsNullOrWhiteSpace(options?.BearerToken)
            ? null
            : options.BearerToken;
        // Origins compare case-insensitively, so an Origin header differing only in letter case
        // from an allowed entry still matches.
        _allowedCorsOrigins = new HashSet<string>(
            options?.AllowedCorsOrigins ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Set by StartAsync and 0 before it runs.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// Returns this for chaining. The limit is clamped to at least 1, so 0 or -5 becomes 1 byte. A
    /// duplicate method and path is kept in the list, but only the first one reaches the index.
    /// </summary>
    public LocalHttpServer Post(
        string path,
        Func<JsonElement, CancellationToken, Task<object>> handler,
        long? maximumRequestBodyBytes = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(handler);
        _routes.Add(new RouteEntry(
            "POST",
            path,
            handler,
            Math.Max(1, maximumRequestBodyBytes ?? DefaultMaximumRequestBodyBytes)));
        return this;
    }

    /// <summary>
    /// The cap stored here is never used, because HandleAsync reads bodies only for POST. A GET
    /// handler therefore always receives an empty object.
    /// </summary>
    public LocalHttpServer Get(string path, Func<JsonElement, CancellationToken, Task<object>> handler)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(handler);
        _routes.Add(new RouteEntry(
            "GET", path, handler, DefaultMaximumRequestBodyBytes));
        return this;
    }

    public Task StartAsync(int port, CancellationToken ct)
    {
        // port == 0 ⇒ tell the OS to pick one and read it back.
        string[] prefixes;
        // For port 0, a TcpListener is briefly bound to port 0 to obtain a free port from the OS.
        // The probe is released before HttpListener binds that port.
        if (port == 0)
        {
            prefixes = new string[1];
            // HttpListener rejects port 0 directly; probe a free loopback port first.
            if (!TryProbePort(out var picked))
                throw new InvalidOperationException("no free port");
            prefixes[0] = $"http://127.0.0.1:{picked}/";
        }
        else
        {
            prefixes = [$"http://127.0.0.1:{port}/"];
        }

        foreach (var p in prefixes) _listener.Prefixes.Add(p);
        _listener.Start();
        // For a probed port, the number is read back by parsing the prefix string that was
        // registered.
        Port = port == 0 ? ExtractPort(prefixes[0]) : port;

        // Method keys are upper-cased to match the upper-cased request method. Paths stay
        // case-sensitive, and TryAdd keeps the first registration of a duplicate key.
        _routeIndex = new Dictionary<(string, string), RouteEntry>();
        foreach (var r in _routes)
        {
            var key = (r.Method.ToUpperInvariant(), r.Path);
            _routeIndex.TryAdd(key, r);
        }

        // Linked to the caller's token, so cancelling either one ends the accept loop; the same
        // token is handed to every request.
        _stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_stopCts.Token), _stopCts.Token);
        _logger.LogInformation("Local HTTP server listening on http://127.0.0.1:{Port}.", Port);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the loop, then stops the listener so a pending GetContextAsync ends, and awaits the
    /// loop's exit. Only after that does it close the listener and dispose the token source. Each
    /// early step swallows its errors so disposal always reaches the end.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { _stopCts?.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.ConfigureAwait(false); } catch { }
        }
        _listener.Close();
        _stopCts?.Dispose();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                // WaitAsync lets cancellation end the wait, because GetContextAsync itself takes
                // no token.
                ctx = await _listener.GetContextAsync().WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException ex)
            {
                // Listener may have been closed while we were waiting.
                if (ct.IsCancellationRequested) break;
                // A listener error while not stopping is logged and accepting continues.
                _logger.LogWarning(ex, "Transient error accepting local HTTP connection; continuing to listen.");
                continue;
            }
            catch (ObjectDisposedException) { break; }

            // Not awaited, so a slow handler never blocks the next accept; HandleAsync catches its
            // own exceptions.
            _ = HandleAsync(ctx, ct); // fire-and-forget per-request
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken ct)
    {
        var req = context.Request;
        var resp = context.Response;
        try
        {
            // CORS is checked first: a disallowed Origin gets 403 with a JSON body, while a
            // request with no Origin passes.
            if (!ApplyCorsPolicy(req, resp))
            {
                resp.StatusCode = (int)HttpStatusCode.Forbidden;
                await WriteJsonAsync(resp, new { error = "CORS origin is not allowed" }, ct).ConfigureAwait(false);
                return;
            }

            var remote = req.RemoteEndPoint?.Address;
            // A null remote endpoint is let through; a non-loopback address gets an empty 403 and
            // the connection is closed.
            if (remote is not null && !IPAddress.IsLoopback(remote))
            {
                resp.StatusCode = (int)HttpStatusCode.Forbidden;
                resp.Close();
                return;
            }

            // Preflight ends with 204 before the token check and carries only the CORS headers set
            // earlier; the finally block sends it.
            if (req.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                resp.StatusCode = (int)HttpStatusCode.NoContent;
                return;
            }

            if (!IsAuthorized(req))
            {
                resp.StatusCode = (int)HttpStatusCode.Unauthorized;
                resp.Headers["WWW-Authenticate"] = "Bearer";
                await WriteJsonAsync(resp, new { error = "Unauthorized" }, ct).ConfigureAwait(false);
                return;
            }

            RouteEntry? route = null;
            // Lookup uses the exact absolute path, so a trailing slash or different letter case
            // misses and yields 404.
            if (req.Url?.AbsolutePath is { } suffix)
                _routeIndex?.TryGetValue((req.HttpMethod.ToUpperInvariant(), suffix), out route);
            if (route is null)
            {
                resp.StatusCode = (int)HttpStatusCode.NotFound;
                await WriteJsonAsync(resp, new { error = "Not Found" }, ct).ConfigureAwait(false);
                return;
            }

            JsonElement body;
            if (req.HasEntityBody && req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // A declared length over the cap is rejected before reading. An unknown length is
                // -1 and passes, so the read loop enforces the cap as well.
                if (req.ContentLength64 > route.MaximumRequestBodyBytes)
                    throw new LocalHttpPayloadTooLargeException();
                await using var buffer = new MemoryStream();
                var chunk = new byte[64 * 1024];
                int n;
                while ((n = await req.InputStream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
                {
                    // Subtracting instead of adding keeps the sum from overflowing. With a limit
                    // of 100, 90 bytes buffered and a 20-byte chunk, 90 > 80 rejects the request.
                    if (buffer.Length > route.MaximumRequestBodyBytes - n)
                        throw new LocalHttpPayloadTooLargeException();
                    await buffer.WriteAsync(chunk.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                try
                {
                    // An empty POST body becomes {}. GetBuffer is read only up to Length, and the
                    // checked cast throws if Length exceeds int range. Clone keeps the element
                    // usable apart from its parsed document.
                    body = buffer.Length == 0
                        ? JsonDocument.Parse("{}").RootElement.Clone()
                        : JsonDocument.Parse(buffer.GetBuffer().AsMemory(0, checked((int)buffer.Length))).RootElement.Clone();
                }
                catch (JsonException ex)
                {
                    throw new LocalHttpBadRequestException("Malformed JSON body.", ex);
                }
            }
            else
            {
                body = JsonDocument.Parse("{}").RootElement.Clone();
            }

            // Arrays, strings and other non-object bodies get 400 before any handler runs.
            if (body.ValueKind != JsonValueKind.Object)
            {
                resp.StatusCode = (int)HttpStatusCode.BadRequest;
                await WriteJsonAsync(resp, new { error = "Expected JSON object body" }, ct).ConfigureAwait(false);
                return;
            }

            // HttpListener does not watch the connection while a handler runs, so a caller that hung up
            // (its side closed, ours left in CLOSE_WAIT) is looked for in the TCP table once a second
            // and cancels the handler's token.
            using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handler starts here. The loop wakes at least once a second to poll CallerHungUp
            // and stops once the handler completes or the token is cancelled.
            var handling = route.Handler(body, requestCts.Token);
            while (!handling.IsCompleted && !requestCts.IsCancellationRequested)
                if (await Task.WhenAny(handling, Task.Delay(1000, ct)).ConfigureAwait(false) != handling && CallerHungUp(req))
                    requestCts.Cancel();
            // Handler exceptions surface here for the catch blocks below, and a null result is
            // written as {}.
            var result = await handling.ConfigureAwait(false);
            resp.StatusCode = (int)HttpStatusCode.OK;
            await WriteJsonAsync(resp, result ?? new { }, ct).ConfigureAwait(false);
        }
        catch (LocalHttpBadRequestException ex)
        {
            // Validation failures are logged only at debug level and returned as 400 with the
            // exception message; the write is guarded because the response may already be
            // unusable.
            _logger.LogDebug(
                "Local HTTP request validation failed for {Method} {Path}: {Message}",
                req.HttpMethod, req.Url?.AbsolutePath, ex.Message);
            try
            {
                resp.StatusCode = (int)HttpStatusCode.BadRequest;
                await WriteJsonAsync(resp, new { error = ex.Message }, ct).ConfigureAwait(false);
            }
            catch { /* response may have been closed by the client */ }
        }
        catch (Daemon.Browser.BrowserSessionNotFoundException)
        {
            try
            {
                // A missing browser session thrown by a handler becomes 404 with a fixed error
                // code.
                resp.StatusCode = (int)HttpStatusCode.NotFound;
                await WriteJsonAsync(resp, new { error = "browser_session_not_found" }, ct).ConfigureAwait(false);
            }
            catch { /* response may have been closed by the client */ }
        }
        catch (LocalHttpPayloadTooLargeException)
        {
            try
            {
                // Raised from either size check on the POST body and answered with 413.
                resp.StatusCode = (int)HttpStatusCode.RequestEntityTooLarge;
                await WriteJsonAsync(resp, new { error = "Request body exceeds the route limit." }, ct).ConfigureAwait(false);
            }
            catch { /* response may have been closed by the client */ }
        }
        catch (Exception ex)
        {
            // Every other failure is logged and returned as 500 carrying the exception message,
            // including handler cancellation after a hang-up.
            _logger.LogWarning(ex, "Local HTTP handler threw for {Method} {Path}.", req.HttpMethod, req.Url?.AbsolutePath);
            try
            {
                resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                await WriteJsonAsync(resp, new { error = ex.Message }, ct).ConfigureAwait(false);
            }
            catch { /* response may have been closed by the client */ }
        }
        finally
        {
            // Closing the response sends it and ends the request on every path, including the 204
            // preflight.
            try { resp.Close(); } catch { /* response already closed */ }
        }
    }

    /// <summary>
    /// Reports a hang-up when any TCP connection in CLOSE_WAIT has this server's port locally and
    /// the request's client port remotely. A null remote endpoint matches nothing.
    /// </summary>
    private bool CallerHungUp(HttpListenerRequest req) =>
        System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(connection =>
            connection.State == System.Net.NetworkInformation.TcpState.CloseWait
            && connection.LocalEndPoint.Port == Port && connection.RemoteEndPoint.Port == req.RemoteEndPoint?.Port);

    /// <summary>
    /// Serializes to bytes first so Content-Length can be set before the body is written.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse resp, object body, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, JsonOpts);
        resp.ContentType = "application/json";
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false only for a non-blank Origin missing from the allowed set. An allowed origin is
    /// echoed back with Vary: Origin so cached responses stay separate per origin.
    /// </summary>
    private bool ApplyCorsPolicy(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var origin = req.Headers["Origin"];
        if (string.IsNullOrWhiteSpace(origin))
            return true;
        if (!_allowedCorsOrigins.Contains(origin))
            return false;
        resp.Headers["Access-Control-Allow-Origin"] = origin;
        resp.Headers["Vary"] = "Origin";
        resp.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
        resp.Headers["Access-Control-Allow-Headers"] = "Content-Type,Authorization";
        return true;
    }

    /// <summary>
    /// With a token set, the header must start with the case-sensitive "Bearer " prefix. The
    /// trimmed remainder is compared by length, then byte by byte with FixedTimeEquals, which has
    /// no early exit.
    /// </summary>
    private bool IsAuthorized(HttpListenerRequest req)
    {
        if (string.IsNullOrWhiteSpace(_bearerToken))
            return true;
        var header = req.Headers["Authorization"];
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Bearer ", StringComparison.Ordinal))
            return false;
        var token = header["Bearer ".Length..].Trim();
        var expected = Encoding.UTF8.GetBytes(_bearerToken);
        var received = Encoding.UTF8.GetBytes(token);
        return received.Length == expected.Length
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(received, expected);
    }

    /// <summary>
    /// If the bind fails, the exception propagates instead of the method returning false.
    /// </summary>
    private static bool TryProbePort(out int port)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try
        {
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            return true;
        }
        finally
        {
            probe.Stop();
        }
    }

    private static int ExtractPort(string prefix)
    {
        var u = new Uri(prefix);
        return u.Port;
    }

    /// <summary>
    /// One registration: method literal, exact path, handler and its body cap in bytes.
    /// </summary>
    private sealed record RouteEntry(
        string Method,
        string Path,
        Func<JsonElement, CancellationToken, Task<object>> Handler,
        long MaximumRequestBodyBytes);
}

/// <summary>
/// Thrown during request parsing and answered with 400 whose body carries the message.
/// </summary>
internal sealed class LocalHttpBadRequestException : Exception
{
    public LocalHttpBadRequestException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when a body exceeds its route cap; HandleAsync answers with 413.
/// </summary>
internal sealed class LocalHttpPayloadTooLargeException : Exception
{
}
