/*
 * Sends a spawn request to the daemon and turns the reply into a DaemonSpawnResult, either by
 * posting directly to a loopback endpoint over HTTP or by going through a DaemonControlRouter.
 * Both paths serialize the payload with camelCase names and omit nulls. A non-success reply
 * becomes an InvalidOperationException carrying the reply text, or the status code when the text
 * is blank. A missing Type in the reply is replaced with "error". A cancellation the caller did
 * not request is reported as DaemonSpawnTimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace Dramenex.Code.Server;

/// <summary>Asks the daemon over loopback to spawn a session.</summary>
internal static class DaemonSpawnClient
{
    /// <summary>
    /// The client has no timeout of its own, so the per-call limit is enforced only by the linked
    /// token in the HttpClient overload.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan SpawnTimeout = TimeSpan.FromSeconds(45);
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        , DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The message uses whole seconds, truncated; the 45-second limit gives
    /// "daemon_spawn_timed_out_after_45s".
    /// </summary>
    internal sealed class DaemonSpawnTimeoutException(TimeSpan timeout)
        : TimeoutException($"daemon_spawn_timed_out_after_{(int)timeout.TotalSeconds}s");

    /// <summary>
    /// Convenience overload that uses the shared client and the fixed 45-second limit.
    /// </summary>
    internal static Task<DaemonSpawnResult> SpawnAsync(
        DaemonLoopbackApiEndpoint endpoint,
        IReadOnlyDictionary<string, object> payload,
        CancellationToken cancellationToken = default
    ) => SpawnAsync(Http, endpoint, payload, SpawnTimeout, cancellationToken);

    internal static async Task<DaemonSpawnResult> SpawnAsync(
        DaemonControlRouter router,
        string homeDir,
        string accountId,
        string machineId,
        IReadOnlyDictionary<string, object> payload,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The router is given the same limit in milliseconds (45000). sessionId is null
            // because the spawn targets no existing session.
            var response = await router.PostJsonAsync(
                    homeDir,
                    accountId,
                    machineId,
                    "/spawn-dramenex-session",
                    sessionId: null,
                    body: System.Text.Json.JsonSerializer.SerializeToElement(payload, JsonOptions)
                    , timeoutMs: (int)SpawnTimeout.TotalMilliseconds
                    , cancellationToken).ConfigureAwait(false);
            // A failed reply with blank text yields a message such as "daemon_spawn_http_500";
            // otherwise the trimmed reply text becomes the message.
            if (!response.Success)
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(response.Text)
                        ? $"daemon_spawn_http_{response.StatusCode}"
                        : response.Text.Trim());

            // Uses the JSON element the router already parsed when present, and falls back to
            // parsing the raw reply text.
            var result = response.Json is { } json
                ? System.Text.Json.JsonSerializer.Deserialize<DaemonSpawnResult>(json, JsonOptions)
                : System.Text.Json.JsonSerializer.Deserialize<DaemonSpawnResult>(response.Text, JsonOptions);
            // A null deserialization throws "daemon_spawn_empty_response"; otherwise a copy is
            // returned with Type defaulted to "error".
            return (result ?? throw new InvalidOperationException("daemon_spawn_empty_response"))
                with { Type = result?.Type ?? "error" };
        }
        catch (TimeoutException)
        {
            // A router timeout is rewrapped using the fixed limit, so both overloads produce the
            // same exception type.
            throw new DaemonSpawnTimeoutException(SpawnTimeout);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation that did not come from the caller's token is treated as a timeout;
            // caller cancellation propagates unchanged.
            throw new DaemonSpawnTimeoutException(SpawnTimeout);
        }
    }

    internal static async Task<DaemonSpawnResult> SpawnAsync(
        HttpClient http,
        DaemonLoopbackApiEndpoint endpoint,
        IReadOnlyDictionary<string, object> payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default
    )
    {
        // The caller's cancellation and the timer both cancel this one token; the catch filter
        // tells them apart by checking the caller's token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // The limit covers sending, waiting for headers and reading the body, because the same
            // token is passed to every step.
            timeoutSource.CancelAfter(timeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url("/spawn-dramenex-session"))
            {
                Content = JsonContent.Create(payload, options: JsonOptions)
            };
            endpoint.Authorize(request);
            // Returns once headers arrive; the body is then read under the same deadline.
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token).ConfigureAwait(false);
            // The body is read before the status check so error text can be placed in the
            // exception message.
            var raw = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A 404 on /spawn-dramenex-session means the daemon loopback API route
                // is missing: the per-session control port (httpPort) was dialed
                // instead of the well-known daemonLoopbackApiPort. Surface an
                // actionable message rather than a bare status code.
                var hint = response.StatusCode == HttpStatusCode.NotFound
                    ? " (daemon loopback API route missing; restart the dev stack so session spawn uses daemonLoopbackApiPort, not the ephemeral control httpPort)"
                    : string.Empty;
                // For example, a 404 with an empty body gives "daemon_spawn_http_404" followed by
                // the route hint.
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(raw)
                        ? $"daemon_spawn_http_{(int)response.StatusCode}{hint}"
                        : raw.Trim() + hint);
            }
            var result = System.Text.Json.JsonSerializer.Deserialize<DaemonSpawnResult>(raw, JsonOptions)
                ?? throw new InvalidOperationException("daemon_spawn_empty_response");
            return result with { Type = result.Type ?? "error" };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The caller's token is not cancelled here, so only the timer could have fired.
            throw new DaemonSpawnTimeoutException(timeout);
        }
    }

    /// <summary>
    /// Reply fields are bound by explicit JSON names; Type is defaulted to "error" by both
    /// SpawnAsync paths when it is absent.
    /// </summary>
    internal sealed record DaemonSpawnResult(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("sessionId")] string SessionId,
        [property: JsonPropertyName("directory")] string Directory,
        [property: JsonPropertyName("errorMessage")] string ErrorMessage);
}
