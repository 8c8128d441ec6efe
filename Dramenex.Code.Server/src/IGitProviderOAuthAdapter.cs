using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server;

/// <summary>
/// The browser-authorization half of a built-in Git provider, looked up by provider id in
/// <see cref="GitProviderAuthorizationRegistry"/>: the authorize URL of an authorization-code flow
/// with PKCE (S256) and the exchange of its code for a token set.
/// </summary>
internal interface IGitProviderOAuthAdapter
{
    /// <summary>The authorize URL and the redirect it lands on; null when no OAuth client is configured for the instance.</summary>
    GitProviderOAuthStart? Begin(GitProviderInstance instance, string methodId, string state, string codeChallenge);

    Task<GitProviderOAuthTokenSet> ExchangeCodeAsync(GitProviderInstance instance, Uri redirectUri, string code, string codeVerifier, CancellationToken ct);
}

internal sealed record GitProviderOAuthStart(Uri AuthorizeUrl, Uri RedirectUri);

/// <summary>The token endpoint call both adapters make: a form POST answered with the OAuth token JSON.</summary>
internal static class GitProviderOAuthTokenEndpoint
{
    public static async Task<GitProviderOAuthTokenSet> ExchangeAsync(HttpClient http, Uri tokenUri, IReadOnlyDictionary<string, string> form,
        char scopeSeparator, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, tokenUri) { Content = new FormUrlEncodedContent(form) };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("dramenex", "1"));
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonElement body;
        try { using var document = JsonDocument.Parse(text); body = document.RootElement.Clone(); }
        catch (JsonException) { throw new GitProviderException("token_exchange_failed", "The provider answered the code exchange with no token.", (int)response.StatusCode); }
        if (!response.IsSuccessStatusCode || body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("access_token", out var access) || access.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(access.GetString()))
            throw new GitProviderException("token_exchange_failed", "The provider refused the authorization code.", (int)response.StatusCode);
        string? Text(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        DateTimeOffset? expiresAt = body.TryGetProperty("expires_in", out var expires) && expires.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.UtcNow.AddSeconds(expires.GetInt64())
            : null;
        return new GitProviderOAuthTokenSet
        {
            AccessToken = access.GetString()!,
            RefreshToken = string.IsNullOrWhiteSpace(Text("refresh_token")) ? null : Text("refresh_token"),
            TokenType = Text("token_type") is { Length: > 0 } type ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(type) : "Bearer",
            ExpiresAt = expiresAt,
            Scopes = (Text("scope") ?? "").Split(scopeSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        };
    }

    public static string Query(IEnumerable<KeyValuePair<string, string>> values)
        => string.Join('&', values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
}
