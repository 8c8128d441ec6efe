/*
 * Turns raw provider and executor failure text into short readable messages. Summarise tries, in
 * order, known provider error patterns (HTTP status plus a JSON error message), HTML error pages
 * (heading or title text), and finally the first line of the text. CreateExecutorFailure wraps the
 * summary in an exception, using ProviderUsageLimitException when the payload reports a usage
 * limit. UserMessage later peels the exception-type and context prefixes back off for display.
 */
using System.Text.Json;
using Dramenex.Wire;

namespace Dramenex.CodeAgent.Runtime;

public static class ExecutorFailureSummary
{
    public static string Summarise(string? raw)
    {
        // Null, empty and whitespace-only input all give the same placeholder.
        if (string.IsNullOrWhiteSpace(raw)) return "<no detail>";

        // Known provider HTTP failure patterns
        var providerSummary = TrySummariseProviderFailure(raw);
        if (providerSummary is not null)
            return providerSummary;

        // HTML error page — extract status line
        var htmlStart = raw.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase);
        // Both HTML markers are matched case-insensitively. A "<!DOCTYPE" anywhere wins over an
        // "<HTML" that comes earlier in the text.
        if (htmlStart < 0) htmlStart = raw.IndexOf("<HTML", StringComparison.OrdinalIgnoreCase);
        if (htmlStart >= 0)
        {
            var prefix = raw[..htmlStart].TrimEnd();
            var statusLine = ExtractHtmlStatusLine(raw, htmlStart);
            if (!string.IsNullOrEmpty(statusLine))
            {
                // For "502 from proxy <html><title>Bad Gateway</title>", this returns "502 from
                // proxy — Bad Gateway".
                return string.IsNullOrEmpty(prefix) ? statusLine : $"{prefix} — {statusLine}";
            }
            return string.IsNullOrEmpty(prefix) ? "upstream returned an HTML error page" : prefix;
        }

        // Short payload — return first line
        var firstLine = raw.Split('\n', 2)[0].Trim();
        // Splitting on '\n' and trimming also removes a trailing '\r'. The line is cut at 400
        // characters and an ellipsis is added.
        return firstLine.Length > 400 ? firstLine[..400] + "…" : firstLine;
    }

    /// <summary>
    /// Returns a concise, user-facing failure line (for example quota/rate-limit details).
    /// </summary>
    public static string UserMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // A usage-limit exception's message already holds a summary with no context prefix, so it
        // is summarised directly instead of through ToString.
        if (exception is ProviderUsageLimitException quotaFailure)
        {
            return Summarise(quotaFailure.Message);
        }

        // ToString includes the type name and stack trace. Summarise mostly keeps just the first
        // line, and the prefixes stripped below are what CreateExecutorFailure and the type name
        // put in front of the message. For example, "System.InvalidOperationException: Agent
        // executor failed: provider_error: timeout" becomes "timeout".
        var message = Summarise(exception.ToString()).Trim();
        if (message.StartsWith("System.InvalidOperationException: ", StringComparison.Ordinal))
        {
            message = message["System.InvalidOperationException: ".Length..].Trim();
        }

        if (message.StartsWith("Agent executor failed: ", StringComparison.OrdinalIgnoreCase))
        {
            message = message["Agent executor failed: ".Length..].Trim();
        }

        if (message.StartsWith("provider_error: ", StringComparison.OrdinalIgnoreCase))
        {
            message = message["provider_error: ".Length..].Trim();
        }

        if (message.Contains("Gemini returned no visible answer (finish reason: MALFORMED_FUNCTION_CALL)", StringComparison.OrdinalIgnoreCase))
        {
            return "Gemini could not produce a valid tool call. Retry the turn or choose another model.";
        }

        return string.IsNullOrWhiteSpace(message)
            ? "The provider request failed."
            : message;
    }

    /// <summary>
    /// Only text that names one of these endpoints is treated as a provider failure; anything else
    /// returns null and goes on to the HTML and first-line checks.
    /// </summary>
    private static string? TrySummariseProviderFailure(string raw)
    {
        // Known provider endpoint markers
        var hasKnownMarker =
            raw.Contains("CLIProxy", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("chat/completions", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("OpenAI /v1/responses", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Anthropic /v1/messages", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Gemini generateContent failed", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("Gemini streamGenerateContent failed", StringComparison.OrdinalIgnoreCase);

        if (!hasKnownMarker)
            return null;

        var firstLine = raw.Split('\n', 2)[0].Trim();
        var status = ExtractHttpStatus(firstLine);
        var detail = ExtractJsonErrorMessage(raw);

        // For "OpenAI /v1/responses failed: 429 {\"error\":{\"message\":\"Rate limit\"}}", this
        // gives "Provider request failed (429): Rate limit". Without a detail it ends with a
        // period.
        var prefix = status is not null ? $"Provider request failed ({status})" : "Provider request failed";
        if (!string.IsNullOrWhiteSpace(detail))
            return $"{prefix}: {detail}";

        return $"{prefix}.";
    }

    public static Exception CreateExecutorFailure(string context, object? data)
    {
        var payload = data?.ToString();
        var summary = Summarise(payload);
        // The context is kept only in the plain InvalidOperationException message. The usage-limit
        // exception carries the summary and the parsed quota status.
        var quotaStatus = ProviderUsageLimitTelemetry.FromSerializedFailure(payload);
        return quotaStatus is null
            ? new InvalidOperationException($"{context}: {summary}")
            : new ProviderUsageLimitException(summary, quotaStatus);
    }

    /// <summary>
    /// The search starts after the last "failed:" when present, otherwise over the whole line. It
    /// returns the first run of exactly three digits, so "1234" is skipped.
    /// </summary>
    private static string? ExtractHttpStatus(string value)
    {
        var colonIdx = value.LastIndexOf("failed:", StringComparison.OrdinalIgnoreCase);
        if (colonIdx >= 0)
            value = value[(colonIdx + "failed:".Length)..];

        for (var i = 0; i <= value.Length - 3; i++)
        {
            if (char.IsDigit(value[i]) && char.IsDigit(value[i + 1]) && char.IsDigit(value[i + 2]))
            {
                var before = i == 0 ? '\0' : value[i - 1];
                var after = (i + 3) < value.Length ? value[i + 3] : '\0';
                if (!char.IsDigit(before) && !char.IsDigit(after))
                    return value.Substring(i, 3);
            }
        }

        return null;
    }

    /// <summary>
    /// The span from the first '{' to the last '}' is parsed as one JSON document. When there are
    /// no braces or parsing fails, a plain text scan is used.
    /// </summary>
    private static string? ExtractJsonErrorMessage(string raw)
    {
        var jsonStart = raw.IndexOf('{');
        var jsonEnd = raw.LastIndexOf('}');
        if (jsonStart < 0 || jsonEnd <= jsonStart)
            return ExtractTruncatedJsonErrorMessage(raw);

        try
        {
            var payload = raw.Substring(jsonStart, jsonEnd - jsonStart + 1);
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;

            // A string "error" is returned as is. For an object, "message", "detail", "code" and
            // "type" are tried in that order; only string values count, so a numeric code is
            // skipped.
            if (root.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                    return error.GetString();
                if (error.ValueKind == JsonValueKind.Object)
                    return ReadJsonString(error, "message")
                           ?? ReadJsonString(error, "detail")
                           ?? ReadJsonString(error, "code")
                           ?? ReadJsonString(error, "type");
            }

            // If the error property gives nothing, the same keys are tried on the root object.
            return ReadJsonString(root, "message")
                   ?? ReadJsonString(root, "detail")
                   ?? ReadJsonString(root, "code")
                   ?? ReadJsonString(root, "type");
        }
        catch (JsonException)
        {
            return ExtractTruncatedJsonErrorMessage(raw);
        }
    }

    /// <summary>
    /// Finds a "message" key in text that is not valid JSON, such as a body cut off mid-stream.
    /// </summary>
    private static string? ExtractTruncatedJsonErrorMessage(string raw)
    {
        const string messageKey = "\"message\"";
        var key = raw.IndexOf(messageKey, StringComparison.OrdinalIgnoreCase);
        if (key < 0)
            return null;

        var colon = raw.IndexOf(':', key + messageKey.Length);
        if (colon < 0)
            return null;

        var firstQuote = raw.IndexOf('"', colon + 1);
        if (firstQuote < 0)
            return null;

        var valueStart = firstQuote + 1;
        var nextQuote = raw.IndexOfAny(['"', '\r', '\n'], valueStart);
        // The value counts as truncated when it ends at a line break or the end of the text
        // instead of a closing quote; such a value gets an ellipsis.
        var isTruncated = nextQuote < 0 || raw[nextQuote] != '"';
        var candidate = nextQuote < 0
            ? raw[valueStart..]
            : raw[valueStart..nextQuote];

        candidate = candidate.Trim();
        if (candidate.Length == 0)
            return null;

        // Values over 240 characters are cut to 240 and always end with an ellipsis.
        if (candidate.Length <= 240)
            return isTruncated ? $"{candidate}…" : candidate;

        return candidate[..240] + "…";
    }

    private static string? ReadJsonString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only the first 2000 characters from the HTML start are searched.
    /// </summary>
    private static string? ExtractHtmlStatusLine(string raw, int htmlIdx)
    {
        var htmlRegion = raw.AsSpan(htmlIdx, Math.Min(raw.Length - htmlIdx, 2000));
        // Look for <H1> or <TITLE> tag content
        ReadOnlySpan<string> startMarkers = ["<H1>", "<h1>", "<TITLE>", "<title>"];
        // Markers are matched exactly, in the order H1 then TITLE, so a heading is preferred over
        // the title and mixed-case tags are not found.
        foreach (var marker in startMarkers)
        {
            var idx = htmlRegion.IndexOf(marker.AsSpan());
            if (idx >= 0)
            {
                var afterTag = htmlRegion[(idx + marker.Length)..];
                var closing = afterTag.IndexOf('<');
                // Empty tag content is skipped, and trimmed text must be 1 to 199 characters;
                // otherwise the next marker is tried.
                if (closing > 0)
                {
                    var line = afterTag[..closing].ToString().Trim();
                    if (line.Length > 0 && line.Length < 200)
                        return line;
                }
            }
        }

        return null;
    }
}
