/*
 * Posts a push notification to the server's `/v1/push/self` endpoint with a bearer token, building
 * a JSON body from the title, the body, an optional priority and optional metadata fields.
 * SendForStatusAsync does the work and returns the HTTP status, or null when any exception escapes
 * the request. SendAsync wraps it and reduces that status to a success flag. When the caller
 * passes no HttpClient, a shared static client with a 20-second timeout is used instead.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// One-off push notification send to the bearer's own devices. The caller supplies the session id that is
/// attached to the notification data. A notify failure is non-fatal and reported up as a missing status.
/// </summary>
public static class NotifySender
{
    // Process-wide fallback when the caller injects no client.
    private static readonly HttpClient FallbackHttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Success means a status from 200 through 299, so 204 gives true while 401, 304 or a null
    /// status from a thrown request all give false.
    /// </summary>
    public static async Task<bool> SendAsync(
        HttpClient http,
        string serverUrl,
        string bearerToken,
        string title,
        string body,
        string priority,
        string sessionId,
        CancellationToken ct,
        NotifySenderMetadata? metadata = null)
    {
        var status = await SendForStatusAsync(http, serverUrl, bearerToken, title, body, priority, sessionId, ct, metadata).ConfigureAwait(false);
        // The `is { } code` pattern fails on null, so an exception inside SendForStatusAsync can
        // only ever yield false here.
        return status is { } code && (int)code is >= 200 and < 300;
    }

    public static async Task<HttpStatusCode?> SendForStatusAsync(
        HttpClient http,
        string serverUrl,
        string bearerToken,
        string title,
        string body,
        string priority,
        string sessionId,
        CancellationToken ct,
        NotifySenderMetadata? metadata = null)
    {
        // A null client falls back to the shared instance, which is never disposed and is reused
        // across calls.
        var client = http ?? FallbackHttpClient;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, serverUrl.TrimEnd('/') + "/v1/push/self");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            // Title and body are always sent, even when empty; every other key is conditional.
            var payload = new Dictionary<string, object>
            {
                ["title"] = title,
                ["body"] = body
            };
            // A blank or whitespace-only priority is left out; unlike the metadata fields, a
            // non-blank priority is sent untrimmed.
            if (!string.IsNullOrWhiteSpace(priority))
            {
                payload["priority"] = priority;
            }
            // These four metadata values are written at the top level and are copied again into
            // the data object below.
            AddIfPresent(payload, "deepLink", metadata?.DeepLink);
            AddIfPresent(payload, "category", metadata?.Category);
            AddIfPresent(payload, "collapseId", metadata?.CollapseId);
            AddIfPresent(payload, "threadId", metadata?.ThreadId);
            // The data object carries the session id plus all metadata strings; requestId and
            // workflowRunId appear only here.
            var data = new Dictionary<string, object>();
            AddIfPresent(data, "sessionId", sessionId);
            AddIfPresent(data, "deepLink", metadata?.DeepLink);
            AddIfPresent(data, "category", metadata?.Category);
            AddIfPresent(data, "collapseId", metadata?.CollapseId);
            AddIfPresent(data, "threadId", metadata?.ThreadId);
            AddIfPresent(data, "requestId", metadata?.RequestId);
            AddIfPresent(data, "workflowRunId", metadata?.WorkflowRunId);
            // With a blank session id and no metadata, data stays empty and the key is omitted
            // instead of sending {}.
            if (data.Count > 0) payload["data"] = data;
            // The whitespace check also proves metadata is non-null, so the dereference on the
            // next line is reached only with metadata present.
            if (!string.IsNullOrWhiteSpace(metadata?.NativeMode))
                payload["native"] = new Dictionary<string, object> { ["mode"] = metadata.NativeMode.Trim() };
            // The OS list is sent as given only when it has at least one entry; its items are not
            // trimmed or filtered.
            if (metadata?.TargetOs is { Count: > 0 })
                payload["target"] = new Dictionary<string, object> { ["os"] = metadata.TargetOs };
            req.Content = JsonContent.Create(payload);
            using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status is returned as is rather than thrown, so callers can tell a
            // rejected request (a code) from one that failed to complete (null).
            return resp.StatusCode;
        }
        catch
        {
            // The caller surfaces this as a failed ping rather than failing the tool.
            return null;
        }
    }

    /// <summary>
    /// Skips null or whitespace values and stores the trimmed text, overwriting any earlier value
    /// under the same key.
    /// </summary>
    private static void AddIfPresent(Dictionary<string, object> target, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            target[key] = value.Trim();
    }
}
