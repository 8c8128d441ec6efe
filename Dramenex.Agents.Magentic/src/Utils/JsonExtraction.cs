/*
 * Pulls one JSON object out of free text. A fenced block is preferred; otherwise the first
 * brace-balanced object is cut out. Python-style True, False and None are rewritten, and the
 * result is then checked by parsing.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Agents.Magentic.Utils;

public static partial class JsonExtraction
{
    /// <summary>
    /// Captures from the first brace after an opening fence, optionally tagged json in any case.
    /// The capture ends at the nearest closing brace followed only by whitespace and the closing
    /// fence.
    /// </summary>
    [GeneratedRegex(@"```(?:json)?\s*(\{[\s\S]*?\})\s*```", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JsonFenceRegex();

    public static string ExtractJson(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        var matchedFence = JsonFenceRegex().Match(text);
        var normalized = NormalizePythonLiterals(
            matchedFence.Success ? matchedFence.Groups[1].Value : ExtractBalancedObject(text));

        // Parsing only validates: invalid text throws from Parse, and the normalized string is
        // returned as is.
        using var document = JsonDocument.Parse(normalized);
        return normalized;
    }

    /// <summary>
    /// Scans from the first '{', counting braces outside strings. Quotes and escapes are tracked so
    /// braces inside string values are ignored; for x {"a":"}"} y it returns {"a":"}"}.
    /// </summary>
    private static string ExtractBalancedObject(string text)
    {
        var start = text.IndexOf('{');
        if (start < 0)
        {
            throw new FormatException("No JSON object found.");
        }

        var depth = 0;
        var inString = false;
        var escape = false;
        var builder = new StringBuilder();
        for (var index = start; index < text.Length; index++)
        {
            var c = text[index];
            builder.Append(c);

            if (inString)
            {
                if (escape)
                {
                    escape = false;
                }
                else if (c == '\\')
                {
                    escape = true;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            if (c == '"')
            {
                inString = true;
            }
            else if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    return builder.ToString();
                }
            }
        }

        // Reached when the text ends before depth returns to zero.
        throw new FormatException("Unbalanced JSON braces.");
    }

    private static string NormalizePythonLiterals(string jsonLike)
    {
        // Only whole words match, so a token such as TrueValue is left alone.
        return Regex.Replace(
            jsonLike,
            @"\b(True|False|None)\b",
            match => match.Value switch
            {
                "True" => "true",
                "False" => "false",
                "None" => "null",
                _ => match.Value
            },
            RegexOptions.CultureInvariant);
    }
}
