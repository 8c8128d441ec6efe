/*
 * Immutable request records for retention work: storing an item, placing a hold on a target,
 * naming a target, and starting a job, whose account is optional.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only AccountId, Class and Id are required; Status defaults to "succeeded" and Payload holds any
/// JSON value.
/// </summary>
public sealed record RetentionPutRequest(
    string AccountId,
    string Class,
    string Id,
    string? InstanceId = null,
    string? DefinitionId = null,
    string? RunId = null,
    string Status = "succeeded",
    long CreatedAt = 0,
    System.Text.Json.JsonElement? Payload = null
);

/// <summary>
/// Reason defaults to "legal" when omitted.
/// </summary>
public sealed record RetentionHoldRequest(
    string AccountId,
    string TargetKind,
    string TargetId,
    string Reason = "legal",
    string? HoldId = null,
    long Now = 0
);

public sealed record RetentionTargetRequest(
    string AccountId,
    string TargetKind,
    string TargetId,
    long Now = 0
);

public sealed record RetentionJobRequest(
    string Kind,
    string? AccountId = null,
    string? JobId = null,
    long Now = 0
);
