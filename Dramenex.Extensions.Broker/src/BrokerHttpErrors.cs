using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Failure classification that yields the stable broker error code, its error payload and its outcome.
/// </summary>
public static class BrokerHttpErrors
{
    /// <summary>
    /// A status from 100 to 599 hands the whole payload to the shared mapping, and code is ignored.
    /// A status outside that range, such as 0 or 600, is classified by code and still written as
    /// httpStatus.
    /// </summary>
    public static string ToJson(string code, int? httpStatus = null, long? retryAfter = null, string? message = null, string? source = null)
    {
        // An HTTP status is classified by the shared status mapping.
        if (httpStatus is >= 100 and <= 599)
        {
            return WorkflowVNextOutcomes.MapHttpStatus(
                httpStatus.Value, message, retryAfter: retryAfter, source: source ?? "provider").Error.GetRawText();
        }

        // Classification uses the raw code. Only the written "code" field is sanitized.
        var (category, retryable, defaultSource, _) = Classify(code);
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read below.
        // Otherwise the buffered JSON would be missing.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("category", category);
            writer.WriteString("code", WorkflowVNextOutcomes.SanitizeErrorCode(code));
            writer.WriteBoolean("retryable", retryable);
            writer.WriteString("source", source ?? defaultSource);
            writer.WriteString("redaction", "none-required");
            if (httpStatus.HasValue) writer.WriteNumber("httpStatus", httpStatus.Value);
            if (retryAfter.HasValue) writer.WriteNumber("retryAfter", retryAfter.Value);
            if (WorkflowVNextOutcomes.SanitizeErrorMessage(message) is { } safe) writer.WriteString("message", safe);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Uses the same precedence as ToJson: a status from 100 to 599 overrides the code.
    /// </summary>
    public static string OutcomeFor(string code, int? httpStatus = null)
    {
        // An HTTP status is classified by the shared status mapping.
        if (httpStatus is >= 100 and <= 599)
        {
            return WorkflowVNextOutcomes.MapHttpStatus(httpStatus.Value).Outcome;
        }

        return Classify(code).Outcome;
    }

    /// <summary>
    /// Returns an absolute Unix-milliseconds deadline, or null. A usable Retry-After takes
    /// precedence over the reset header. A negative seconds value or a past date falls through to
    /// the reset header.
    /// </summary>
    public static long? ParseRetryAfter(string? retryAfter, string? rateLimitReset, TimeProvider clock)
    {
        var now = clock.GetUtcNow();
        if (!string.IsNullOrWhiteSpace(retryAfter))
        {
            // RFC 7231: seconds or an HTTP-date.
            if (int.TryParse(retryAfter, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
            {
                // For example, now = 1,700,000,000,000 ms and "120" give 1,700,000,120,000.
                return now.AddSeconds(seconds).ToUnixTimeMilliseconds();
            }
            if (DateTimeOffset.TryParse(retryAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when) && when > now)
            {
                return when.ToUnixTimeMilliseconds();
            }
        }

        // The de-facto X-RateLimit-Reset across GitHub, GitLab, Bitbucket and AWS: epoch seconds, with
        // some services sending milliseconds.
        if (!string.IsNullOrWhiteSpace(rateLimitReset) && long.TryParse(rateLimitReset, NumberStyles.Integer, CultureInfo.InvariantCulture, out var reset))
        {
            // Values above 1e12 are already milliseconds. Values above 1e9 are epoch seconds, so
            // 1,700,000,000 becomes 1,700,000,000,000. Values from 0 up to exactly 1,000,000,000
            // count as relative seconds, so "60" means now + 60,000 ms. A negative value gives
            // null.
            if (reset > 1_000_000_000_000L) return reset;
            if (reset > 1_000_000_000L) return reset * 1000;
            // A small header value is a *relative* number of seconds, not an epoch; reading it as an
            // epoch would place the deadline in 1970 and never backpressure.
            if (reset >= 0) return now.AddSeconds(reset).ToUnixTimeMilliseconds();
        }

        return null;
    }

    /// <summary>
    /// Code → (category, retryable, default source, outcome).
    /// </summary>
    private static (string Category, bool Retryable, string Source, string Outcome) Classify(string code) => code switch
    {
        "cancelled" => ("cancelled", false, "runtime", "cancelled"),
        "timeout" => ("timeout", true, "runtime", "timed-out"),
        "network" => ("network", true, "provider", "failed"),
        "rate_limited" => ("rate-limit", true, "provider", "failed"),
        "payload_too_large" or "quota_exceeded" => ("validation", false, "runtime", "failed"),
        "schema_invalid" => ("validation", false, "node", "failed"),
        "header_injection" => ("validation", false, "policy", "failed"),
        "idempotency_required" => ("validation", false, "node", "failed"),
        "rebinding" or "private_target" or "wildcard" or "redirect" or "tls" or "credential_forwarding" => ("denied", false, "policy", "denied"),
        "scope_mismatch" or "missing_grant" or "missing_declaration" or "missing_calling_application" or "forged_identity" => ("denied", false, "policy", "denied"),
        _ => ("denied", false, "policy", "denied"),
    };
}
