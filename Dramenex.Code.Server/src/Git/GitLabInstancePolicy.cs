using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

/// <summary>
/// Turns a GitLab instance URL into the instance the provider talks to: https (plain http only on
/// a loopback host), no credentials, query or fragment, lowercase host, path ending in "/". The
/// web base is that URL and the API base is its "api/v4/".
/// </summary>
internal static class GitLabInstancePolicy
{
    public static GitProviderInstance Normalize(string instanceUrl)
    {
        if (!Uri.TryCreate(instanceUrl?.Trim(), UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new GitProviderException("instance_url_invalid", "The GitLab URL must be an https URL without credentials, query or fragment.");
        var path = uri.AbsolutePath.TrimEnd('/') + "/";
        var baseUri = new UriBuilder(uri.Scheme, uri.Host.ToLowerInvariant(), uri.Port, path).Uri;
        return new GitProviderInstance(baseUri, baseUri, new Uri(baseUri, "api/v4/"));
    }
}

/// <summary>HTTP plumbing of the GitLab provider.</summary>
internal static class GitLabHttp
{
    /// <summary>Redirects are never followed, so a token is only ever sent to the instance it was issued for.</summary>
    public static HttpMessageHandler CreateNoRedirectHandler() => new SocketsHttpHandler { AllowAutoRedirect = false };
}

/// <summary>Checks one "/"-separated segment of a GitLab API or repository path.</summary>
internal static class GitLabUriPath
{
    /// <summary>
    /// A segment may hold escaped characters (GitLab project ids are "group%2Fproject"), but
    /// neither it nor its unescaped form may be empty, "." or "..", or hold control characters or
    /// a backslash.
    /// </summary>
    public static bool IsSafeSegment(string segment)
    {
        if (string.IsNullOrEmpty(segment)) return false;
        string decoded;
        try { decoded = Uri.UnescapeDataString(segment); }
        catch (UriFormatException) { return false; }
        return decoded is not ("" or "." or "..") && segment is not ("." or "..") &&
            !decoded.Any(character => char.IsControl(character) || character == '\\');
    }
}
