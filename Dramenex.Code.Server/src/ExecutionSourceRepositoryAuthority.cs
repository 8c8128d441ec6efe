using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Repository authority of execution sources. The canonical form of a repository address is what
/// registration stores and what the gateway, the anonymous lease and the planner compare ordinally.
/// </summary>
internal sealed partial class ExecutionSourceRepositoryAuthority
{
    /// <summary>
    /// A public https address on the default port, written exactly as https://host/path with a
    /// lowercase host, no user info, query, fragment or trailing slash.
    /// </summary>
    public static bool IsCanonicalHttpsRepository(string? repositoryUrl) =>
        ExecutionSourcePolicy.IsPublicRepositoryUrl(repositoryUrl)
        && Uri.TryCreate(repositoryUrl, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && !uri.AbsolutePath.EndsWith('/')
        && string.Equals(repositoryUrl, $"https://{uri.IdnHost}{uri.AbsolutePath}", StringComparison.Ordinal);
}
