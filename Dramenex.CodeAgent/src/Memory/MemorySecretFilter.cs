using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Best-effort scrubbing of credentials in memory text. An API key, a
/// <c>Bearer</c> credential, or any value assigned to a secret-named key
/// is redacted rather than returned verbatim. This is defaults-only (no
/// config knob): the patterns below err on the side of redacting a
/// plausible secret.
/// </summary>
public static class MemorySecretFilter
{
    /// <summary>
    /// A key/value pair whose key names a secret, for example
    /// <c>api_key: abcd1234</c> or <c>TOKEN=&quot;abcd1234&quot;</c>.
    /// The key is kept and the value is replaced. The value must be a
    /// single token of at least four characters.
    /// </summary>
    private static readonly Regex KeyValuePattern = new(
        @"(?i)\b([A-Za-z0-9_\-]*(?:secret|password|passwd|token|api[_\-]?key|apikey|access[_\-]?key|private[_\-]?key|client[_\-]?secret|credential|bearer|auth)[A-Za-z0-9_\-]*)\s*[:=]\s*([""']?)([^\s""']{4,})\2",
        RegexOptions.Compiled);

    /// <summary>
    /// A <c>Bearer</c> authorization credential on its own (e.g. inside a
    /// quoted header line such as <c>Authorization: Bearer &lt;token&gt;</c>).
    /// </summary>
    private static readonly Regex BearerPattern = new(
        @"(?i)\bbearer\s+[A-Za-z0-9._\-+/=]{12,}",
        RegexOptions.Compiled);

    /// <summary>
    /// High-signal provider tokens recognisable by shape alone, so a raw
    /// key pasted without a <c>key=</c> label is still caught.
    /// </summary>
    private static readonly Regex TokenShapePattern = new(
        @"(?i)\b(?:AKIA[0-9A-Z]{16}|gh[pousr]_[A-Za-z0-9]{20,}|glpat-[A-Za-z0-9_\-]{20,}|xox[baprs]-[A-Za-z0-9\-]{10,}|sk-[A-Za-z0-9_\-]{20,}|eyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,})\b",
        RegexOptions.Compiled);

    private const string Redacted = "[redacted]";

    /// <summary>
    /// Scrubs credentials and secret-named values out of memory text.
    /// Returns the input unchanged (including the empty string for
    /// null/empty input) when there is nothing to redact.
    /// </summary>
    public static string Scrub(string? text)
    {
        // Null gives the empty string, and the empty string is returned as it is.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Most specific first so a "Bearer <token>" redaction is
        // not then mangled by the generic token-shape pass.
        var scrubbed = BearerPattern.Replace(text, "Bearer [redacted]");
        // The key is kept and the value is replaced. The separator becomes "=" and surrounding
        // quotes are dropped, so api_key: "abcd1234" becomes api_key=[redacted].
        scrubbed = KeyValuePattern.Replace(scrubbed, m => m.Groups[1].Value + "=[redacted]");
        // Runs last. "[redacted]" fits no token shape, so earlier replacements pass through this
        // step unchanged.
        scrubbed = TokenShapePattern.Replace(scrubbed, Redacted);
        return scrubbed;
    }

    /// <summary>
    /// True when the text contains anything that looks like a credential
    /// or token.
    /// </summary>
    public static bool LooksSecret(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Checks the same three patterns Scrub uses, without rewriting anything.
        return KeyValuePattern.IsMatch(text) || BearerPattern.IsMatch(text) || TokenShapePattern.IsMatch(text);
    }
}
