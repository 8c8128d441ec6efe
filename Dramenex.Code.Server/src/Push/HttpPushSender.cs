/*
 * Sends a device push notification by posting a JSON envelope to a gateway URL read from an
 * environment variable, with an optional Authorization value read from a second variable. Both
 * values are trimmed at construction, and a missing or whitespace-only URL leaves the sender
 * unconfigured. SendAsync returns false when unconfigured, on a non-success status, or on an HTTP
 * or cancellation exception, and logs a warning in the last two cases.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server.Push;

// Pushes notifications through a configured gateway (DRAMENEX_PUSH_GATEWAY_URL).
// Inactive until configured; sends then return false.
public sealed record PushAction(string Id, string Title, bool Foreground = true);

public sealed class HttpPushSender : IPushSender
{
    private readonly HttpClient _http;
    private readonly ILogger<HttpPushSender> _logger;
    private readonly string? _gatewayUrl;
    private readonly string? _authHeader;

    public HttpPushSender(HttpClient http, ILogger<HttpPushSender> logger)
        : this(http, logger, Environment.GetEnvironmentVariable("DRAMENEX_PUSH_GATEWAY_URL"),
            Environment.GetEnvironmentVariable("DRAMENEX_PUSH_GATEWAY_AUTH"))
    {
    }

    /// <summary>
    /// Takes the gateway URL and header value as arguments instead of reading the environment, so
    /// code in the same assembly can supply them directly.
    /// </summary>
    internal HttpPushSender(HttpClient http, ILogger<HttpPushSender> logger,
        string? gatewayUrl, string? authHeader)
    {
        _http = http;
        _logger = logger;
        _gatewayUrl = Trimmed(gatewayUrl);
        _authHeader = Trimmed(authHeader);
    }

    public bool IsConfigured => !string.IsNullOrEmpty(_gatewayUrl);

    public async Task<bool> SendAsync(DevicePushTarget target, PushMessage message,
        CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
        {
            return false;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _gatewayUrl)
            {
                Content = JsonContent.Create(BuildGatewayEnvelope(target, message))
            };
            // The header value is added exactly as configured, without parsing, so any scheme
            // prefix must already be part of the configured string.
            if (!string.IsNullOrEmpty(_authHeader))
            {
                request.Headers.TryAddWithoutValidation("Authorization", _authHeader);
            }

            using var response = await _http.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Push gateway returned {Status} for device {DeviceId} ({Provider}).",
                    (int)response.StatusCode, target.DeviceId, target.Provider);
                return false;
            }

            return true;
        }
        catch (Exception exception) when
            (exception is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both a timeout and cancellation through
            // cancellationToken, so a cancelled send returns false instead of throwing; any other
            // exception type propagates to the caller.
            _logger.LogWarning(exception, "Push gateway send failed for device {DeviceId}.",
                target.DeviceId);
            return false;
        }
    }

    private static string? Trimmed(string? value)
    {
        // Whitespace-only input becomes null, so IsConfigured treats it the same as an unset
        // variable.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static object BuildGatewayEnvelope(DevicePushTarget target, PushMessage message)
    {
        // The collapse id is written under both collapseId and collapseKey, and the anonymous
        // type's property names become the JSON field names.
        return new
        {
            provider = target.Provider,
            token = target.Token,
            collapseId = message.CollapseId,
            collapseKey = message.CollapseId,
            deepLink = message.DeepLink,
            title = message.Title,
            body = message.Body,
            channelId = message.ChannelId,
            ongoing = message.Ongoing,
            autoDismiss = message.AutoDismiss,
            cancel = message.Cancel,
            lockScreenVisibility = message.LockScreenVisibility,
            actions = message.Actions,
            data = message.Data
        };
    }
}
