/*
 * Turns a broker request into a checked description of one outbound HTTP call. Explicit request
 * fields take priority over an optional JSON overlay in DataJson, and sandbox budgets cap the
 * timeout and the response size. TryCreate must succeed first; on failure it returns false with a
 * code such as "schema_invalid" or "scope_mismatch". TryExpandUrl then fills {name} placeholders
 * from UrlVariables, appends the Query entries and replaces Url with the result.
 * ValidateRuntimeHeaders and ValidateIdempotency return null when the request is acceptable, or a
 * code naming why it was rejected.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Extensions.Broker;

internal sealed class BrokerHttpSpec
{
    /// <summary>
    /// A placeholder name must start with a letter, so "{userId}" captures "userId" while "{1x}"
    /// does not match and stays literal text.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([A-Za-z][A-Za-z0-9_]*)\}", RegexOptions.Compiled);

    public string Method { get; private init; } = "GET";
    /// <summary>
    /// Url has a private setter rather than init because TryExpandUrl overwrites the template with
    /// the expanded address.
    /// </summary>
    public string Url { get; private set; } = "";
    public string? Body { get; private init; }
    public string? ContentType { get; private init; }
    public Dictionary<string, string> Query { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Header keys compare case-insensitively, so "idempotency-key" and "Idempotency-Key" share one
    /// entry and the later copy wins. Query and UrlVariables keys are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> UrlVariables { get; } = new(StringComparer.Ordinal);
    public int TimeoutMs { get; private init; } = BrokerHttpDestination.DefaultTimeoutMs;
    /// <summary>
    /// There is no default here because TryCreate always assigns a value of at least 1.
    /// </summary>
    public int MaxResponseBytes { get; private init; }
    public int AcceptedMin { get; private init; } = BrokerHttpDestination.DefaultAcceptedMin;
    public int AcceptedMax { get; private init; } = BrokerHttpDestination.DefaultAcceptedMax;
    public string ResponseMode { get; private init; } = "json";
    public string IdempotencyPolicy { get; private init; } = "optional";
    public string? IdempotencyKey { get; private init; }
    public string AuthHeader { get; private init; } = "Authorization";
    public string AuthScheme { get; private init; } = "bearer";
    public string? Handle { get; private init; }

    public static bool TryCreate(BrokerRequest request, SandboxBudgets budgets, out BrokerHttpSpec spec, out string code)
    {
        spec = null!;
        code = "schema_invalid";
        // ReadOverlay yields null for missing, non-object or wrong-kind JSON. Every Read helper
        // accepts null, so each field then falls back to its request value or default.
        using var document = ReadOverlay(request.DataJson);
        // A request value that is null or whitespace defers to the overlay. The method is
        // uppercased before the allow-list check, so "post" becomes "POST".
        var method = FirstNonEmpty(request.Method, ReadString(document, "method"))?.ToUpperInvariant() ?? "GET";
        if (!WorkflowVNextHttp.Methods.Contains(method)) return false;
        var url = FirstNonEmpty(request.Url, ReadString(document, "url"));
        if (string.IsNullOrWhiteSpace(url))
        {
            code = "scope_mismatch";
            return false;
        }
        // For example, 60000 with WallTimeMs 30000 becomes 30000, and 0 becomes 1. Math.Max keeps
        // the upper bound at least 1 even when the budget is 0, because Math.Clamp throws if min
        // exceeds max.
        var timeout = Clamp(request.TimeoutMs ?? ReadInt(document, "timeoutMs") ?? BrokerHttpDestination.DefaultTimeoutMs, 1, Math.Max(1, budgets.WallTimeMs));
        var maxBytes = Math.Max(1, budgets.MaxHttpResponseBytes);
        // The default is the whole budget. With a budget of 1048576, an overlay
        // limits.maxResponseBytes of 5000000 is cut down to 1048576.
        var maxResponse = Clamp(request.MaxResponseBytes ?? ReadLimit(document, "maxResponseBytes") ?? maxBytes, 1, maxBytes);
        // Status bounds are not clamped. Values outside 100–599, or an inverted pair such as min
        // 300 and max 299, fail with "schema_invalid".
        var acceptedMin = request.AcceptedStatusMin ?? ReadAccepted(document, "min") ?? BrokerHttpDestination.DefaultAcceptedMin;
        var acceptedMax = request.AcceptedStatusMax ?? ReadAccepted(document, "max") ?? BrokerHttpDestination.DefaultAcceptedMax;
        if (acceptedMin is < 100 or > 599 || acceptedMax is < 100 or > 599 || acceptedMin > acceptedMax) return false;
        // Body is chosen with ?? rather than FirstNonEmpty, so an empty request Body still wins
        // over the overlay. IdempotencyKey comes only from the request field or the request's own
        // Idempotency-Key header, never from the overlay. The policy defaults to "forbidden" for
        // GET and HEAD and "optional" otherwise.
        var result = new BrokerHttpSpec
        {
            Method = method,
            Url = url,
            Body = request.Body ?? request.Value ?? ReadString(document, "body"),
            ContentType = FirstNonEmpty(request.ContentType, ReadString(document, "contentType")),
            TimeoutMs = timeout,
            MaxResponseBytes = maxResponse,
            AcceptedMin = acceptedMin,
            AcceptedMax = acceptedMax,
            ResponseMode = FirstNonEmpty(request.ResponseMode, ReadString(document, "responseMode")) ?? "json",
            IdempotencyPolicy = FirstNonEmpty(request.IdempotencyPolicy, ReadNestedString(document, "idempotency", "policy")) ?? (method is "GET" or "HEAD" ? "forbidden" : "optional"),
            IdempotencyKey = FirstNonEmpty(request.IdempotencyKey, HeaderValue(request.Headers, "Idempotency-Key")),
            AuthHeader = FirstNonEmpty(request.AuthHeader, ReadNestedString(document, "auth", "header")) ?? "Authorization",
            AuthScheme = FirstNonEmpty(request.AuthScheme, ReadNestedString(document, "auth", "scheme")) ?? "bearer",
            Handle = FirstNonEmpty(request.Handle, ReadNestedString(document, "auth", "handle"))
        };
        // Request maps are copied first and overlay maps second, so an overlay entry overwrites a
        // request entry with the same key. This is the reverse of the scalar fields, where the
        // request wins.
        CopyMap(request.Query, result.Query);
        CopyMap(ReadObject(document, "query"), result.Query);
        CopyMap(request.Headers, result.Headers);
        CopyMap(ReadObject(document, "headers"), result.Headers);
        CopyMap(request.UrlVariables, result.UrlVariables);
        CopyMap(ReadObject(document, "urlVariables"), result.UrlVariables);
        // This runs after Body has been resolved from every source, so a body coming from the
        // overlay also disqualifies GET and HEAD.
        if ((method is "GET" or "HEAD") && !string.IsNullOrEmpty(result.Body)) return false;
        // Unsupported response modes and policies fail with the code still set to
        // "schema_invalid".
        if (!WorkflowVNextHttp.ResponseModes.Contains(result.ResponseMode)) return false;
        if (!WorkflowVNextHttp.IdempotencyPolicies.Contains(result.IdempotencyPolicy)) return false;
        spec = result;
        code = "allow";
        return true;
    }

    public bool TryExpandUrl(out Uri uri, out string code)
    {
        uri = null!;
        code = "schema_invalid";
        // On failure the code set by TryValidateAbsoluteHttps is passed through unchanged.
        if (!BrokerHttpDestination.TryValidateAbsoluteHttps(Url, out var template, out code)) return false;
        // A brace in the host is rejected so that a placeholder cannot choose the destination
        // host.
        if (template.IdnHost.Contains('{', StringComparison.Ordinal)) return false;
        // Uri percent-encodes braces, so "/users/%7Bid%7D" is turned back into "/users/{id}" for
        // the placeholder regex to find.
        var path = template.AbsolutePath.Replace("%7B", "{", StringComparison.OrdinalIgnoreCase).Replace("%7D", "}", StringComparison.OrdinalIgnoreCase);
        var query = template.Query.TrimStart('?').Replace("%7B", "{", StringComparison.OrdinalIgnoreCase).Replace("%7D", "}", StringComparison.OrdinalIgnoreCase);
        // Any one unresolved placeholder, in either the path or the query, fails the whole
        // expansion.
        if (!TryReplace(path, out path) || !TryReplace(query, out query)) return false;
        // UserName and Password are cleared, so credentials embedded in the template do not reach
        // the final Uri.
        var builder = new UriBuilder(template) { Path = path, Query = MergeQuery(query, Query), UserName = "", Password = "" };
        uri = builder.Uri;
        // The rebuilt host is compared with the template host; any difference yields
        // "scope_mismatch".
        if (!string.Equals(uri.IdnHost, template.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            code = "scope_mismatch";
            return false;
        }
        // After this, later calls see the expanded URL rather than the template.
        Url = uri.ToString();
        code = "allow";
        return true;
    }

    public string? ValidateRuntimeHeaders()
    {
        // More than 32 headers is rejected before any per-entry check.
        if (Headers.Count > 32) return "header_injection";
        foreach (var (key, value) in Headers)
        {
            if (WorkflowVNextHttp.HasHeaderInjection(key) || WorkflowVNextHttp.HasHeaderInjection(value)) return "header_injection";
            // Idempotency-Key is the one forbidden header name that is let through.
            if (WorkflowVNextHttp.IsForbiddenHeaderName(key) && !key.Equals("Idempotency-Key", StringComparison.OrdinalIgnoreCase)) return "credential_forwarding";
            if (WorkflowVNextHttp.LooksLikeSecret(value) || SecretRedaction.ContainsSecretMaterial(value)) return "credential_forwarding";
        }
        // Query values get their own checks, but failures are reported as "header_injection".
        foreach (var value in Query.Values)
            if (WorkflowVNextHttp.HasHeaderInjection(value) || WorkflowVNextHttp.LooksLikeSecret(value)) return "header_injection";
        return null;
    }

    public string? ValidateIdempotency()
    {
        // A key counts as supplied if it is in the property or present as a header entry.
        var supplied = !string.IsNullOrWhiteSpace(IdempotencyKey) || Headers.ContainsKey("Idempotency-Key");
        if (Method is "GET" or "HEAD")
        {
            if (IdempotencyPolicy == "required") return "schema_invalid";
            // The pattern reads as policy being "forbidden" or "none". For GET and HEAD, a
            // "required" policy is a schema error, and a supplied key under either of those two
            // policies is rejected.
            if (supplied && IdempotencyPolicy is "forbidden" or "none") return "header_injection";
            return null;
        }
        if (IdempotencyPolicy == "required" && !supplied) return "idempotency_required";
        if (IdempotencyPolicy == "forbidden" && supplied) return "header_injection";
        return null;
    }

    /// <summary>
    /// Values are percent-escaped, so "a b/c" becomes "a%20b%2Fc" and cannot add path segments. An
    /// unknown name, or a value that fails the injection check, leaves the placeholder text in
    /// place and makes the method return false.
    /// </summary>
    private bool TryReplace(string input, out string expanded)
    {
        expanded = input;
        var unknown = false;
        expanded = Placeholder.Replace(input, match =>
        {
            var name = match.Groups[1].Value;
            if (!UrlVariables.TryGetValue(name, out var value) || WorkflowVNextHttp.HasHeaderInjection(value))
            {
                unknown = true;
                return match.Value;
            }
            return Uri.EscapeDataString(value);
        });
        return !unknown;
    }

    /// <summary>
    /// For example, existing "a=1" with extra {b: "x y"} gives "a=1&amp;b=x%20y". Empty parts are
    /// dropped, so there is no stray '&amp;'.
    /// </summary>
    private static string MergeQuery(string existing, Dictionary<string, string> extra)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(existing)) parts.Add(existing.TrimStart('?'));
        foreach (var (key, value) in extra) parts.Add($"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value)}");
        return string.Join('&', parts.Where(item => item.Length > 0));
    }

    private static JsonDocument? ReadOverlay(string? dataJson)
    {
        // This cheap prefix check avoids parsing input that cannot be a JSON object.
        if (string.IsNullOrWhiteSpace(dataJson) || !dataJson.TrimStart().StartsWith('{')) return null;
        try
        {
            var document = JsonDocument.Parse(dataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) { document.Dispose(); return null; }
            // A contractKind property takes precedence whenever it exists; if it is not a string,
            // the kind becomes null and the overlay is ignored. The "kind" property is consulted
            // only when contractKind is absent.
            var kind = document.RootElement.TryGetProperty("contractKind", out var contractKind) ? (contractKind.ValueKind == JsonValueKind.String ? contractKind.GetString() : null) : document.RootElement.TryGetProperty("kind", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (!string.Equals(kind, "http-request", StringComparison.Ordinal)) { document.Dispose(); return null; }
            return document;
        }
        catch (JsonException) { return null; }
    }

    private static void CopyMap(IReadOnlyDictionary<string, string>? source, Dictionary<string, string> target)
    {
        if (source is null) return;
        // Blank keys and null values are skipped, and a repeated key overwrites the earlier value.
        foreach (var (key, value) in source) if (!string.IsNullOrWhiteSpace(key) && value is not null) target[key] = value;
    }

    private static Dictionary<string, string>? ReadObject(JsonDocument? document, string name)
    {
        if (document is null || !document.RootElement.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) return null;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Properties whose values are not strings are dropped silently.
        foreach (var property in value.EnumerateObject()) if (property.Value.ValueKind == JsonValueKind.String) map[property.Name] = property.Value.GetString() ?? "";
        return map;
    }

    private static string? ReadString(JsonDocument? document, string name) =>
        document is not null && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static string? ReadNestedString(JsonDocument? document, string parent, string name) =>
        document is not null && document.RootElement.TryGetProperty(parent, out var parentElement) && parentElement.ValueKind == JsonValueKind.Object && parentElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Non-integers and numbers outside int range give null, so the caller falls back to its
    /// default.
    /// </summary>
    private static int? ReadInt(JsonDocument? document, string name) =>
        document is not null && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) ? parsed : null;
    private static int? ReadLimit(JsonDocument? document, string name) =>
        document is not null && document.RootElement.TryGetProperty("limits", out var limits) && limits.ValueKind == JsonValueKind.Object && limits.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) ? parsed : null;
    private static int? ReadAccepted(JsonDocument? document, string name) =>
        document is not null && document.RootElement.TryGetProperty("acceptedStatus", out var accepted) && accepted.ValueKind == JsonValueKind.Object && accepted.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) ? parsed : null;
    private static string? HeaderValue(IReadOnlyDictionary<string, string>? headers, string name) => headers is not null && headers.TryGetValue(name, out var value) ? value : null;
    /// <summary>
    /// This returns null when every value is blank, which lets callers chain ?? to a default.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    private static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
}
