/*
 * Exposes two HTTP routes that relay status and download requests to an on-device model service on
 * the loopback interface, authenticating with a bearer token read from the file named by an
 * environment variable. A token counts only if it is exactly 64 lowercase hexadecimal characters.
 * IsAttached also requires the native-target flag to be "1", while HasAttachedToken checks the
 * file alone. Map registers the routes only when the token-file variable is set, and every forward
 * re-reads the file.
 */
using System.Net.Http.Headers;
using Dramenex.ControlPlane;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static class AndroidLiteRtEndpoints
{
    internal static bool IsAttached()
    {
        // Any value other than exactly "1", including an unset variable, means not attached.
        if (Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_NATIVE_TARGET") != "1")
            return false;
        var tokenFile = Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_LITERT_TOKEN_FILE");
        try
        {
            // A blank path or a missing file yields null, which fails the length pattern below;
            // Trim removes a trailing newline from the file.
            var token = string.IsNullOrWhiteSpace(tokenFile) || !File.Exists(tokenFile) ? null : File.ReadAllText(tokenFile).Trim();
            // Uppercase hex fails, so a 64-character token containing "A" returns false.
            return token is { Length: 64 } && token.All(static c => c is >= 'a' and <= 'f' || c is >= '0' and <= '9');
        }
        catch (IOException)
        {
            // A read failure, such as the file vanishing between Exists and ReadAllText, counts as
            // not attached.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool HasAttachedToken()
    {
        var tokenFile = Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_LITERT_TOKEN_FILE");
        // Unlike IsAttached, the native-target flag is not consulted here.
        if (string.IsNullOrWhiteSpace(tokenFile)) return false;
        try
        {
            var token = File.Exists(tokenFile) ? File.ReadAllText(tokenFile).Trim() : null;
            return token is { Length: 64 }
                && token.All(static c => c is >= 'a' and <= 'f' || c is >= '0' and <= '9');
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static void Map(WebApplication app)
    {
        var tokenFile = Environment.GetEnvironmentVariable("DRAMENEX_ANDROID_LITERT_TOKEN_FILE");
        // Without the variable neither route is registered.
        if (string.IsNullOrWhiteSpace(tokenFile)) return;
        app.MapGet("/browser-llm/v1/android-litert/status", async context =>
        {
            var result = await ForwardAsync(context, tokenFile, HttpMethod.Get, "status");
            await result.ExecuteAsync(context);
        });
        app.MapPost("/browser-llm/v1/android-litert/download", async context =>
        {
            var publisher = context.RequestServices.GetRequiredService<ControlEventPublisher>();
            // Subscribers are told setup has begun before the possibly long forward starts.
            await publisher.InvalidateAllAsync("entities", new { kind = "on-device-model", reason = "setup-started" });
            // The finally block publishes setup-finished even if forwarding throws or the client
            // disconnects.
            try
            {
                var result = await ForwardAsync(context, tokenFile, HttpMethod.Post, "download");
                await result.ExecuteAsync(context);
            }
            finally { await publisher.InvalidateAllAsync("entities", new { kind = "on-device-model", reason = "setup-finished" }); }
        });
    }

    /// <summary>
    /// Shared by all requests; the 30-minute timeout leaves room for a long model download, and
    /// when it elapses SendAsync throws TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(30) };

    private static async Task<IResult> ForwardAsync(HttpContext context, string tokenFile, HttpMethod method, string action)
    {
        try
        {
            // Reading per request rather than at Map time means a replaced token takes effect
            // without re-registering routes.
            var token = File.Exists(tokenFile) ? File.ReadAllText(tokenFile).Trim() : null;
            if (token is not { Length: 64 } || !token.All(static c => c is >= 'a' and <= 'f' || c is >= '0' and <= '9'))
                return Results.Json(new { error = "On-phone Gemma is not attached." }, statusCode: StatusCodes.Status503ServiceUnavailable);
            using var request = new HttpRequestMessage(method, $"http://127.0.0.1:13042/v1/android-litert/{action}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // POST carries an empty body rather than no content at all.
            if (method == HttpMethod.Post) request.Content = new ByteArrayContent([]);
            using var response = await Client.SendAsync(request, context.RequestAborted);
            var body = await response.Content.ReadAsStringAsync(context.RequestAborted);
            // The upstream status code and body pass through unchanged, always labelled as JSON.
            return Results.Content(body, "application/json", statusCode: (int)response.StatusCode);
        }
        catch (HttpRequestException)
        {
            // A refused connection or other transport failure becomes 503.
            return Results.Json(new { error = "On-phone Gemma service is unavailable." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (TaskCanceledException) when (!context.RequestAborted.IsCancellationRequested)
        {
            // The filter separates the two kinds of cancellation: a client abort propagates, while
            // any other cancellation, such as the client timeout, is reported as 504.
            return Results.Json(new { error = "On-phone Gemma did not respond." }, statusCode: StatusCodes.Status504GatewayTimeout);
        }
    }
}
