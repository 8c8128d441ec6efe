/*
 * Maps a Git provider instance to its GitLab OAuth client configuration.
 */
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

public interface IGitLabOAuthClientRegistry
{
    GitLabOAuthClientConfiguration Resolve(GitProviderInstance instance);
}
