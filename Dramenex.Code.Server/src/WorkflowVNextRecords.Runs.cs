/*
 * Defines two immutable positional records, serialized with System.Text.Json, that hold a workflow
 * run and a node attempt, the latter pointing to a run through RunId.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them, and RunNumber is then 0. Only
/// Result is left out of JSON when null; other null members such as Error and FinishedAt are
/// written as explicit nulls.
/// </summary>
internal sealed record WorkflowVNextRunRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string InstanceId,
    string VersionId,
    string ExecutionSourceKind,
    string ExecutionSourceId,
    WorkflowVNextOwner Owner,
    string State,
    string TriggerKind,
    JsonElement? InputSnapshot,
    string Cause,
    string Etag,
    long CreatedAt,
    long UpdatedAt,
    long? FinishedAt,
    string? ParentActivationId = null,
    string? Outcome = null,
    JsonElement? Error = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? Result = null,
    long RunNumber = 0);

/// <summary>
/// Only Output is optional and is skipped on write when null. Outcome, Error and FinishedAt must be
/// passed explicitly, even when null.
/// </summary>
internal sealed record WorkflowVNextNodeAttemptRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string RunId,
    string NodeId,
    int AttemptNumber,
    string State,
    string? Outcome,
    JsonElement? Error,
    long CreatedAt,
    long? FinishedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    JsonElement? Output = null);
