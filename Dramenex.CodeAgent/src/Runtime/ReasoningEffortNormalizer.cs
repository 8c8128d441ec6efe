/*
 * Maps free-form reasoning-effort text, trimmed and lowercased, to one of four canonical levels;
 * five spellings of extra high become xhigh, and anything else gives null.
 */
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

public static class ReasoningEffortNormalizer
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
    public const string XHigh = "xhigh";

    public static string? Normalize(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            Low => Low,
            Medium => Medium,
            High => High,
            XHigh or "extra_high" or "extra-high" or "extra high" or "extrahigh" => XHigh,
            _ => null
        };
}
