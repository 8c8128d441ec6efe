using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

/// <summary>
/// GitHub's OAuth adapter, registered for the built-in GitHub provider: the instance's
/// login/oauth/authorize and login/oauth/access_token endpoints (github.com or a GitHub
/// Enterprise server), for the OAuth application named by DRAMENEX_GITHUB_OAUTH_CLIENT_ID whose
/// callback (DRAMENEX_GITHUB_OAUTH_REDIRECT_URI) is this host's callback route.
/// </summary>
internal sealed class GitHubAuthorizationAdapter(HttpMessageHandler? handler = null) : IGitProviderOAuthAdapter
{
    public const string ClientIdVariable = "DRAMENEX_GITHUB_OAUTH_CLIENT_ID";
    public const string RedirectUriVariable = "DRAMENEX_GITHUB_OAUTH_REDIRECT_URI";
    private static readonly string[] Scopes = ["repo", "read:user"];
    /// <summary>
    /// The client disposes the handler only when it created it; a supplied handler stays the
    /// caller's to dispose.
    /// </summary>
    private readonly HttpClient _http = new(handler ?? GitLabHttp.CreateNoRedirectHandler(), handler is null) { Timeout = TimeSpan.FromSeconds(30) };

    public GitProviderOAuthStart? Begin(GitProviderInstance instance, string methodId, string state, string codeChallenge)
    {
        var clientId = Environment.GetEnvironmentVariable(ClientIdVariable)?.Trim();
        // This returns null, not an exception, when the client id or redirect URI is missing, the
        // method is not OAuth, or the redirect fails the shared allow-list.
        if (string.IsNullOrWhiteSpace(clientId) || methodId != GitHubGitProvider.OAuthMethodId
            || !Uri.TryCreate(Environment.GetEnvironmentVariable(RedirectUriVariable)?.Trim(), UriKind.Absolute, out var redirect)
            || !GitLabAuthorizationAdapter.IsAllowedRedirectUri(redirect))
            return null;
        var query = GitProviderOAuthTokenEndpoint.Query(new Dictionary<string, string>
        {
            ["client_id"] = clientId, ["redirect_uri"] = redirect.AbsoluteUri, ["scope"] = string.Join(' ', Scopes), ["state"] = state,
            ["code_challenge"] = codeChallenge, ["code_challenge_method"] = "S256",
        });
        return new GitProviderOAuthStart(new Uri(instance.WebBaseUri, "login/oauth/authorize?" + query), redirect);
    }

    /// <summary>
    /// The client id is read from the environment again at exchange time and is empty when unset.
    /// code_verifier pairs with the S256 challenge sent by Begin.
    /// </summary>
    public Task<GitProviderOAuthTokenSet> ExchangeCodeAsync(GitProviderInstance instance, Uri redirectUri, string code, string codeVerifier, CancellationToken ct)
        => GitProviderOAuthTokenEndpoint.ExchangeAsync(_http, new Uri(instance.WebBaseUri, "login/oauth/access_token"), new Dictionary<string, string>
        {
            ["client_id"] = Environment.GetEnvironmentVariable(ClientIdVariable)?.Trim() ?? "", ["code"] = code,
            ["redirect_uri"] = redirectUri.AbsoluteUri, ["code_verifier"] = codeVerifier, ["grant_type"] = "authorization_code",
        }, ',', ct);
}
