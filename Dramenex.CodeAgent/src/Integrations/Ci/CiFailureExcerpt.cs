using System.Text.RegularExpressions;
using Dramenex.CodeAgent.Security;

namespace Dramenex.CodeAgent.Integrations.Ci;

/// <summary>Shared utilities for CI/CD provider integrations.</summary>
public static class CiProviders
{
    public const string GitLab = "gitlab";
    public const string GitHub = "github";

    public static bool IsSupported(string value) =>
        string.Equals(value, GitLab, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, GitHub, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Converts raw command output into a bounded, escaped, and redacted fragment
/// that is safe to show to an end user.
/// </summary>
public static partial class CiFailureExcerpt
{
    public const int MaxCharacters = 4096;
    public const int MaxLines = 80;

    public static string? Create(string? value)
    {
        // Null or whitespace-only input yields null rather than an empty excerpt.
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Remove terminal escape sequences before any content filtering. They can
        // otherwise remain as visible control characters once CLI output is escaped.
        var excerpt = AnsiRegex().Replace(value.Replace("\0", string.Empty, StringComparison.Ordinal), string.Empty);
        var all = excerpt.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // The line cap applies before redaction and the character cap, so at most the first 80
        // lines are ever inspected.
        excerpt = string.Join('\n', all.Take(MaxLines));

        // Replacing from the last match backwards keeps the Start offsets of earlier matches
        // valid.
        foreach (var match in SensitiveValueDetector.Detect(excerpt).OrderByDescending(match => match.Start))
            excerpt = excerpt[..match.Start] + "[REDACTED]" + excerpt[(match.Start + match.Length)..];

        // Whitespace is trimmed before measuring. A 5000-character excerpt becomes its first 4093
        // characters, right-trimmed, plus "...".
        excerpt = excerpt.Trim();
        // Reserve room for the suffix so the total length never exceeds MaxCharacters.
        if (excerpt.Length > MaxCharacters) excerpt = excerpt[..(MaxCharacters - 3)].TrimEnd() + "...";
        return excerpt.Length == 0 ? null : excerpt;
    }

    /// <summary>
    /// Matches CSI and other two-character escapes, and OSC strings ended by BEL or ESC \. Matching
    /// stops after 100 ms.
    /// </summary>
    [GeneratedRegex("\\x1B(?:[@-_][0-?]*[ -/]*[@-~]|\\][^\\x07]*(?:\\x07|\\x1B\\\\))", RegexOptions.CultureInvariant, 100)]
    private static partial Regex AnsiRegex();
}
