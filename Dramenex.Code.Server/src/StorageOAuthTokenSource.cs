/*
 * Holds an OAuth access token for a storage backend and refreshes it through the provider's token
 * endpoint when it is missing or close to expiry. Create builds the state from the secret bundle,
 * the provider's OAuth settings and environment variables. Callers go through GetAccessTokenAsync,
 * which calls RefreshAsync; that method posts a refresh_token grant and replaces the token,
 * refresh token and expiry in place. A semaphore lets only one refresh request run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed class StorageOAuthTokenSource
{
    private readonly HttpClient _http;
    private readonly string? _tokenUrl;
    private readonly string? _clientId;
    private string? _accessToken;
    private string? _refreshToken;
    private DateTimeOffset? _expiresAt;
    /// <summary>
    /// Once the object is built, the token fields are reassigned only while this gate is held.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private StorageOAuthTokenSource(
        string? accessToken,
        string? refreshToken,
        DateTimeOffset? expiresAt,
        string? tokenUrl,
        string? clientId,
        HttpClient http)
    {
        _accessToken = accessToken;
        _refreshToken = refreshToken;
        _expiresAt = expiresAt;
        _tokenUrl = tokenUrl;
        _clientId = clientId;
        _http = http;
    }

    /// <summary>
    /// With no refresh token, token URL or client id, RefreshAsync returns false, so this token
    /// never changes. A blank value makes GetAccessTokenAsync throw.
    /// </summary>
    public static StorageOAuthTokenSource Static(string accessToken)
    {
        return new StorageOAuthTokenSource(accessToken, null, null, null, null, new HttpClient());
    }

    public static StorageOAuthTokenSource? Create(
        StorageProviderContribution provider,
        IReadOnlyDictionary<string, string> secrets,
        HttpClient http)
    {
        StorageOAuthBundle? bundle = StorageOAuthSecrets.TryReadBundle(secrets);
        string? accessToken = bundle?.AccessToken;
        string? refreshToken = bundle?.RefreshToken;
        // A null result here is what the adapter factories use to skip creating a backend.
        if (string.IsNullOrWhiteSpace(accessToken) && string.IsNullOrWhiteSpace(refreshToken))
        {
            return null;
        }

        string? tokenUrl = provider.OAuth?.TokenUrl;
        // Precedence runs from the bundle's client_id, to the clientId secret, to the provider's
        // default, to the adapter's environment variable. Blank entries are skipped and the chosen
        // value is trimmed.
        string? clientId = FirstNonEmpty(
            bundle?.ClientId,
            secrets.TryGetValue("clientId", out string? secretClientId) ? secretClientId : null,
            provider.OAuth?.DefaultClientId,
            ResolveClientIdFromEnvironment(provider.ImplementationId));

        return new StorageOAuthTokenSource(
            accessToken,
            refreshToken,
            ResolveExpiresAt(bundle),
            tokenUrl,
            clientId,
            http);
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // ShouldRefresh is checked here and again inside the gate. A caller that queued behind a
        // refresh already in flight then reuses its result instead of posting again.
        if (ShouldRefresh())
        {
            await RefreshAsync(ct).ConfigureAwait(false);
        }

        // A failed or impossible refresh is not an error in itself: an old token that is still
        // present is returned, and only a blank one throws.
        if (!string.IsNullOrWhiteSpace(_accessToken))
        {
            return _accessToken!;
        }

        throw new InvalidOperationException("Storage provider OAuth did not return an access token.");
    }

    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        // Returns false without waiting on the gate when any input for a refresh is missing. True
        // means the token is current, whether this call refreshed it or a caller that held the
        // gate first did.
        if (string.IsNullOrWhiteSpace(_refreshToken)
            || string.IsNullOrWhiteSpace(_tokenUrl)
            || string.IsNullOrWhiteSpace(_clientId))
        {
            return false;
        }

        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!ShouldRefresh())
            {
                return true;
            }

            var form = new List<KeyValuePair<string, string>>
            {
                new("client_id", _clientId),
                new("grant_type", "refresh_token"),
                new("refresh_token", _refreshToken),
            };

            using HttpRequestMessage request = new(HttpMethod.Post, _tokenUrl);
            request.Content = new FormUrlEncodedContent(form);
            using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status leaves all token state untouched and reports false.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            string? accessToken = TryGetString(root, "access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }

            _accessToken = accessToken;
            // If the response carries no new refresh token, the previous one is kept.
            _refreshToken = FirstNonEmpty(TryGetString(root, "refresh_token"), _refreshToken);
            // If the response has neither expires_at nor expires_in, the expiry becomes null, and
            // ShouldRefresh stops asking for a refresh while the token is non-blank.
            _expiresAt = ResolveRefreshExpiresAt(root);
            return true;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private bool ShouldRefresh()
    {
        if (string.IsNullOrWhiteSpace(_accessToken))
        {
            return true;
        }

        // Refreshes two minutes early: with expiry at 12:00:00, any call from 11:58:00 onward
        // refreshes. A token with no known expiry is never refreshed ahead of time.
        return _expiresAt.HasValue && _expiresAt.Value <= DateTimeOffset.UtcNow.AddMinutes(2);
    }

    private static DateTimeOffset? ResolveExpiresAt(StorageOAuthBundle? bundle)
    {
        if (bundle is null)
        {
            return null;
        }

        if (bundle.ExpiresAt is { } expiresAtUnix)
        {
            return FromUnixTimeSecondsOrMilliseconds(expiresAtUnix);
        }

        if (bundle.ExpiresIn is { } expiresIn)
        {
            // A negative expires_in is clamped to zero, so the token already counts as expired and
            // the next call refreshes it.
            return DateTimeOffset.UtcNow.AddSeconds(Math.Max(0L, expiresIn));
        }

        return null;
    }

    private static DateTimeOffset? ResolveRefreshExpiresAt(JsonElement root)
    {
        long? expiresAt = TryGetLong(root, "expires_at");
        if (expiresAt is { } expiresAtUnix)
        {
            return FromUnixTimeSecondsOrMilliseconds(expiresAtUnix);
        }

        long? expiresIn = TryGetLong(root, "expires_in");
        if (expiresIn is { } value)
        {
            return DateTimeOffset.UtcNow.AddSeconds(Math.Max(0L, value));
        }

        return null;
    }

    private static DateTimeOffset FromUnixTimeSecondsOrMilliseconds(long value)
    {
        // Values above 100,000,000,000 are read as milliseconds, so the 13-digit 1700000000000 and
        // the 10-digit 1700000000 (read as seconds) give the same instant.
        return value > 100_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : DateTimeOffset.FromUnixTimeSeconds(value);
    }

    internal static string? ResolveClientIdFromEnvironment(string adapter)
    {
        string? value = Environment.GetEnvironmentVariable(ClientIdEnvironmentVariable(adapter));
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Adapter names are matched trimmed and case-insensitively, so " OneDrive " maps to the
    /// OneDrive variable, and unknown adapters share the generic storage variable.
    /// </summary>
    internal static string ClientIdEnvironmentVariable(string adapter) => adapter.Trim().ToLowerInvariant() switch
    {
        "onedrive" => "DRAMENEX_ONEDRIVE_OAUTH_CLIENT_ID",
        "dropbox" => "DRAMENEX_DROPBOX_OAUTH_CLIENT_ID",
        _ => "DRAMENEX_STORAGE_OAUTH_CLIENT_ID",
    };

    /// <summary>
    /// Only the chosen value is trimmed, and the result is null when every value is null or
    /// whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    private static string? TryGetString(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static long? TryGetLong(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out JsonElement value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out long result))
        {
            return null;
        }

        return result;
    }
}
