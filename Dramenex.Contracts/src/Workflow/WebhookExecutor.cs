/*
 * Declares data-only records for binding a webhook endpoint, accepting a call to it and reporting
 * the result.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Built from only Mode and Status, a response reports nothing accepted and no run.
/// </summary>
public sealed record WebhookResponse(
    string Mode,
    int Status,
    bool Accepted = false,
    string? RunId = null,
    string? RunStatus = null);

/// <summary>
/// Defaults give a 300,000 ms (five-minute) replay window and a 65,536-byte body cap.
/// </summary>
public sealed record WebhookBindRequest(
    string EndpointId,
    string AccountId,
    string InstanceId,
    string AuthMode,                      // hmac|apikey|oauth
    string Material,                      // hmac key / api key / oauth bearer
    string? SecretHandle = null,
    string? ApiKeyHandle = null,
    string? OauthHandle = null,
    string ResponseMode = "ack",
    long ReplayWindowMs = 300_000,
    int MaxBodyBytes = 65_536,
    WebhookRateLimit? RateLimit = null,
    WebhookSchema? Schema = null,
    IReadOnlyList<string>? IpAllowlist = null,
    long? ExpiresAt = null,
    long Now = 0);

/// <summary>
/// All credential fields are nullable, so any mix of signature, API key and bearer, or none, can
/// arrive.
/// </summary>
public sealed record WebhookAcceptRequest(
    string EndpointId,
    string AccountId,
    string? InstanceId = null,
    string? Signature = null,
    string? ApiKey = null,
    string? Bearer = null,
    string? IdempotencyKey = null,
    long? Timestamp = null,
    string? Body = null,
    int? BodyBytes = null,
    string? SourceIp = null,
    long Now = 0);
