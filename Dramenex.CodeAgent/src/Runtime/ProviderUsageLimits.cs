/*
 * Builds a ProviderUsageLimitStatus from a provider HTTP response, or from the text of a
 * serialized failure. The status records rate-limit headers, Retry-After and the JSON error
 * envelope, and it can be attached to chat responses and read back later. FromOpenAi and
 * FromAnthropic pass per-bucket header maps to FromRateLimitHeaders. FromGemini reads Google's
 * error envelope, including its RetryInfo and QuotaFailure details. Attach stores the record under
 * one AdditionalProperties key, and TryGetStatus reads that key back. ProviderUsageLimitException
 * carries the record, and its Find method walks exception chains to recover it. No state is shared
 * between calls, and every number and date is parsed culture-invariantly.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Wire;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Carries provider rate-limit telemetry from a model adapter to its consumers.
/// </summary>
/// <remarks>
/// The value rides <see cref="ChatResponse.AdditionalProperties"/> as a live
/// <see cref="ProviderUsageLimitStatus"/> object. Adapter input is untrusted,
/// so parsing here uses culture-invariant conversions and malformed input
/// returns null rather than throwing through the adapter.
/// </remarks>
public static partial class ProviderUsageLimitTelemetry
{
    /// <summary>
    /// Attach writes this key and TryGetStatus reads it, so the two must agree; a second Attach on
    /// the same response overwrites the earlier value.
    /// </summary>
    internal const string AdditionalPropertiesKey = "dramenex.providerUsageLimitStatus";

    /// <summary>No-op when <paramref name="status"/> is null, so adapters can attach unconditionally.</summary>
    public static void Attach(ChatResponse response, ProviderUsageLimitStatus? status)
    {
        if (status is null)
        {
            return;
        }

        (response.AdditionalProperties ??= new AdditionalPropertiesDictionary())[AdditionalPropertiesKey] = status;
    }

    /// <summary>
    /// This is the streaming counterpart of the ChatResponse overload; a null status leaves a null
    /// AdditionalProperties uncreated.
    /// </summary>
    public static void Attach(ChatResponseUpdate update, ProviderUsageLimitStatus? status)
    {
        if (status is null)
        {
            return;
        }

        (update.AdditionalProperties ??= new AdditionalPropertiesDictionary())[AdditionalPropertiesKey] = status;
    }

    /// <summary>
    /// The result is null when there is no dictionary, no entry under the key, or an entry of an
    /// unexpected type.
    /// </summary>
    public static ProviderUsageLimitStatus? GetProviderUsageLimitStatus(this ChatResponse response)
        => TryGetStatus(response.AdditionalProperties);

    public static ProviderUsageLimitStatus? GetProviderUsageLimitStatus(this ChatResponseUpdate update)
        => TryGetStatus(update.AdditionalProperties);

    /// <summary>
    /// Parses OpenAI-family rate-limit headers (<c>x-ratelimit-*</c>, the reset
    /// fields are duration strings like <c>7h12m3s</c>) plus a standard
    /// <c>Retry-After</c> header, then the body's own error envelope if any.
    /// Returns null when the response carries no diagnostic signal at all.
    /// </summary>
    public static ProviderUsageLimitStatus? FromOpenAi(HttpResponseMessage response, string? body = null)
        => FromRateLimitHeaders(
            "openai",
            response,
            [
                new HeaderMap("requests", "x-ratelimit-limit-requests", "x-ratelimit-remaining-requests", "x-ratelimit-reset-requests"),
                new HeaderMap("tokens", "x-ratelimit-limit-tokens", "x-ratelimit-remaining-tokens", "x-ratelimit-reset-tokens")
            ],
            body);

    /// <summary>
    /// Parses Anthropic <c>anthropic-ratelimit-*</c> headers. Anthropic reset
    /// values are RFC 3339 timestamps; malformed input is dropped, never thrown.
    /// </summary>
    public static ProviderUsageLimitStatus? FromAnthropic(HttpResponseMessage response, string? body = null)
        => FromRateLimitHeaders(
            "anthropic",
            response,
            [
                new HeaderMap("requests", "anthropic-ratelimit-requests-limit", "anthropic-ratelimit-requests-remaining", "anthropic-ratelimit-requests-reset"),
                new HeaderMap("tokens", "anthropic-ratelimit-tokens-limit", "anthropic-ratelimit-tokens-remaining", "anthropic-ratelimit-tokens-reset"),
                new HeaderMap("input_tokens", "anthropic-ratelimit-input-tokens-limit", "anthropic-ratelimit-input-tokens-remaining", "anthropic-ratelimit-input-tokens-reset"),
                new HeaderMap("output_tokens", "anthropic-ratelimit-output-tokens-limit", "anthropic-ratelimit-output-tokens-remaining", "anthropic-ratelimit-output-tokens-reset")
            ],
            body);

    /// <summary>
    /// Parses Google's structured error envelope (<c>error</c> object with
    /// <c>status</c>/<c>details</c>), including <c>google.rpc.RetryInfo</c>
    /// retry delays and <c>google.rpc.QuotaFailure</c> quota violations.
    /// </summary>
    public static ProviderUsageLimitStatus? FromGemini(HttpResponseMessage response, string? body = null)
    {
        // The header delay is read before the body so that every early return below can still
        // report it.
        TimeSpan? retryAfter = ParseRetryAfter(response.Headers);
        // This base record holds only the HTTP status, the header delay and the capture time; the
        // error fields are filled in later with a `with` expression.
        var status = new ProviderUsageLimitStatus(
            "gemini",
            (int)response.StatusCode,
            null,
            null,
            null,
            retryAfter,
            null,
            null,
            DateTimeOffset.UtcNow);

        // With no body, a status is returned only when Retry-After was present; for example, a 429
        // with an empty body and no Retry-After yields null.
        if (string.IsNullOrWhiteSpace(body))
        {
            return retryAfter.HasValue ? status : null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // Only a root object whose `error` property is itself an object is inspected; any
            // other JSON shape falls back like a missing body.
            if (!document.RootElement.TryGetProperty("error", out JsonElement error) || error.ValueKind != JsonValueKind.Object)
            {
                return retryAfter.HasValue ? status : null;
            }

            string? errorStatus = ReadString(error, "status");
            // Either signal is enough: an envelope status of RESOURCE_EXHAUSTED in any letter
            // case, or HTTP 429. A 400 response with INVALID_ARGUMENT is not treated as rate
            // limited.
            bool looksRateLimited = string.Equals(errorStatus, "RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase)
                || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests;
            if (!looksRateLimited)
            {
                // Not a limit/quota error; do not attach misleading telemetry.
                return retryAfter.HasValue ? status : null;
            }

            // The header delay takes precedence, because `??=` below fills in a RetryInfo delay
            // only when no header delay exists. After that, only the first parseable retryDelay is
            // used.
            TimeSpan? envelopeRetryAfter = retryAfter;
            var violations = new List<ProviderQuotaViolation>();
            if (error.TryGetProperty("details", out JsonElement details) && details.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement detail in details.EnumerateArray())
                {
                    string type = ReadString(detail, "@type") ?? string.Empty;
                    // Both full type URLs ending in /google.rpc.RetryInfo and any name ending in
                    // .RetryInfo are accepted.
                    if (type.EndsWith("/google.rpc.RetryInfo", StringComparison.Ordinal) || type.EndsWith(".RetryInfo", StringComparison.Ordinal))
                    {
                        envelopeRetryAfter ??= ParseDuration(ReadString(detail, "retryDelay"));
                    }
                    else if (type.EndsWith("/google.rpc.QuotaFailure", StringComparison.Ordinal) || type.EndsWith(".QuotaFailure", StringComparison.Ordinal))
                    {
                        AddQuotaViolations(detail, violations);
                    }
                }
            }

            // The code is read here only as an integer, unlike in ParseGenericError. An empty
            // violations list is stored as null.
            return status with
            {
                ErrorCode = ReadInt(error, "code")?.ToString(CultureInfo.InvariantCulture),
                ErrorStatus = errorStatus,
                ErrorMessage = ReadString(error, "message"),
                RetryAfter = envelopeRetryAfter,
                QuotaViolations = violations.Count == 0 ? null : violations
            };
        }
        catch (JsonException)
        {
            // JSON that fails to parse is handled the same way as a missing body.
            return retryAfter.HasValue ? status : null;
        }
    }

    /// <summary>
    /// Creates a <see cref="ProviderUsageLimitException"/> carrying the given status.
    /// </summary>
    public static ProviderUsageLimitException Exception(string message, ProviderUsageLimitStatus status)
        => new(message, status);

    /// <summary>
    /// Best-effort recovery of a status from the text of a stringified
    /// exception that the typed exception chain cannot reach.
    /// </summary>
    /// <remarks>
    /// Gates on the serialized <c>ProviderUsageLimitException</c> type name
    /// plus provider text.
    /// </remarks>
    public static ProviderUsageLimitStatus? FromSerializedFailure(string? raw)
    {
        // Both the exception type name (ordinal, case-sensitive) and a provider marker are
        // required before any parsing happens.
        if (string.IsNullOrWhiteSpace(raw) || !raw.Contains("ProviderUsageLimitException", StringComparison.Ordinal))
        {
            return null;
        }

        // The checks run in order, so text that mentions both Anthropic and OpenAI resolves to
        // "anthropic"; CLIProxy and chat/completions also map to "openai".
        string? provider = raw.Contains("Anthropic", StringComparison.OrdinalIgnoreCase) ? "anthropic"
            : raw.Contains("Gemini", StringComparison.OrdinalIgnoreCase) ? "gemini"
            : raw.Contains("OpenAI", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("CLIProxy", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("chat/completions", StringComparison.OrdinalIgnoreCase) ? "openai"
            : null;
        if (provider is null)
        {
            return null;
        }

        int? httpStatus = null;
        // The status code is the three-digit number after "failed:", so "request failed: 429 Too
        // Many Requests" yields 429.
        Match statusMatch = SerializedHttpStatusRegex().Match(raw);
        if (statusMatch.Success && int.TryParse(statusMatch.Groups["status"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedStatus))
        {
            httpStatus = parsedStatus;
        }

        // When the embedded error object is valid JSON, reuse its code,
        // status/type and message.
        int objectStart = raw.IndexOf('{');
        // The candidate JSON spans from the first '{' to the last '}'. When that slice is not
        // valid JSON, ParseGenericError returns all nulls and only the HTTP status can survive.
        int objectEnd = raw.LastIndexOf('}');
        (string? errorCode, string? errorType, string? errorMessage) = ParseGenericError(
            objectStart >= 0 && objectEnd > objectStart ? raw[objectStart..(objectEnd + 1)] : null);

        // A provider name alone is not enough; at least the status code or one error field must be
        // recovered.
        if (httpStatus is null && errorCode is null && errorType is null && errorMessage is null)
        {
            return null;
        }

        // Retry delay, limit signals and quota violations cannot be recovered from text, so they
        // are always null here.
        return new ProviderUsageLimitStatus(
            provider,
            httpStatus,
            errorCode,
            errorType,
            errorMessage,
            null,
            null,
            null,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// OpenAI and Anthropic share this method; each header map becomes one ProviderLimitSignal when
    /// any of its three headers yields a value.
    /// </summary>
    private static ProviderUsageLimitStatus? FromRateLimitHeaders(
        string provider,
        HttpResponseMessage response,
        IReadOnlyList<HeaderMap> maps,
        string? body)
    {
        var signals = new List<ProviderLimitSignal>();
        foreach (HeaderMap map in maps)
        {
            long? limit = ReadLong(response.Headers, map.LimitHeader);
            long? remaining = ReadLong(response.Headers, map.RemainingHeader);
            string? reset = ReadHeader(response.Headers, map.ResetHeader);
            // The reset value is tried as a duration first, so "7h12m3s" becomes 7:12:03 and "1.5"
            // becomes 1.5 seconds.
            TimeSpan? resetAfter = ParseDuration(reset);

            // An RFC 3339 reset (Anthropic) is an absolute timestamp, not a
            // duration; keep it only when the duration parse yields nothing.
            DateTimeOffset? resetAt = resetAfter is null ? ParseDateTime(reset) : null;

            // A bucket whose headers are all missing or unparseable is left out rather than
            // recorded as empty.
            if (limit.HasValue || remaining.HasValue || resetAfter.HasValue || resetAt.HasValue)
            {
                signals.Add(new ProviderLimitSignal(map.Name, limit, remaining, resetAfter, resetAt));
            }
        }

        TimeSpan? retryAfter = ParseRetryAfter(response.Headers);
        // With no signals, no delay and no body, nothing is worth reporting, so the JSON parse is
        // skipped.
        if (signals.Count == 0 && retryAfter is null && string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        (string? errorCode, string? errorType, string? errorMessage) = ParseGenericError(body);
        // A body without a usable `error` object, and no other signal, still yields null.
        if (signals.Count == 0 && retryAfter is null && errorCode is null && errorType is null && errorMessage is null)
        {
            return null;
        }

        // The HTTP status is always recorded; quota violations exist only for Gemini, so they are
        // null here.
        return new ProviderUsageLimitStatus(
            provider,
            (int)response.StatusCode,
            errorCode,
            errorType,
            errorMessage,
            retryAfter,
            signals.Count == 0 ? null : signals,
            null,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Either the live record or a JsonElement form, which is deserialized, is returned; any other
    /// value type gives null.
    /// </summary>
    private static ProviderUsageLimitStatus? TryGetStatus(IReadOnlyDictionary<string, object?>? properties)
    {
        if (properties is null || !properties.TryGetValue(AdditionalPropertiesKey, out object? value))
        {
            return null;
        }

        return value switch
        {
            ProviderUsageLimitStatus status => status,
            JsonElement element => element.Deserialize<ProviderUsageLimitStatus>(),
            _ => null
        };
    }

    /// <summary>
    /// Each element of the `violations` array becomes one entry, with missing fields left null; a
    /// missing or non-array `violations` adds nothing.
    /// </summary>
    private static void AddQuotaViolations(JsonElement detail, List<ProviderQuotaViolation> violations)
    {
        if (!detail.TryGetProperty("violations", out JsonElement values) || values.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement violation in values.EnumerateArray())
        {
            violations.Add(new ProviderQuotaViolation(
                Subject: ReadString(violation, "subject"),
                Description: ReadString(violation, "description"),
                Metric: ReadString(violation, "quotaMetric"),
                Id: ReadString(violation, "quotaId"),
                Value: ReadString(violation, "quotaValue"),
                Dimensions: ReadStringMap(violation, "quotaDimensions")));
        }
    }

    /// <summary>
    /// Returns the code (string or integer), the status falling back to type, and the message. For
    /// example, {"error":{"code":429,"type":"rate_limit_error"}} gives ("429", "rate_limit_error",
    /// null).
    /// </summary>
    private static (string? Code, string? Type, string? Message) ParseGenericError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return default;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("error", out JsonElement error) || error.ValueKind != JsonValueKind.Object)
            {
                return default;
            }

            string? code = ReadString(error, "code") ?? ReadInt(error, "code")?.ToString(CultureInfo.InvariantCulture);
            return (code, ReadString(error, "status") ?? ReadString(error, "type"), ReadString(error, "message"));
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Returns the delay in Retry-After as a TimeSpan, or null when the header is absent or
    /// unreadable.
    /// </summary>
    private static TimeSpan? ParseRetryAfter(System.Net.Http.Headers.HttpHeaders headers)
    {
        string? raw = ReadHeader(headers, "retry-after");
        if (raw is null)
        {
            return null;
        }

        // RFC 7231 says delta-seconds (a plain decimal integer) or an HTTP-date.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds) && seconds >= 0)
        {
            return TimeSpan.FromSeconds(seconds);
        }

        // A date without an offset is taken as UTC, and a date already past gives zero rather than
        // a negative delay.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date))
        {
            TimeSpan delay = date - DateTimeOffset.UtcNow;
            return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        }

        // The last fallback handles non-standard values such as "30s" or "1m30s", and also
        // negative integers that the check above rejected.
        return ParseDuration(raw);
    }

    /// <summary>
    /// Parses provider duration strings: a plain number (seconds), a
    /// <see cref="TimeSpan"/> literal, or the unit-suffixed form Google uses
    /// (<c>7h12m3.5s</c>, also <c>ms</c>/<c>us</c>/<c>d</c>).
    /// </summary>
    private static TimeSpan? ParseDuration(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        raw = raw.Trim();
        // A bare number counts as seconds, fractions included, so "1.5" gives 1.5 seconds.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double bareSeconds))
        {
            return TimeSpan.FromSeconds(bareSeconds);
        }

        // A TimeSpan literal such as "00:01:30" gives 90 seconds. Unit-suffixed text fails both
        // parses and reaches the regex.
        if (TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out TimeSpan literal))
        {
            return literal;
        }

        // Text between the matched tokens is ignored. "7h12m3.5s" adds up to 7 h + 12 min + 3.5 s,
        // and "500ms" is 500 ms, because ms is tried before m.
        MatchCollection tokens = DurationTokenRegex().Matches(raw);
        if (tokens.Count == 0)
        {
            return null;
        }

        TimeSpan total = TimeSpan.Zero;
        foreach (Match token in tokens)
        {
            if (!double.TryParse(token.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                continue;
            }

            total += token.Groups["unit"].Value switch
            {
                "d" => TimeSpan.FromDays(value),
                "h" => TimeSpan.FromHours(value),
                "m" => TimeSpan.FromMinutes(value),
                "s" => TimeSpan.FromSeconds(value),
                "ms" => TimeSpan.FromMilliseconds(value),
                "us" => TimeSpan.FromMilliseconds(value / 1000d),
                _ => TimeSpan.Zero
            };
        }

        // A zero total gives null, so "0s" and "0" from the regex path count as no duration.
        return total == TimeSpan.Zero ? null : total;
    }

    /// <summary>
    /// This is used for absolute reset times such as Anthropic's RFC 3339 values, once duration
    /// parsing has failed.
    /// </summary>
    private static DateTimeOffset? ParseDateTime(string? raw)
        => DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value
            : null;

    /// <summary>
    /// Only the first value of a repeated header is used; a missing header gives null.
    /// </summary>
    private static string? ReadHeader(System.Net.Http.Headers.HttpHeaders headers, string name)
        => headers.TryGetValues(name, out IEnumerable<string>? values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// A missing header or a non-integer value gives null.
    /// </summary>
    private static long? ReadLong(System.Net.Http.Headers.HttpHeaders headers, string name)
        => long.TryParse(ReadHeader(headers, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? value
            : null;

    /// <summary>
    /// Non-string JSON kinds give null, which is why ParseGenericError falls back to ReadInt for
    /// numeric codes.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Numbers outside the Int32 range, and fractional numbers, give null.
    /// </summary>
    private static int? ReadInt(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.TryGetInt32(out int number) ? number : null;

    /// <summary>
    /// Only string-valued members are kept, keyed by ordinal comparison; an object with none gives
    /// null, not an empty map.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ReadStringMap(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() is { } text)
            {
                result[property.Name] = text;
            }
        }

        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Holds the bucket name that goes into ProviderLimitSignal and the limit, remaining and reset
    /// header names for that bucket.
    /// </summary>
    private sealed record HeaderMap(string Name, string LimitHeader, string RemainingHeader, string ResetHeader);

    /// <summary>Unit-suffixed duration tokens.</summary>
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)(?<unit>ms|us|d|h|m|s)", RegexOptions.CultureInvariant)]
    private static partial Regex DurationTokenRegex();

    /// <summary>
    /// Matches "failed:" in any letter case, optional whitespace, then exactly three digits
    /// followed by a word boundary.
    /// </summary>
    [GeneratedRegex(@"failed:\s*(?<status>\d{3})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SerializedHttpStatusRegex();
}

/// <summary>
/// Typed carrier for provider rate-limit telemetry, exposed through
/// <see cref="Status"/>.
/// </summary>
public sealed class ProviderUsageLimitException : InvalidOperationException
{
    public ProviderUsageLimitException(string message, ProviderUsageLimitStatus status, Exception? innerException = null)
        : base(message, innerException)
    {
        Status = status;
    }

    public ProviderUsageLimitStatus Status { get; }

    /// <summary>Returns the nearest status along an exception's inner-exception chain.</summary>
    public static ProviderUsageLimitStatus? Find(Exception? exception)
    {
        // Walks the InnerException chain. At each AggregateException it first searches every inner
        // exception depth-first, in order, and the first status found wins.
        while (exception is not null)
        {
            if (exception is ProviderUsageLimitException limited && limited.Status is not null)
            {
                return limited.Status;
            }

            if (exception is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    if (Find(inner) is { } found)
                    {
                        return found;
                    }
                }
            }

            exception = exception.InnerException;
        }

        return null;
    }
}
