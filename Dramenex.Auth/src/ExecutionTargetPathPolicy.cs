/*
 * Validates and canonicalizes absolute paths purely as strings, without touching the file system,
 * and decides whether a path lies inside a workspace root. Every public entry goes through
 * TryNormalizeAbsoluteCore, which yields a drive root "C:/", a UNC root "//server/share/" or "/",
 * followed by slash-joined segments. Containment is then a prefix test on those canonical strings.
 */
namespace Dramenex.Auth;

public static class ExecutionTargetPathPolicy
{
    public static bool TryNormalizeAbsoluteForPlatform(string? value, string? platform, out string normalized)
    {
        if (!TryNormalizeAbsolute(value, out normalized)) return false;
        // A null or unknown platform yields false, and for POSIX-like platforms a normalized UNC
        // form such as "//host/share/x" is refused.
        return platform?.Trim().ToLowerInvariant() switch
        {
            "win32" => IsWindowsAbsolute(normalized),
            "linux" or "darwin" or "android" => normalized.StartsWith("/", StringComparison.Ordinal) && !normalized.StartsWith("//", StringComparison.Ordinal),
            _ => false,
        };
    }

    public static bool TryResolveWithin(string? workspaceRoot, string? requestedPath, out string resolvedPath)
    {
        resolvedPath = string.Empty;
        if (!TryNormalizeAbsolute(workspaceRoot, out var root) || string.IsNullOrWhiteSpace(requestedPath)) return false;
        var requested = requestedPath.Trim().Replace('\\', '/');
        // Relative input is appended to the root before normalizing, so "../x" under "/srv/ws"
        // becomes "/srv/x" and fails containment. Absolute input must itself land inside the root.
        return TryNormalizeAbsolute(IsAbsolute(requested) ? requested : root.TrimEnd('/') + "/" + requested, out var combined) && IsWithinNormalized(root, combined)
            ? (resolvedPath = combined) is not null
            : false;
    }

    public static bool TryResolveLiteralWithin(string? workspaceRoot, string? requestedPath, out string resolvedPath)
    {
        resolvedPath = string.Empty;
        if (!TryNormalizeAbsolute(workspaceRoot, out var root) || string.IsNullOrEmpty(requestedPath) || requestedPath.Length > 4000 || requestedPath.Any(char.IsControl)) return false;
        var requested = requestedPath.Replace('\\', '/');
        // Refuses drive-relative forms like "C:foo" and bare "C:", which would otherwise be joined
        // under the root as an ordinary segment.
        if (requested.Length >= 2 && char.IsAsciiLetter(requested[0]) && requested[1] == ':' && (requested.Length < 3 || requested[2] != '/')) return false;
        // Passing false keeps leading and trailing spaces as part of the name, unlike
        // TryResolveWithin.
        return TryNormalizeAbsoluteCore(IsAbsolute(requested) ? requested : root.TrimEnd('/') + "/" + requested, false, out var combined) && IsWithinNormalized(root, combined)
            ? (resolvedPath = combined) is not null
            : false;
    }

    public static bool IsWithin(string? workspaceRoot, string? candidate)
        => TryNormalizeAbsolute(workspaceRoot, out var root) && TryNormalizeAbsolute(candidate, out var normalized) && IsWithinNormalized(root, normalized);

    public static bool TryNormalizeAbsolute(string? value, out string normalized) => TryNormalizeAbsoluteCore(value, true, out normalized);

    private static bool TryNormalizeAbsoluteCore(string? value, bool trimOuterWhitespace, out string normalized)
    {
        normalized = string.Empty;
        var text = value?.Replace('\\', '/') ?? string.Empty;
        if (trimOuterWhitespace) text = text.Trim();
        if (text.Length == 0 || text.Length > 4000 || text.Any(char.IsControl)) return false;
        string root;
        string rest;
        if (text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && text[2] == '/')
        {
            // The drive letter is uppercased so "c:/a" and "C:/a" canonicalize identically.
            root = $"{char.ToUpperInvariant(text[0])}:/";
            rest = text[3..];
        }
        else if (text.StartsWith("//", StringComparison.Ordinal))
        {
            var parts = text[2..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A UNC path needs both a server and a share segment, and neither may be a dot
            // segment.
            if (parts.Length < 2 || parts[0] is "." or ".." || parts[1] is "." or "..") return false;
            root = $"//{parts[0]}/{parts[1]}/";
            rest = string.Join('/', parts.Skip(2));
        }
        else if (text.StartsWith("/", StringComparison.Ordinal))
        {
            root = "/";
            rest = text[1..];
        }
        else return false;
        var output = new List<string>();
        foreach (var part in rest.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                // A ".." with nothing left to pop would climb above the root, so the whole path is
                // refused rather than clamped.
                if (output.Count == 0) return false;
                output.RemoveAt(output.Count - 1);
                continue;
            }
            if (part.Any(char.IsControl)) return false;
            output.Add(part);
        }
        normalized = root + string.Join('/', output);
        // Length is checked again because the rebuilt root can be longer than the input, e.g.
        // "//a/b" becomes "//a/b/".
        return normalized.Length <= 4000;
    }

    private static bool IsAbsolute(string path)
        => path.StartsWith("/", StringComparison.Ordinal) || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '/');

    private static bool IsWindowsAbsolute(string path)
        => path.StartsWith("//", StringComparison.Ordinal) || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '/');

    private static bool IsWithinNormalized(string root, string candidate)
    {
        // Drive and UNC roots compare ignoring case, while "/" roots compare exactly.
        var comparison = IsCaseInsensitive(root) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var normalizedRoot = root.TrimEnd('/');
        var normalizedCandidate = candidate.TrimEnd('/');
        // Appending "/" stops "/srv/ws" from matching "/srv/wsx". A root of "/" trims to empty, so
        // every "/"-rooted candidate matches.
        return string.Equals(normalizedRoot, normalizedCandidate, comparison) || normalizedCandidate.StartsWith(normalizedRoot + "/", comparison);
    }

    private static bool IsCaseInsensitive(string path)
        => path.StartsWith("//", StringComparison.Ordinal) || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':');
}
