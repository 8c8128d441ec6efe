using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal sealed record DaemonLoopbackApiEndpoint(int Port, string BearerToken) {
    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    public void Authorize(HttpRequestMessage request)
    {
        // A blank or whitespace token sends the request with no Authorization header rather than
        // with an empty Bearer value.
        if (string.IsNullOrWhiteSpace(BearerToken))
        {
            return;
        }

        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer",
            BearerToken);
    }
}

internal static class DaemonLoopbackApiProxy {
    /// <summary>
    /// Shared by every call; the client-level timeout is turned off so each method's own
    /// CancellationTokenSource is the only time limit.
    /// </summary>
    private static readonly HttpClient Http = new() {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// camelCase names and omitted nulls apply to outgoing payloads and to the success results
    /// built here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Json is null when the body is blank or not valid JSON, while Text keeps the raw body either
    /// way.
    /// </summary>
    internal sealed record ForwardJsonResponse(
        bool Success,
        int StatusCode,
        JsonElement? Json,
        string? Text);

    internal static async Task<IResult> ForwardPostAsync(
        DaemonLoopbackApiEndpoint endpoint,
        string daemonApiPath,
        string? sessionId,
        JsonElement? body,
        int timeoutMs = 60_000) {
        // The timer covers both sending and reading the body; when it fires, the awaited call
        // throws instead of returning a result.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url(daemonApiPath)) {
            Content = JsonContent.Create(BuildPayload(sessionId, body), options: JsonOptions),
        };
        endpoint.Authorize(request);
        using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        // A non-success reply keeps the daemon's status code, with its body passed on as JSON or
        // wrapped in an error object.
        if (!response.IsSuccessStatusCode) {
            return Results.Json(
                ParseJsonOrError(text, response.StatusCode),
                statusCode: (int)response.StatusCode);
        }
        // An empty successful reply becomes {"success":true} so the caller still receives a JSON
        // object.
        if (string.IsNullOrWhiteSpace(text)) {
            return Results.Json(new { success = true }, JsonOptions);
        }
        try {
            // Clone detaches the root element from the document, which is disposed before the
            // result is written.
            using var document = JsonDocument.Parse(text);
            return Results.Json(document.RootElement.Clone(), JsonOptions);
        } catch (JsonException) {
            // Text that does not parse is passed on unchanged but still labelled application/json.
            return Results.Text(text, "application/json");
        }
    }

    internal static async Task<ForwardJsonResponse> PostJsonAsync(
        DaemonLoopbackApiEndpoint endpoint,
        string daemonApiPath,
        string? sessionId,
        JsonElement? body,
        int timeoutMs = 60_000,
        CancellationToken cancellationToken = default) {
        // The two sources are linked so that either the timeout or the caller's token cancels the
        // request.
        using var timeoutCts = new CancellationTokenSource(timeoutMs);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url(daemonApiPath)) {
            Content = JsonContent.Create(BuildPayload(sessionId, body), options: JsonOptions),
        };
        endpoint.Authorize(request);
        using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        // A parse failure is swallowed: json stays null and the caller falls back to Text.
        JsonElement? json = null;
        if (!string.IsNullOrWhiteSpace(text)) {
            try {
                using var document = JsonDocument.Parse(text);
                json = document.RootElement.Clone();
            } catch (JsonException) {
            }
        }
        return new ForwardJsonResponse(response.IsSuccessStatusCode, (int)response.StatusCode, json, text);
    }

    internal static async Task<IResult> ForwardGetAsync(
        DaemonLoopbackApiEndpoint endpoint,
        string daemonApiPath,
        int timeoutMs = 10_000) {
        // Handles the reply the same way as ForwardPostAsync, but sends no body and has a
        // 10-second default limit.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint.Url(daemonApiPath));
        endpoint.Authorize(request);
        using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            return Results.Json(
                ParseJsonOrError(text, response.StatusCode),
                statusCode: (int)response.StatusCode);
        }
        if (string.IsNullOrWhiteSpace(text)) {
            return Results.Json(new { success = true }, JsonOptions);
        }
        try {
            using var document = JsonDocument.Parse(text);
            return Results.Json(document.RootElement.Clone(), JsonOptions);
        } catch (JsonException) {
            return Results.Text(text, "application/json");
        }
    }

    /// <summary>
    /// Merges the session id into the body's top-level properties under both the snake_case and
    /// camelCase key, and the argument wins over matching keys in the body. A body that is not a
    /// JSON object is dropped: {"a":1} with session "s" gives session_id "s", sessionId "s" and a
    /// 1, while an array body yields only the two session keys.
    /// </summary>
    internal static Dictionary<string, object?> BuildPayload(string? sessionId, JsonElement? body) {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(sessionId)) {
            result["session_id"] = sessionId;
            result["sessionId"] = sessionId;
        }
        if (body is not { ValueKind: JsonValueKind.Object } value) {
            return result;
        }
        foreach (var property in value.EnumerateObject()) {
            if ((property.NameEquals("session_id") || property.NameEquals("sessionId"))
                && !string.IsNullOrWhiteSpace(sessionId)) {
                continue;
            }
            // Each value is re-read from its raw text as a plain object so the dictionary can be
            // serialized again; a repeated name overwrites the earlier value.
            result[property.Name] = JsonSerializer.Deserialize<object?>(property.Value.GetRawText(), JsonOptions);
        }
        return result;
    }

    /// <summary>
    /// A blank body becomes an error named after the status, so 502 gives daemon_loopback_http_502;
    /// text that does not parse becomes an error holding that text trimmed.
    /// </summary>
    private static object ParseJsonOrError(string? text, System.Net.HttpStatusCode statusCode) {
        if (string.IsNullOrWhiteSpace(text)) {
            return new { error = $"daemon_loopback_http_{(int)statusCode}" };
        }
        try {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        } catch (JsonException) {
            return new { error = text.Trim() };
        }
    }
}
