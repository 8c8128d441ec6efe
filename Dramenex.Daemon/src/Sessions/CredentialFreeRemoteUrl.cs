using System.Text.RegularExpressions;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Validation of Git repository URLs.
/// The URL must never contain credentials; authentication is supplied separately.
/// </summary>
public static class CredentialFreeRemoteUrl
{
    private static readonly string[] CredentialQueryNames =
    [
        "access_token", "access-token", "private_token", "private-token", "refresh_token", "refresh-token",
        "oauth_token", "oauth-token", "api_key", "api-key", "token", "auth", "authorization", "password",
        "credential", "secret", "signature", "sig", "x-amz-signature"
    ];

    public static bool TryParse(string input, out string canonical, out string error)
    {
        // Preset so every early false return carries a message; only the success paths clear it to
        // null.
        canonical = string.Empty;
        error = "A valid credential-free Git repository URL is required.";
        if (string.IsNullOrWhiteSpace(input)) return false;
        if (input.Any(char.IsControl)) { error = "Repository URLs cannot contain control characters."; return false; }
        var value = input.Trim();
        // Scanned on the raw text before any parsing, so a token-shaped value anywhere (host,
        // path, user part, SCP form) rejects the input.
        if (Regex.IsMatch(value, @"\b(?:github_pat_[A-Za-z0-9_]+|gh[pousr]_[A-Za-z0-9]+|glpat-[A-Za-z0-9_-]+)\b", RegexOptions.IgnoreCase)) { Credential(out error); return false; }
        // Query and fragment are checked on the raw string because SCP-like input never reaches
        // the Uri branch below.
        var queryStart = value.IndexOf('?');
        var query = queryStart < 0 ? string.Empty : value[(queryStart + 1)..];
        var queryEnd = query.IndexOf('#');
        if (queryEnd >= 0) query = query[..queryEnd];
        if (queryStart >= 0 && UriQueryContainsCredential(query)) { Credential(out error); return false; }
        // The fragment is also read as name=value pairs, so "repo.git#token=x" is rejected too.
        if (value.Contains('#') && UriQueryContainsCredential(value[(value.IndexOf('#') + 1)..])) { Credential(out error); return false; }
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (value.Contains("://") || !uri.Scheme.Contains('.')))
        {
            if (uri.Scheme is not ("https" or "http" or "ssh") || !uri.IsWellFormedOriginalString() || !IsSafeHost(uri.IdnHost)) return false;
            try
            {
                // A repository URL is a resource identifier, not a filesystem path. Absolute
                // paths are valid (for example, ssh://host/var/repo.git) after authority.
                if (Uri.UnescapeDataString(uri.AbsolutePath).Any(char.IsControl) || Regex.IsMatch(uri.AbsolutePath, "%(?:2f|5c|0[0-9a-f]|1[0-9a-f]|7f)", RegexOptions.IgnoreCase))
                { error = "Repository URLs cannot contain escaped control characters or path separators."; return false; }
            }
            catch (UriFormatException) { error = "The repository URL contains an invalid escaped path."; return false; }
            if (!string.IsNullOrEmpty(uri.UserInfo) && !(uri.Scheme == "ssh" && uri.UserInfo == "git")) { Credential(out error); return false; }
            if (uri.Query.Length > 1 && UriQueryContainsCredential(uri.Query[1..])) { Credential(out error); return false; }
            // Do not rewrite the caller's accepted URL; changing scheme/case/port/path
            // separators can change the remote semantics of non-GitHub hosts.
            canonical = value; error = null; return true;
        }
        var scp = Regex.Match(value, @"^(?:git@)?(?<host>[^/:]+):(?<path>.+)$");
        if (scp.Success && IsSafeHost(scp.Groups["host"].Value) && (!value.Contains('@') || value.StartsWith("git@", StringComparison.Ordinal)))
        { canonical = value; error = null; return true; }
        return false;
    }

    public static bool IsHttps(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Rejects an empty host, a leading '-', and any whitespace or control character.
    /// </summary>
    private static bool IsSafeHost(string host) => host.Length > 0 && !host.StartsWith("-", StringComparison.Ordinal) && host.All(character => !char.IsControl(character) && !char.IsWhiteSpace(character));

    /// <summary>Return equivalence for safe local reconnect checks. Input that is not an
    /// absolute URL (for example SCP-like input) is compared as text without trailing slashes.</summary>
    public static bool Equivalent(string left, string right)
    {
        if (!Uri.TryCreate(left, UriKind.Absolute, out var a) || !Uri.TryCreate(right, UriKind.Absolute, out var b))
            return string.Equals(left.TrimEnd('/'), right.TrimEnd('/'), StringComparison.Ordinal);
        // Scheme and authority compare case-insensitively; the path stays case-sensitive.
        // Query and fragment remain part of identity.
        var ap = a.AbsolutePath.TrimEnd('/');
        var bp = b.AbsolutePath.TrimEnd('/');
        return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Authority, b.Authority, StringComparison.OrdinalIgnoreCase)
            && string.Equals(ap, bp, StringComparison.Ordinal)
            && string.Equals(a.Query, b.Query, StringComparison.Ordinal)
            && string.Equals(a.Fragment, b.Fragment, StringComparison.Ordinal);
    }

    private static bool UriQueryContainsCredential(string query)
    {
        try
        {
            // Empty segments are skipped, so an empty query or "&&" is never a credential.
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // The name is unescaped and '+' is read as a space. A trailing "[]" is dropped
                // below, so "access%5Ftoken" and "token[]" both match.
                var name = Uri.UnescapeDataString(pair.Split('=', 2)[0].Replace('+', ' '));
                if (CredentialQueryNames.Contains(name.TrimEnd('[', ']'), StringComparer.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        catch (UriFormatException)
        {
            // A malformed query is not a clean repository URL. If URI escapes happen
            // to hide a credential parameter name, failing closed is safer than
            // considering it clean.
            return true;
        }
    }

    private static void Credential(out string error) => error = "Remove credentials from the repository URL and select a connected account instead.";
}
