/*
 * Turns a candidate link into an absolute URL string, or null when it is unusable.
 */
namespace Dramenex.CodeAgent.Integrations.Ci;

public static class CiRunUri
{
    public static string? Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048)
            return null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            return null;
        if (uri.Scheme != Uri.UriSchemeHttps &&
            (uri.Scheme != Uri.UriSchemeHttp || (!uri.IsLoopback && !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))))
        {
            return null;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return null;
        // Drops any fragment and returns the normalized absolute form.
        return new UriBuilder(uri) { Fragment = string.Empty }.Uri.AbsoluteUri;
    }
}
