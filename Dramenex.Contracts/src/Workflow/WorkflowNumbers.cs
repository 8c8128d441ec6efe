/*
 * Positional records describing a webhook run, a log entry for an endpoint, and an inspection
 * result, each tagged by a default RecordKind string.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Status is "accepted" unless the caller passes another value.
/// </summary>
public sealed record WebhookRun(
    string RunId,
    string EndpointId,
    string AccountId,
    string InstanceId,
    string IdempotencyKey,
    long CreatedAt,
    string Status = "accepted",
    string RecordKind = "workflow-webhook-run");

/// <summary>
/// The record does not check RunId or Created against any WebhookRun.
/// </summary>
public sealed record WebhookLog(
    string LogId,
    string EndpointId,
    string AccountId,
    string InstanceId,
    string Reason,
    string RunId,
    bool Created,
    long OccurredAt,
    string RecordKind = "workflow-webhook-log");

/// <summary>
/// Only EndpointId is required; otherwise the result is a guest, Ok inspection with every other
/// field null.
/// </summary>
public sealed record WebhookInspect(
    string EndpointId,
    bool Guest = true,
    bool Ok = true,
    string Reason = null,
    string AccountId = null,
    string InstanceId = null,
    string AuthMode = null,
    string SecretHandle = null,
    string ApiKeyHandle = null,
    string OauthHandle = null,
    int? Generation = null,
    string Status = null,
    string ResponseMode = null,
    long? ReplayWindowMs = null,
    int? MaxBodyBytes = null,
    IReadOnlyList<string> IpAllowlist = null,
    WebhookSchema Schema = null,
    string RecordKind = "workflow-webhook-inspect");
