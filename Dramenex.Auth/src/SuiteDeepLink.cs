/*
 * Checks whether an href is an allowed suite deep link. Blank links, any '@', and credential-like
 * query parameters are rejected, and the link must use a known scheme with a path that equals or
 * sits under an allowed route.
 */
using System.Text.RegularExpressions;

namespace Dramenex.Auth;

public static class SuiteDeepLink
{
    private static readonly HashSet<string> Schemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dramenex", "dramenex-code", "dramenex-os", "dramenex-designer"
    };
    private static readonly string[] Routes = ["/launch", "/focus", "/setup", "/project", "/workflow", "/settings"];
    private static readonly Regex Href = new(
        "^([a-z][a-z0-9+.-]*):(\\/\\/[^/]+)?(\\/[^?#]*)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex CredentialQuery = new(
        "[?&](token|access_token|password|secret|authorization)=", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static bool IsAllowlisted(string href)
    {
        // '@' is rejected anywhere in the link, not just in the authority. CredentialQuery matches
        // forms such as "?token=" or "&Password=" regardless of case.
        if (string.IsNullOrWhiteSpace(href) || href.Contains('@') || CredentialQuery.IsMatch(href)) return false;
        var match = Href.Match(href);
        if (!match.Success || !Schemes.Contains(match.Groups[1].Value)) return false;
        var route = match.Groups[3].Success ? match.Groups[3].Value : "";
        return Routes.Any(allowed => route == allowed || route.StartsWith(allowed + "/", StringComparison.Ordinal));
    }
}
