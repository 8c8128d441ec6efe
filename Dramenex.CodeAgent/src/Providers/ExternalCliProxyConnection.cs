/*
 * Recognizes CLIProxy provider ids and normalizes their base URLs to an absolute http(s) URI
 * ending in /v1.
 */
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Providers;

public static class ExternalCliProxyConnection
{
    /// <summary>
    /// Matching ignores case through ToLowerInvariant; a null id gives false.
    /// </summary>
    public static bool IsProvider(string? providerId) =>
        providerId?.ToLowerInvariant() is "cliproxy-openai" or "cliproxy-anthropic" or "cliproxy-gemini";

    public static bool TryNormalizeBaseUri(string? value, out Uri? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var root) ||
            root.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(root.UserInfo) ||
            !string.IsNullOrEmpty(root.Query) ||
            !string.IsNullOrEmpty(root.Fragment))
        {
            return false;
        }

        var normalized = root.AbsoluteUri.TrimEnd('/');
        return Uri.TryCreate(normalized.EndsWith("/v1", StringComparison.Ordinal)
            ? normalized
            : $"{normalized}/v1", UriKind.Absolute, out endpoint);
    }
}
