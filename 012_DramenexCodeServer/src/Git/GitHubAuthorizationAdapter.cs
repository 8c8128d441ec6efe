namespace Dramenex.Code.Server.Git;

/// <summary>GitHub's OAuth adapter, registered for the built-in GitHub provider.</summary>
internal sealed class GitHubAuthorizationAdapter : IGitProviderOAuthAdapter
{
}
