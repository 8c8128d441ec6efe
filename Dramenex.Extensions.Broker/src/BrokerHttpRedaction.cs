/*
 * Filters what a destination's response may carry into a workflow. RedactBody returns nothing in
 * "status" or "none" modes. Otherwise JSON is rewritten tree-wise, replacing secret-shaped strings
 * and this call's known credential values with "[redacted]". A non-JSON body, or JSON that fails
 * to parse, is either dropped whole if it holds secret material or has known values replaced and
 * is capped at 256,000 characters. KnownCredentialValues derives those exact values from the
 * secret through Authorization. SafeHeaders drops credential and cookie headers, plus any header
 * whose value looks secret or could inject headers.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Redaction and header filtering for the Broker. These helpers redact secret-shaped values and known
/// credential markers before a response is returned to the workflow.
/// </summary>
public static class BrokerHttpRedaction
{
    /// <summary>
    /// Checked before the shared forbidden-name rule, ignoring case.
    /// </summary>
    private static readonly HashSet<string> ForbiddenResponseHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "set-cookie",
        "set-cookie2",
        "authorization",
        "proxy-authorization",
        "www-authenticate",
        // Relaying cookies from the response headers would put a session into the output.
        "cookie",
        "cookie2",
    };

    /// <summary>
    /// Redacts a body when no call-specific value set is available. Generic secret *shapes* are still
    /// removed; known-value redaction is the other overload's job.
    /// </summary>
    public static string RedactBody(string body, string? responseMode) => RedactBody(body, responseMode, null);

    /// <summary>
    /// Known values are expanded once, and then the same list is used by both the JSON and the text
    /// paths.
    /// </summary>
    internal static string RedactBody(string body, string? responseMode, IEnumerable<string>? knownSecretValues)
    {
        // A null or empty body becomes "", whatever the mode.
        if (string.IsNullOrEmpty(body)) return "";

        // No response observation: nothing the destination said may reach the workflow.
        if (responseMode is "status" or "none") return "";

        // Redaction runs against exact credential values too, not just secret-shaped tokens.
        var knownValues = ExpandKnownSecretValues(knownSecretValues);

        // Trying to parse happens when json mode is set or when the body starts with { or [ after
        // whitespace. A parse failure falls through to the text path below.
        if (responseMode == "json" || LooksLikeJson(body))
        {
            // The JSON result is returned without the 256,000-character cap.
            if (TryRedactJson(body, knownValues, out var redacted)) return redacted;
        }

        // The whole body is replaced rather than just the matching part.
        if (SecretRedaction.ContainsSecretMaterial(body) || WorkflowVNextHttp.LooksLikeSecret(body)) return "[redacted]";

        // Replacement runs before truncation, so a cut cannot leave half of a known value behind
        // unmatched.
        var sanitized = ReplaceKnownValues(body, knownValues);
        return sanitized.Length > 256_000
            ? sanitized[..256_000]
            : sanitized;
    }

    /// <summary>
    /// The exact credential markers a response could carry: the secret itself and the Authorization value
    /// built from it. Returning these to the redactor stops a destination from echoing this invocation's
    /// credential back.
    /// </summary>
    internal static IReadOnlyList<string> KnownCredentialValues(string scheme, string secret)
    {
        // With an empty secret no values are produced; String.Replace would throw on an empty
        // search string.
        if (string.IsNullOrEmpty(secret)) return Array.Empty<string>();

        // For the basic scheme with secret "u:p", the set becomes "u:p", "Basic dTpw" and "dTpw".
        // For bearer "abc", it becomes "abc" and "Bearer abc", because the parameter duplicates
        // the secret and the set drops it.
        var values = new HashSet<string>(StringComparer.Ordinal) { secret };
        var authorization = Authorization(scheme, secret);
        if (authorization is not null)
        {
            values.Add(authorization.ToString());
            if (!string.IsNullOrEmpty(authorization.Parameter)) values.Add(authorization.Parameter);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Returns a new dictionary that ignores case and is never null, holding only headers that pass
    /// every filter.
    /// </summary>
    public static Dictionary<string, string> SafeHeaders(IReadOnlyDictionary<string, string>? headers)
    {
        var safe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (headers is null) return safe;
        foreach (var (name, value) in headers)
        {
            if (ForbiddenResponseHeaders.Contains(name)) continue;
            if (WorkflowVNextHttp.IsForbiddenHeaderName(name)) continue;
            if (WorkflowVNextHttp.LooksLikeSecret(value)) continue;
            if (SecretRedaction.ContainsSecretMaterial(value)) continue;
            if (WorkflowVNextHttp.HasHeaderInjection(value)) continue;
            safe[name] = value;
        }
        return safe;
    }

    // Builds the `Authorization` header value for the given scheme and secret.
    public static AuthenticationHeaderValue? Authorization(string scheme, string secret)
    {
        // The whole secret is encoded as UTF-8 and then Base64.
        if (string.Equals(scheme, "basic", StringComparison.OrdinalIgnoreCase))
        {
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)));
        }

        // The "header" scheme carries no Authorization value.
        if (string.Equals(scheme, "header", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Any other scheme, including an unrecognised one, sends the secret as a Bearer token.
        return new AuthenticationHeaderValue("Bearer", secret);
    }

    /// <summary>
    /// Only the first non-whitespace character is examined, which is why the parse can still fail.
    /// </summary>
    private static bool LooksLikeJson(string body)
    {
        var trimmed = body.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }

    /// <summary>
    /// Only JsonException is caught; any other exception propagates.
    /// </summary>
    private static bool TryRedactJson(string body, IReadOnlyList<string> knownValues, out string redacted)
    {
        redacted = "";
        try
        {
            using var document = JsonDocument.Parse(body);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                // The writer is disposed, and so flushed, before the stream is read.
                WriteRedacted(writer, document.RootElement, knownValues);
            }
            redacted = Encoding.UTF8.GetString(stream.ToArray());
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void WriteRedacted(Utf8JsonWriter writer, JsonElement element, IReadOnlyList<string> knownValues)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    // Property names get known-value replacement but no secret-shape check.
                    var propertyName = ReplaceKnownValues(property.Name, knownValues);
                    writer.WritePropertyName(propertyName);
                    // A forbidden error field has its value replaced whatever its kind, so an
                    // object or number there becomes the string "[redacted]".
                    if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name)
                        || (property.Value.ValueKind == JsonValueKind.String
                            && (WorkflowVNextHttp.LooksLikeSecret(property.Value.GetString())
                                || SecretRedaction.ContainsSecretMaterial(property.Value.GetString()))))
                    {
                        writer.WriteStringValue("[redacted]");
                    }
                    else
                    {
                        WriteRedacted(writer, property.Value, knownValues);
                    }
                }
                writer.WriteEndObject();
                return;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var value in element.EnumerateArray())
                {
                    WriteRedacted(writer, value, knownValues);
                }
                writer.WriteEndArray();
                return;
            case JsonValueKind.String:
                var text = element.GetString() ?? "";
                if (WorkflowVNextHttp.LooksLikeSecret(text) || SecretRedaction.ContainsSecretMaterial(text))
                {
                    writer.WriteStringValue("[redacted]");
                }
                else
                {
                    writer.WriteStringValue(ReplaceKnownValues(text, knownValues));
                }
                return;
            default:
                // Numbers, booleans and null are copied verbatim, so known-value replacement never
                // touches them.
                element.WriteTo(writer);
                return;
        }
    }

    private static string[] ExpandKnownSecretValues(IEnumerable<string>? values)
    {
        if (values is null) return Array.Empty<string>();

        var expanded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value)) continue;
            expanded.Add(value);

            // Adds the JSON-escaped form, so a value that has to be escaped is also caught in
            // unparsed JSON text. For example, a"b is also matched as a\"b.
            var escaped = JsonSerializer.Serialize(value);
            if (escaped.Length > 2) expanded.Add(escaped[1..^1]);
        }

        // Longest first, so "Bearer abc" is replaced whole before "abc" could turn it into "Bearer
        // [redacted]".
        return expanded.OrderByDescending(value => value.Length).ToArray();
    }

    private static string ReplaceKnownValues(string value, IReadOnlyList<string> knownValues)
    {
        foreach (var secret in knownValues)
        {
            // Matching is ordinal and case-sensitive, and every occurrence is replaced.
            value = value.Replace(secret, "[redacted]", StringComparison.Ordinal);
        }
        return value;
    }
}
