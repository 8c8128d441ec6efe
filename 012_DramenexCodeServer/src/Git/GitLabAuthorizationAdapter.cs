namespace Dramenex.Code.Server.Git;

/// <summary>GitLab's OAuth adapter; a registered client's redirect must land on this host's callback route.</summary>
internal sealed class GitLabAuthorizationAdapter : IGitProviderOAuthAdapter
{
    public const string CallbackPath = "/v1/git/authorization/callback";

    /// <summary>https (plain http only to a loopback host), no credentials, query or fragment, path ending in the callback route.</summary>
    public static bool IsAllowedRedirectUri(Uri redirect) =>
        redirect.IsAbsoluteUri &&
        (redirect.Scheme == Uri.UriSchemeHttps || (redirect.Scheme == Uri.UriSchemeHttp && redirect.IsLoopback)) &&
        string.IsNullOrEmpty(redirect.UserInfo) && string.IsNullOrEmpty(redirect.Query) && string.IsNullOrEmpty(redirect.Fragment) &&
        redirect.AbsolutePath.EndsWith(CallbackPath, StringComparison.Ordinal);
}
