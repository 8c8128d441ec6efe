/*
 * Finds likely credentials in text and masks them. Detect runs a fixed list of source-generated
 * regexes in order. It narrows each hit to its named secret group when there is one, skips ${NAME}
 * placeholders and drops hits that overlap an earlier hit, so earlier patterns take precedence.
 * Oversized input or a regex timeout instead yields one whole-text inspection-budget-exceeded
 * match. Redact and ContainsHighConfidenceSecret build on Detect, and IsSensitiveAssignment
 * combines a name check, Detect and a character-variety heuristic for name/value pairs.
 */
using System.Buffers;
using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Security;

public static partial class SensitiveValueDetector
{
    /// <summary>
    /// Upper bound on inspected length, in UTF-16 chars; longer input is not scanned but is
    /// reported by Detect or treated as sensitive by IsSensitiveAssignment.
    /// </summary>
    private const int MaxInputCharacters = 8_000_000;
    /// <summary>
    /// Order matters because Detect keeps the first of any overlapping hits: for "Bearer " followed
    /// by a JWT-shaped token, the JwtRegex hit is taken first, so the Bearer secret is dropped and
    /// the kind is jwt-token.
    /// </summary>
    private static readonly Regex[] Patterns =
    [
        GitLabTokenRegex(),
        GitHubTokenRegex(),
        GitHubFineGrainedTokenRegex(),
        ApiKeyRegex(),
        AwsAccessKeyRegex(),
        SlackTokenRegex(),
        JwtRegex(),
        BearerTokenRegex(),
        PrivateKeyRegex(),
        AssignedSecretRegex()
    ];

    /// <summary>
    /// Detect text detect.
    /// </summary>
    public static IReadOnlyList<Match> Detect(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        if (text.Length > MaxInputCharacters)
        {
            // The whole text becomes one match, so Redact replaces all of it and
            // ContainsHighConfidenceSecret reports true.
            return [new Match("inspection-budget-exceeded", 0, text.Length)];
        }

        var matches = new List<Match>();
        foreach (var pattern in Patterns)
        {
            MatchCollection candidates;
            try
            {
                candidates = pattern.Matches(text);
            }
            catch (RegexMatchTimeoutException)
            {
                return [new Match("inspection-budget-exceeded", 0, text.Length)];
            }

            // MatchCollection evaluates lazily, so the 100 ms timeout can also fire here while
            // enumerating, not only in Matches; either way the whole text is flagged.
            try
            {
                foreach (System.Text.RegularExpressions.Match match in candidates)
                {
                    var secretGroup = match.Groups["secret"];
                    // The Bearer and assigned-secret patterns capture only the value in a secret
                    // group, so the key name or Bearer prefix stays readable after redaction;
                    // other patterns use the whole match.
                    var value = secretGroup.Success ? secretGroup : match;
                    // For example, password=${DB_PASSWORD} captures ${DB_PASSWORD} as the secret,
                    // which is a placeholder and is skipped.
                    if (IsVaultReference(text, value.Index, value.Length))
                    {
                        continue;
                    }

                    // Half-open interval test: [5,10) and [10,15) do not overlap, while [5,10) and
                    // [9,12) do; each new hit is compared against every kept one.
                    var overlaps = matches.Any(existing =>
                        value.Index < existing.Start + existing.Length &&
                        value.Index + value.Length > existing.Start);
                    if (!overlaps)
                    {
                        matches.Add(new Match(PatternKind(pattern), value.Index, value.Length));
                    }
                }
            }
            catch (RegexMatchTimeoutException)
            {
                return [new Match("inspection-budget-exceeded", 0, text.Length)];
            }
        }

        // Insertion order follows pattern order, not position, so sorting restores text order.
        return matches.OrderBy(match => match.Start).ToArray();
    }

    /// <summary>
    /// Detect whether text contains high confidence secret.
    /// </summary>
    public static bool ContainsHighConfidenceSecret(string text) => Detect(text).Count > 0;

    /// <summary>
    /// Detect whether assignment is sensitive assignment.
    /// </summary>
    public static bool IsSensitiveAssignment(string name, string value)
    {
        if (!IsSensitiveName(name) || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var candidate = value.Trim();
        // Too long to inspect, so the value is treated as sensitive.
        if (candidate.Length > MaxInputCharacters)
        {
            return true;
        }

        // Placeholders, paths, values under 12 chars and values with inner whitespace, such as
        // prose, are not treated as secrets.
        if (IsVaultReference(candidate, 0, candidate.Length) ||
            LooksLikePath(candidate) ||
            candidate.Length < 12 ||
            candidate.Any(char.IsWhiteSpace))
        {
            return false;
        }

        // A regex timeout also makes Detect return a budget match, which counts as true here.
        if (ContainsHighConfidenceSecret(candidate))
        {
            return true;
        }

        // Heuristic: "abcd1234efgh" has 12 distinct chars in 2 classes, so true; "abcdefghijkl"
        // has 1 class but 12 distinct, so true; "abcdefghabcd" has 8 distinct in 1 class, so
        // false.
        var distinct = candidate.Distinct().Count();
        var classes = (candidate.Any(char.IsLower) ? 1 : 0) +
                      (candidate.Any(char.IsUpper) ? 1 : 0) +
                      (candidate.Any(char.IsDigit) ? 1 : 0) +
                      (candidate.Any(static c => !char.IsLetterOrDigit(c)) ? 1 : 0);

        return distinct >= 8 && (classes >= 2 || distinct >= 12);
    }

    /// <summary>
    /// Detect whether name is sensitive name.
    /// </summary>
    public static bool IsSensitiveName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Separators and case are dropped, so API_KEY, api-key and ApiKey all become apikey.
        var normalized = new string(name.Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant).ToArray());
        // Pagination and cancellation names end in token but are excluded; nextPageToken
        // normalizes to nextpagetoken and returns false.
        if (normalized.StartsWith("pagetoken", StringComparison.Ordinal) ||
            normalized.StartsWith("nextpagetoken", StringComparison.Ordinal) ||
            normalized.StartsWith("continuationtoken", StringComparison.Ordinal) ||
            normalized.StartsWith("cursortoken", StringComparison.Ordinal) ||
            normalized.StartsWith("paginationtoken", StringComparison.Ordinal) ||
            normalized.StartsWith("cancellationtoken", StringComparison.Ordinal))
        {
            return false;
        }

        // Short or broad words such as pat, pwd and authorization match only exactly, while the
        // longer stems also match as suffixes, so githubToken and dbPassword are sensitive.
        return normalized is "password" or "passwd" or "pwd" or "secret" or "token" or "apikey" or "accesskey" or "privatekey" or "credential" or "credentials" or "bearertoken" or "authorization" or "pat" ||
               normalized.EndsWith("password", StringComparison.Ordinal) ||
               normalized.EndsWith("secret", StringComparison.Ordinal) ||
               normalized.EndsWith("token", StringComparison.Ordinal) ||
               normalized.EndsWith("apikey", StringComparison.Ordinal) ||
               normalized.EndsWith("privatekey", StringComparison.Ordinal) ||
               normalized.EndsWith("accesskey", StringComparison.Ordinal);
    }

    /// <summary>
    /// Redact value.
    /// </summary>
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null comes back as an empty string.
            return text ?? string.Empty;
        }

        var matches = Detect(text);
        if (matches.Count == 0)
        {
            return text;
        }

        var redacted = text;
        // Replacing from the last match backward keeps earlier Start offsets valid, because each
        // replacement changes the length only from its own position on; Detect's non-overlap rule
        // keeps the spans distinct.
        var ordered = matches.OrderByDescending(match => match.Start);
        foreach (var match in ordered)
        {
            redacted = redacted.Remove(match.Start, match.Length)
                .Insert(match.Start, $"[REDACTED:{match.Kind}]");
        }

        return redacted;
    }

    private static bool IsVaultReference(string text, int start, int length)
    {
        // The shortest possible reference is four chars, as in ${A}.
        if (length < 4 || start < 0 || start + length > text.Length)
        {
            return false;
        }

        var span = text.AsSpan(start, length);
        if (!span.StartsWith("${", StringComparison.Ordinal) || span[^1] != '}')
        {
            return false;
        }

        // Net rule: the first char must be a letter or underscore, and the rest must be letters,
        // digits or underscores. An all-uppercase ASCII rest skips the per-char test, and an empty
        // rest passes, so ${DB_PASSWORD} passes and ${db pass} fails at the space.
        var name = span[2..^1];
        if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_'))
        {
            return false;
        }

        if (name[1..].IndexOfAnyExceptInRange('A', 'Z') >= 0)
        {
            return name[1..].ToString().All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        return true;
    }

    private static string PatternKind(Regex pattern)
    {
        var source = pattern.ToString();
        // The kind is read back from each pattern's source text, with the markers checked in this
        // order; patterns with none of these markers, such as the sk- and xox patterns, report
        // assigned-secret.
        return source.Contains("glpat-", StringComparison.Ordinal) ? "gitlab-token" :
            source.Contains("github_pat_", StringComparison.Ordinal) ? "github-token" :
            source.Contains("ghp", StringComparison.Ordinal) ? "github-token" :
            source.Contains("AKIA", StringComparison.Ordinal) ? "cloud-credential" :
            source.Contains("eyJ", StringComparison.Ordinal) ? "jwt-token" :
            source.Contains("PRIVATE KEY", StringComparison.Ordinal) ? "private-key" :
            source.Contains("Bearer", StringComparison.OrdinalIgnoreCase) ? "bearer-token" : "assigned-secret";
    }

    /// <summary>
    /// Each pattern has a 100 ms match timeout, which Detect turns into inspection-budget-exceeded.
    /// </summary>
    [GeneratedRegex(@"\bglpat-[A-Za-z0-9_-]{20,}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex GitLabTokenRegex();

    [GeneratedRegex(@"\b(?:ghp|gho|ghu|ghs|ghr)_[A-Za-z0-9]{30,}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex GitHubTokenRegex();

    [GeneratedRegex(@"\bgithub_pat_[A-Za-z0-9_]{40,}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex GitHubFineGrainedTokenRegex();

    [GeneratedRegex(@"\bsk-[A-Za-z0-9_-]{20,}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex ApiKeyRegex();

    [GeneratedRegex(@"\bAKIA[A-Z0-9]{16}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex AwsAccessKeyRegex();

    [GeneratedRegex(@"\bxox[baprs]-[A-Za-z0-9-]{20,}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex SlackTokenRegex();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b", RegexOptions.CultureInvariant, 100)]
    private static partial Regex JwtRegex();

    /// <summary>
    /// The secret group allows base64 and URL-safe characters plus trailing = padding.
    /// </summary>
    [GeneratedRegex(@"\bBearer\s+(?<secret>[A-Za-z0-9._~+/\-]{20,}=*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex BearerTokenRegex();

    /// <summary>
    /// Key names are case-insensitive; the value may follow an optional quote, stops at whitespace
    /// or a quote, and must be at least 8 chars.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:password|passwd|secret|token|credential|api[_-]?key|private[_-]?key|access[_-]?key|pat)\s*[:=]\s*[""']?(?<secret>[^\s""']{8,})", RegexOptions.CultureInvariant, 100)]
    private static partial Regex AssignedSecretRegex();

    /// <summary>
    /// The lazy [\s\S]*? crosses newlines but stops at the first END marker, so two keys give two
    /// matches.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN (?:RSA |EC |OPENSSH )?PRIVATE KEY-----[\s\S]*?-----END (?:RSA |EC |OPENSSH )?PRIVATE KEY-----", RegexOptions.CultureInvariant, 100)]
    private static partial Regex PrivateKeyRegex();

    /// <summary>
    /// Relative, rooted, UNC and drive-letter paths such as ./secrets or C:\keys are excluded from
    /// the assignment heuristic.
    /// </summary>
    private static bool LooksLikePath(string value) =>
        value.StartsWith("./", StringComparison.Ordinal) ||
        value.StartsWith("../", StringComparison.Ordinal) ||
        value.StartsWith(".\\", StringComparison.Ordinal) ||
        value.StartsWith("..\\", StringComparison.Ordinal) ||
        value.StartsWith("/", StringComparison.Ordinal) ||
        value.StartsWith("\\\\", StringComparison.Ordinal) ||
        (value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '/' || value[2] == '\\'));

    /// <summary>
    /// Start and Length are UTF-16 offsets into the text passed to Detect.
    /// </summary>
    public sealed record Match(string Kind, int Start, int Length);
}
