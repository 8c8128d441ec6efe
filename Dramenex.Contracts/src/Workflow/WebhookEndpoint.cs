using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Public-serving state for an inbound webhook endpoint: owning account and
/// instance, auth mode and credential handles, replay window, body size
/// limit, rate limit, body schema, IP allowlist, response mode, status and
/// lifecycle timestamps.
/// </summary>
public sealed record WebhookEndpoint(
    string EndpointId,
    string AccountId,
    string InstanceId,
    string AuthMode,
    string? SecretHandle,
    string? ApiKeyHandle,
    string? OauthHandle,
    int Generation,
    long ReplayWindowMs,
    int MaxBodyBytes,
    WebhookRateLimit RateLimit,
    WebhookSchema Schema,
    IReadOnlyList<string> IpAllowlist,
    string ResponseMode,
    string Status,
    long CreatedAt,
    long? ExpiresAt,
    long? DisabledAt,
    long? RevokedAt,
    long? RotatedAt,
    string RecordKind = "workflow-webhook-endpoint");

/// <summary>
/// Equality compares Required and PropertyTypes by reference, so schemas whose entries match but
/// sit in separate collections are unequal. Both default to null, not empty.
/// </summary>
public sealed record WebhookSchema(
    string Type = "object",
    IReadOnlyList<string>? Required = null,
    IReadOnlyDictionary<string, string>? PropertyTypes = null,
    bool AdditionalProperties = true);

/// <summary>
/// Both fields compare by value; the record accepts any values, zero included.
/// </summary>
public sealed record WebhookRateLimit(int Max, long WindowMs);
