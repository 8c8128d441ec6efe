using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

/// <summary>GitLab's OAuth adapter; a registered client's redirect must land on this host's callback route.</summary>
internal sealed class GitLabAuthorizationAdapter(IGitLabOAuthClientRegistry? clients = null, HttpMessageHandler? handler = null) : IGitProviderOAuthAdapter
{
    public const string CallbackPath = "/v1/git/authorization/callback";
    private readonly IGitLabOAuthClientRegistry _clients = clients ?? new EnvironmentGitLabOAuthClientRegistry();
    private readonly HttpClient _http = new(handler ?? GitLabHttp.CreateNoRedirectHandler(), handler is null) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>https (plain http only to a loopback host), no credentials, query or fragment, path ending in the callback route.</summary>
    public static bool IsAllowedRedirectUri(Uri redirect) =>
        redirect.IsAbsoluteUri &&
        (redirect.Scheme == Uri.UriSchemeHttps || (redirect.Scheme == Uri.UriSchemeHttp && redirect.IsLoopback)) &&
        string.IsNullOrEmpty(redirect.UserInfo) && string.IsNullOrEmpty(redirect.Query) && string.IsNullOrEmpty(redirect.Fragment) &&
        redirect.AbsolutePath.EndsWith(CallbackPath, StringComparison.Ordinal);

    /// <summary>The client registered for the instance; the MCP method asks for the registered "mcp" scope too, the plain one never does.</summary>
    public GitProviderOAuthStart? Begin(GitProviderInstance instance, string methodId, string state, string codeChallenge)
    {
        if (_clients.Resolve(instance) is not { } client) return null;
        var mcp = methodId == GitLabGitProvider.OAuthMcpMethodId;
        if (!mcp && methodId != GitLabGitProvider.OAuthMethodId) return null;
        var scopes = client.RegisteredScopes.Where(scope => mcp || scope != "mcp").ToArray();
        if (scopes.Length == 0 || (mcp && !scopes.Contains("mcp", StringComparer.Ordinal))) return null;
        var query = GitProviderOAuthTokenEndpoint.Query(new Dictionary<string, string>
        {
            ["client_id"] = client.ClientId, ["redirect_uri"] = client.RedirectUri.AbsoluteUri, ["response_type"] = "code",
            ["scope"] = string.Join(' ', scopes), ["state"] = state, ["code_challenge"] = codeChallenge, ["code_challenge_method"] = "S256",
        });
        return new GitProviderOAuthStart(new Uri(instance.WebBaseUri, "oauth/authorize?" + query), client.RedirectUri);
    }

    public Task<GitProviderOAuthTokenSet> ExchangeCodeAsync(GitProviderInstance instance, Uri redirectUri, string code, string codeVerifier, CancellationToken ct)
    {
        var client = _clients.Resolve(instance) ?? throw new GitProviderException("authorization_unavailable", "No GitLab OAuth client is registered for this instance.");
        return GitProviderOAuthTokenEndpoint.ExchangeAsync(_http, new Uri(instance.WebBaseUri, "oauth/token"), new Dictionary<string, string>
        {
            ["client_id"] = client.ClientId, ["code"] = code, ["grant_type"] = "authorization_code",
            ["redirect_uri"] = redirectUri.AbsoluteUri, ["code_verifier"] = codeVerifier,
        }, ' ', ct);
    }
}
