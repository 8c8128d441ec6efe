/*
 * Checks an http-request workflow node given as JSON and appends error diagnostics instead of
 * throwing, so one pass reports every problem it finds. ValidateNode reads each optional property
 * and hands it to a private checker for url, string maps, headers, auth, accepted status, limits
 * and idempotency. Absent properties are not checked. Each diagnostic path extends the caller's
 * path with a slash and the property name. The method value feeds the later body and idempotency
 * rules. Secret detection is shared by all checkers and partly defers to
 * WorkflowVNextOutcomes.SanitizeErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Http-request node validation, the forbidden-header deny-list and the header-injection
/// and secret-material helpers used by that validation.
/// </summary>
public static class WorkflowVNextHttp
{
    /// <summary>
    /// Compared ordinally, so method names are case-sensitive: "get" is reported as unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> Methods = new HashSet<string>(new[] { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> ResponseModes = new HashSet<string>(new[] { "json", "text", "status", "none" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> IdempotencyPolicies = new HashSet<string>(new[] { "none", "optional", "required", "forbidden" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> AuthSchemes = new HashSet<string>(new[] { "bearer", "header", "basic" }, StringComparer.Ordinal);

    /// <summary>Reserved framing, proxy, cookie and identity headers.</summary>
    public static readonly IReadOnlySet<string> ForbiddenHeaderNames = new HashSet<string>(new[]
    {
        "host", "content-length", "transfer-encoding", "connection", "keep-alive", "upgrade", "te", "trailer",
        "proxy-authorization", "proxy-authenticate", "proxy-connection",
        "cookie", "cookie2", "set-cookie", "authorization",
        "x-forwarded-for", "x-forwarded-host", "x-forwarded-proto", "forwarded",
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When method is absent or not a string, StringProp yields null. The method check is then
    /// skipped, and the GET/HEAD rules for body and idempotency never fire.
    /// </summary>
    public static void ValidateNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var method = StringProp(node, "method");
        if (method is not null && !Methods.Contains(method))
            diagnostics.Add(Error("unknown_http_method", "http-request method must be GET, POST, PUT, PATCH, DELETE, or HEAD.", path + "/method"));

        var url = StringProp(node, "url");
        if (url is not null) ValidateUrl(url, path + "/url", diagnostics);

        if (node.TryGetProperty("query", out var query)) ValidateStringMap(query, path + "/query", diagnostics, allowAuthorization: false);
        if (node.TryGetProperty("headers", out var headers)) ValidateHeaders(headers, path + "/headers", diagnostics);
        if (node.TryGetProperty("urlVariables", out var urlVariables)) ValidateStringMap(urlVariables, path + "/urlVariables", diagnostics, allowAuthorization: false);

        // A body that is not a string is not inspected. A GET body made only of whitespace passes
        // the body rule.
        if (node.TryGetProperty("body", out var bodyElement) && bodyElement.ValueKind == JsonValueKind.String)
        {
            var body = bodyElement.GetString()!;
            if (LooksLikeSecret(body)) diagnostics.Add(Error("secret_in_http", "HTTP body cannot contain secret material. Use auth.handle.", path + "/body"));
            if ((method == "GET" || method == "HEAD") && !string.IsNullOrWhiteSpace(body))
                diagnostics.Add(Error("http_body_not_allowed", "GET and HEAD requests cannot carry a body.", path + "/body"));
        }

        if (node.TryGetProperty("auth", out var auth)) ValidateAuth(auth, path + "/auth", diagnostics);

        if (node.TryGetProperty("acceptedStatus", out var accepted)) ValidateAcceptedStatus(accepted, path + "/acceptedStatus", diagnostics);

        if (node.TryGetProperty("timeoutMs", out var timeout))
        {
            // TryGetInt32 fails on fractions and values beyond int range, so 1.5 is rejected like
            // 0 or 120001, while 1 and 120000 pass.
            var valid = timeout.ValueKind == JsonValueKind.Number && timeout.TryGetInt32(out var millis) && millis >= 1 && millis <= 120000;
            if (!valid) diagnostics.Add(Error("invalid_http_timeout", "timeoutMs must be between 1 and 120000.", path + "/timeoutMs"));
        }

        var responseMode = StringProp(node, "responseMode");
        if (responseMode is not null && !ResponseModes.Contains(responseMode))
            diagnostics.Add(Error("unknown_http_response_mode", "responseMode must be json, text, status, or none.", path + "/responseMode"));

        // A limits value that is not an object is ignored without a diagnostic.
        if (node.TryGetProperty("limits", out var limits) && limits.ValueKind == JsonValueKind.Object)
        {
            ValidateLimit(limits, "maxResponseBytes", path + "/limits/maxResponseBytes", diagnostics);
            ValidateLimit(limits, "maxDecompressedBytes", path + "/limits/maxDecompressedBytes", diagnostics);
        }

        if (node.TryGetProperty("idempotency", out var idempotency)) ValidateIdempotency(idempotency, method, path + "/idempotency", diagnostics);
    }

    /// <summary>
    /// Trims before the case-insensitive lookup, so " Cookie " counts as forbidden; null or blank
    /// names never do.
    /// </summary>
    public static bool IsForbiddenHeaderName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && ForbiddenHeaderNames.Contains(name.Trim());

    /// <summary>CR, LF or NUL header or path injection.</summary>
    public static bool HasHeaderInjection(string? value) => !string.IsNullOrEmpty(value) && value.IndexOfAny(['\r', '\n', '\0']) >= 0;

    /// <summary>Coarse controlled-secret tripwire: contract-level debug/persistence code must never carry secrets.</summary>
    public static bool LooksLikeSecret(string? value)
    {
        // Blank input is never treated as a secret.
        if (string.IsNullOrWhiteSpace(value)) return false;
        // These are plain substring tests, so any value containing "sk-", such as "risk-level",
        // matches as well as real keys and PEM blocks; "pat_" ignores case.
        if (value.Contains("sk-", StringComparison.Ordinal) || value.Contains("pat_", StringComparison.OrdinalIgnoreCase) || value.Contains("-----BEGIN", StringComparison.Ordinal))
            return true;
        // Long opaque tokens share the sanitizer's bearer/hash shape.
        return value.Length <= 1024 && WorkflowVNextOutcomes.SanitizeErrorMessage(value) == "[redacted]";
    }

    /// <summary>
    /// A header name must start with a letter or digit and continue with letters, digits or
    /// hyphens: "X-Trace" passes, "X_Trace" and "-X" fail.
    /// </summary>
    private static readonly Regex HeaderName = new("^[A-Za-z0-9][A-Za-z0-9-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Handles may also use dots, underscores and colons, e.g. "vault:api.key-1", but no spaces or
    /// slashes.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static void ValidateUrl(string url, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!url.StartsWith("https://", StringComparison.Ordinal))
        {
            diagnostics.Add(Error("invalid_http_url", "http-request url must be an https URL template.", path));
            return;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            diagnostics.Add(Error("invalid_http_url", "http-request url must be an absolute https URL template.", path));
            return;
        }
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add(Error("invalid_http_url", "http-request url must use https.", path));
            return;
        }
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            diagnostics.Add(Error("http_userinfo_forbidden", "URL userinfo cannot carry credentials.", path));
            return;
        }
        // IdnHost gives the ASCII form of international names. Trimming the trailing dot makes
        // "localhost." match the localhost rule.
        var host = uri.IdnHost.TrimEnd('.');
        if (string.IsNullOrWhiteSpace(host)
            || IPAddress.TryParse(host, out _)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)
            || host.Equals("metadata.google.internal", StringComparison.OrdinalIgnoreCase)
            || host.Equals("host.docker.internal", StringComparison.OrdinalIgnoreCase))
        {
            diagnostics.Add(Error("http_private_url", "HTTP nodes cannot target loopback, link-local, metadata, or IP literals.", path));
        }
    }

    /// <summary>
    /// A single header can gather several diagnostics, for instance a bad name plus a forbidden
    /// name.
    /// </summary>
    private static void ValidateHeaders(JsonElement headers, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (headers.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_http_headers", "headers must be an object of string values.", path));
            return;
        }
        var count = 0;
        foreach (var header in headers.EnumerateObject())
        {
            count++;
            // The 33rd header adds one limit error and ends the loop, so headers after the 32nd
            // are not validated.
            if (count > 32)
            {
                diagnostics.Add(Error("http_header_limit", "HTTP nodes allow at most 32 headers.", path));
                break;
            }
            if (!HeaderName.IsMatch(header.Name))
                diagnostics.Add(Error("invalid_http_header_name", $"Header name '{header.Name}' is not allowed.", path + "/" + header.Name));
            if (IsForbiddenHeaderName(header.Name))
                diagnostics.Add(Error("forbidden_http_header", $"Header '{header.Name}' cannot be set by the graph. Use auth.handle for credentials.", path + "/" + header.Name));
            if (header.Value.ValueKind != JsonValueKind.String)
            {
                diagnostics.Add(Error("invalid_http_headers", "Header values must be strings.", path + "/" + header.Name));
                // Value checks need a string, so a non-string value gets only the type error.
                continue;
            }
            var value = header.Value.GetString()!;
            if (HasHeaderInjection(value)) diagnostics.Add(Error("http_header_injection", "Header values cannot contain CR, LF, or NUL.", path + "/" + header.Name));
            if (LooksLikeSecret(value)) diagnostics.Add(Error("secret_in_http", "Header values cannot contain secret material. Use auth.handle.", path + "/" + header.Name));
        }
    }

    /// <summary>
    /// Both callers here pass allowAuthorization false, so the secret check always runs. Entry
    /// names are checked for injection but not for secrets.
    /// </summary>
    private static void ValidateStringMap(JsonElement map, string path, List<WorkflowDiagnostic> diagnostics, bool allowAuthorization)
    {
        if (map.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_http_map", "Expected a string map.", path));
            return;
        }
        foreach (var entry in map.EnumerateObject())
        {
            if (entry.Value.ValueKind != JsonValueKind.String)
            {
                diagnostics.Add(Error("invalid_http_map", "Map values must be strings.", path + "/" + entry.Name));
                continue;
            }
            var value = entry.Value.GetString()!;
            if (HasHeaderInjection(value) || HasHeaderInjection(entry.Name))
                diagnostics.Add(Error("http_header_injection", "HTTP maps cannot contain CR, LF, or NUL.", path + "/" + entry.Name));
            if (!allowAuthorization && LooksLikeSecret(value))
                diagnostics.Add(Error("secret_in_http", "HTTP maps cannot contain secret material.", path + "/" + entry.Name));
        }
    }

    private static void ValidateAuth(JsonElement auth, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (auth.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_http_auth", "auth must be a secret handle reference.", path));
            return;
        }
        foreach (var property in auth.EnumerateObject())
        {
            // Any property that could hold inline credential material is reported: names flagged
            // by WorkflowVNextOutcomes.IsForbiddenErrorField, or "token", "secret" or "value" in
            // any case.
            if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name)
                || property.Name.Equals("token", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("secret", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("value", StringComparison.OrdinalIgnoreCase))
            {
                diagnostics.Add(Error("secret_in_http", $"'{property.Name}' cannot appear on HTTP auth. Use handle.", path + "/" + property.Name));
            }
        }
        var handle = StringProp(auth, "handle");
        // The handle is required: a missing or non-string handle is reported along with malformed
        // or secret-looking ones. Scheme and header are optional.
        if (string.IsNullOrWhiteSpace(handle) || !HandlePattern.IsMatch(handle) || LooksLikeSecret(handle))
            diagnostics.Add(Error("invalid_http_auth", "auth.handle must be an opaque secret handle, not a plaintext secret.", path + "/handle"));
        var scheme = StringProp(auth, "scheme");
        if (scheme is not null && !AuthSchemes.Contains(scheme))
            diagnostics.Add(Error("unknown_http_auth_scheme", "auth.scheme must be bearer, header, or basic.", path + "/scheme"));
        var header = StringProp(auth, "header");
        if (header is not null && (!HeaderName.IsMatch(header) || HasHeaderInjection(header)))
            diagnostics.Add(Error("invalid_http_header_name", "auth.header is not a valid header name.", path + "/header"));
    }

    private static void ValidateAcceptedStatus(JsonElement accepted, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (accepted.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_accepted_status", "acceptedStatus must be {min,max}.", path));
            return;
        }
        // A missing or non-integer bound becomes 0, which fails the 100..599 range, so both bounds
        // are effectively required: {min:200,max:299} passes, {min:300,max:200} fails.
        var min = accepted.TryGetProperty("min", out var minElement) && minElement.ValueKind == JsonValueKind.Number && minElement.TryGetInt32(out var parsedMin) ? parsedMin : 0;
        var max = accepted.TryGetProperty("max", out var maxElement) && maxElement.ValueKind == JsonValueKind.Number && maxElement.TryGetInt32(out var parsedMax) ? parsedMax : 0;
        if (min < 100 || min > 599 || max < 100 || max > 599 || min > max)
            diagnostics.Add(Error("invalid_accepted_status", "acceptedStatus.min/max must be HTTP statuses with min <= max.", path));
    }

    private static void ValidateLimit(JsonElement limits, string name, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!limits.TryGetProperty(name, out var value)) return;
        // Bounds are inclusive, so 16 and 4000000 pass; an absent limit was already accepted by
        // the early return.
        var valid = value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) && parsed >= 16 && parsed <= 4_000_000;
        if (!valid) diagnostics.Add(Error("invalid_http_limit", name + " must be between 16 and 4000000.", path));
    }

    private static void ValidateIdempotency(JsonElement idempotency, string? method, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (idempotency.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_idempotency", "idempotency must be an object.", path));
            return;
        }
        var policy = StringProp(idempotency, "policy");
        // Unlike other fields, policy must be present; a missing policy is reported as unknown.
        if (policy is null || !IdempotencyPolicies.Contains(policy))
            diagnostics.Add(Error("unknown_idempotency_policy", "idempotency.policy must be none, optional, required, or forbidden.", path + "/policy"));
        // Only "required" conflicts with GET and HEAD; "optional" and the other policies are
        // allowed there.
        if (policy == "required" && (method == "GET" || method == "HEAD"))
            diagnostics.Add(Error("idempotency_not_allowed", "GET and HEAD cannot require an Idempotency-Key.", path));
        var header = StringProp(idempotency, "header");
        // The header name must match "Idempotency-Key" exactly, including case.
        if (header is not null && !header.Equals("Idempotency-Key", StringComparison.Ordinal))
            diagnostics.Add(Error("invalid_idempotency_header", "The only supported idempotency header is Idempotency-Key.", path + "/header"));
    }

    /// <summary>
    /// Returns null both for a missing property and for a non-string one, so callers treat a wrong
    /// type on method, url or responseMode as absent.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) =>
        document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Every diagnostic built here carries severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}

/// <summary>One entry of a decision gate's runtime choice set (the selection object).</summary>
public sealed record WorkflowVNextHumanChoice(
    string Id,
    string Label,
    string ValueKind,
    JsonElement Value,
    IReadOnlyList<string>? EnumValues = null,
    JsonElement? InputSchema = null);
