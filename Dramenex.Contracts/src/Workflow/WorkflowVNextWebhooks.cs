using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// The inbound webhook rules that <see cref="WorkflowVNextWebhookStore"/> applies: auth and
/// response modes, handle/wildcard/secret checks, HMAC signing and constant-time comparison,
/// IPv4 allowlists, endpoint liveness, the body schema check and the response envelope.
/// </summary>
public static class WorkflowVNextWebhooks
{
    public static readonly IReadOnlySet<string> AuthModes = new HashSet<string>(StringComparer.Ordinal) { "hmac", "api-key", "oauth" };

    /// <summary>ack answers 202 at once; run-id answers 202 with the run id; sync answers 200 with the run.</summary>
    public static readonly IReadOnlySet<string> ResponseModes = new HashSet<string>(StringComparer.Ordinal) { "ack", "run-id", "sync" };

    private static readonly Regex Handle = new(@"^[A-Za-z0-9][A-Za-z0-9._:@/-]{0,127}$", RegexOptions.CultureInvariant);
    private static readonly Regex Secret = new(
        @"sk_live_|sk_test_|ntcmd_|github_pat_|ghp_|bearer\s+|-----BEGIN|password\s*[=:]",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static bool IsValidHandle(string? value) => value is not null && Handle.IsMatch(value);

    public static bool IsWildcard(string? value) => value is not null && (value.Contains('*') || value.Trim() is "all" or "any");

    public static bool LooksLikeSecret(string? value) => !string.IsNullOrEmpty(value) && Secret.IsMatch(value);

    /// <summary>The mode's own credential handle must be a plain handle, never the material.</summary>
    public static string? HandleDenial(string authMode, string? secretHandle, string? apiKeyHandle, string? oauthHandle)
    {
        var handle = authMode switch { "hmac" => secretHandle, "api-key" => apiKeyHandle, _ => oauthHandle };
        return IsValidHandle(handle?.Trim()) && !IsWildcard(handle) ? null : "invalid_handle";
    }

    public static string HashMaterial(string material)
        => "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();

    /// <summary>HMAC-SHA256 over "timestamp.body" keyed with the material, as "sha256=hex".</summary>
    public static string HmacSignature(string material, long timestamp, string body)
        => "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(material),
            Encoding.UTF8.GetBytes(timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + body))).ToLowerInvariant();

    /// <summary>Lower-case hex without the "sha256=" prefix; blank for null.</summary>
    public static string NormalizeSignature(string? signature)
    {
        var value = signature?.Trim().ToLowerInvariant() ?? "";
        return value.StartsWith("sha256=", StringComparison.Ordinal) ? value["sha256=".Length..] : value;
    }

    public static bool SafeEqual(string? left, string? right)
        => left is not null && right is not null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    /// <summary>A dotted IPv4 address as a number, or null.</summary>
    public static uint? Ipv4Value(string? value)
    {
        var parts = value?.Trim().Split('.');
        if (parts is not { Length: 4 }) return null;
        uint result = 0;
        foreach (var part in parts)
        {
            if (part.Length is 0 or > 3 || !part.All(char.IsAsciiDigit) || !byte.TryParse(part, out var octet)) return null;
            result = (result << 8) | octet;
        }
        return result;
    }

    /// <summary>An empty allowlist admits every source; otherwise the source must match an address or CIDR entry.</summary>
    public static bool IpAllowed(string? sourceIp, IReadOnlyList<string>? allowlist)
    {
        if (allowlist is null || allowlist.Count == 0) return true;
        if (Ipv4Value(sourceIp) is not { } source) return false;
        foreach (var entry in allowlist)
        {
            var slash = entry.IndexOf('/');
            var prefix = 32;
            if (slash >= 0 && (!int.TryParse(entry[(slash + 1)..], out prefix) || prefix is < 0 or > 32)) continue;
            if (Ipv4Value(slash >= 0 ? entry[..slash] : entry) is not { } network) continue;
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            if ((source & mask) == (network & mask)) return true;
        }
        return false;
    }

    /// <summary>Revoked and disabled stand; an expiry before now makes an active endpoint expired.</summary>
    public static string LiveStatus(WebhookEndpoint endpoint, long now)
        => endpoint.Status != "active" ? endpoint.Status
            : endpoint.ExpiresAt is { } expiry && now > expiry ? "expired"
            : "active";

    /// <summary>Why a body breaks the endpoint's schema, or null.</summary>
    public static string? SchemaDenial(WebhookSchema schema, JsonElement body)
    {
        if (schema.Type != "object" || body.ValueKind != JsonValueKind.Object) return "type";
        foreach (var name in schema.Required ?? [])
            if (!body.TryGetProperty(name, out _)) return "required:" + name;
        foreach (var property in body.EnumerateObject())
        {
            if (schema.PropertyTypes is null || !schema.PropertyTypes.TryGetValue(property.Name, out var type))
            {
                if (!schema.AdditionalProperties) return "additional:" + property.Name;
                continue;
            }
            var matches = type switch
            {
                "string" => property.Value.ValueKind == JsonValueKind.String,
                "number" => property.Value.ValueKind == JsonValueKind.Number,
                "integer" => property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt64(out _),
                "boolean" => property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "object" => property.Value.ValueKind == JsonValueKind.Object,
                "array" => property.Value.ValueKind == JsonValueKind.Array,
                "null" => property.Value.ValueKind == JsonValueKind.Null,
                _ => true,
            };
            if (!matches) return "type:" + property.Name;
        }
        return null;
    }

    /// <summary>The HTTP answer the caller gets for a decision under the endpoint's response mode.</summary>
    public static WebhookResponse ResponseEnvelope(string mode, string decision, bool accepted, string? runId, string? runStatus)
    {
        var status = decision switch
        {
            "bound" => 201,
            "accepted" or "reused" => mode == "sync" ? 200 : 202,
            "unauthorized" or "forged" => 401,
            "forbidden_ip" or "foreign_tenant" or "foreign_instance" => 403,
            "unknown_endpoint" => 404,
            "replay_expired" or "stale" => 409,
            "disabled" or "revoked" or "expired" => 410,
            "oversized" => 413,
            "schema_invalid" => 422,
            "rate_limited" => 429,
            _ => 400,
        };
        // ack keeps the run id to itself.
        return new WebhookResponse(mode, status, accepted, mode == "ack" ? null : runId, mode == "ack" ? null : runStatus);
    }

    public static WebhookDecision Allow(string decision, string? runId, bool created, WebhookEndpoint? endpoint, WebhookLog? log, WebhookResponse? response = null)
        => new(true, decision, null, "success", runId, created, endpoint, log, response);

    public static WebhookDecision Deny(string reason, WebhookLog? log, string responseMode = "ack")
        => new(false, "denied", reason, "denied", Log: log, Response: ResponseEnvelope(responseMode, reason, false, null, null),
            Error: JsonSerializer.SerializeToElement(new { code = reason, retryable = reason == "rate_limited" }));
}
