/*
 * Turns a session event into a notification payload and encrypts it under a fresh random 32-byte
 * content key. That key is sealed to the account's public key, and both the ciphertext and the
 * sealed key are posted as base64 to the server's /v3/notifications route.
 * EmitAccountNotificationAsync does the encryption and hands off to PostAsync, which signs the
 * request from the same Credentials. Apart from the null-argument check, every failure, including
 * cancellation, comes back as false rather than an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dramenex.Wire;

namespace Dramenex.Daemon.Transport;

/// <summary>Encrypts a machine-session notification to the account content key and HTTP-POSTs it
/// to a session's account-notifications ingest route.</summary>
public sealed class AccountNotificationEmitter : IAccountNotificationEmitter
{
    /// <summary>
    /// Options for the outer POST body only: camelCase names, with null members such as an absent
    /// deliveryTarget dropped from the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions PostJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Credentials _credentials;
    private readonly string _serverUrl;
    private readonly HttpClient _http;
    private readonly ILogger<AccountNotificationEmitter> _logger;

    public AccountNotificationEmitter(
        Credentials credentials,
        IOptions<DramenexOptions> options,
        IHttpClientFactory httpFactory,
        ILogger<AccountNotificationEmitter> logger)
    {
        _credentials = credentials;
        // Trailing slashes are trimmed so the concatenation in PostAsync gives one slash; a base
        // ending in '/' would otherwise produce '//v3/notifications'.
        _serverUrl = options.Value.EffectiveServerUrl.TrimEnd('/');
        _http = httpFactory.CreateClient("AccountNotificationEmitter");
        _logger = logger;
    }

    public async Task<bool> EmitAccountNotificationAsync(
        SessionNotificationEvent notification,
        string? deliveryTarget = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);
        var accountPublicKey = _credentials.PublicKey;
        // Without a public key nothing can be sealed, so the call returns false and sends nothing.
        if (accountPublicKey is null)
        {
            _logger.LogWarning("account-notification skipped: machine membership has no content public key.");
            return false;
        }

        try
        {
            // Each call mints a new notificationId (32 hex digits from the "N" format) and
            // creation time; every other field is copied from the event unchanged.
            var payload = new
            {
                notificationId = Guid.NewGuid().ToString("N"),
                createdAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                category = notification.Category,
                title = notification.Title,
                body = notification.Body,
                kind = notification.Kind,
                urgency = notification.Urgency,
                deepLink = notification.DeepLink,
                collapseId = notification.CollapseId,
                threadId = notification.ThreadId,
                nativeMode = notification.NativeMode,
                targetOs = notification.TargetOs,
                requestId = notification.RequestId,
                workflowRunId = notification.WorkflowRunId,
            };

            var contentKey = NaClCrypto.RandomBytes(32);
            // The payload is serialized with WireJson.Default and parsed back into a JsonElement,
            // the form that EncryptWithDataKey is given.
            var plaintextJson = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.SerializeToUtf8Bytes(payload, WireJson.Default), WireJson.Default);
            var ciphertext = NaClCrypto.EncryptWithDataKey(plaintextJson, contentKey);

            // The wrapped key is a single leading zero byte followed by the sealed content key, so
            // a sealed key of n bytes becomes n + 1 bytes.
            var sealed_ = NaClCrypto.EncryptForPublicKey(contentKey, accountPublicKey);
            var wrappedKeyBytes = new byte[sealed_.Length + 1];
            wrappedKeyBytes[0] = 0;
            Buffer.BlockCopy(sealed_, 0, wrappedKeyBytes, 1, sealed_.Length);

            return await PostAsync(
                Convert.ToBase64String(ciphertext),
                Convert.ToBase64String(wrappedKeyBytes),
                deliveryTarget,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Serialization or crypto failures are logged only at Debug level; PostAsync catches
            // its own errors, so it never throws into this handler.
            _logger.LogDebug(ex, "account-notification encrypt failed.");
            return false;
        }
    }

    private async Task<bool> PostAsync(
        string ciphertextB64,
        string wrappedKeyB64,
        string? deliveryTarget,
        CancellationToken cancellationToken)
    {
        try
        {
            var url = $"{_serverUrl}/v3/notifications";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new
                {
                    ciphertextB64,
                    wrappedKeyB64,
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    deliveryTarget,
                }, options: PostJson),
            };
            // Authorization is added after the content is set, using the same Credentials whose
            // key sealed the payload.
            DpopRequestExtensions.AddDramenexAuthorization(req, _credentials);

            using var response = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            // Any non-success status yields false after logging the code; the response body is not
            // read.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("account-notification post failed with HTTP {StatusCode}.", (int)response.StatusCode);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and cancellation all end here as false.
            _logger.LogDebug(ex, "account-notification http post failed.");
            return false;
        }
    }
}
