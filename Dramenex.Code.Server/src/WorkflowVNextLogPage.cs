/*
 * Two immutable positional records hold workflow log entries and a page of them, with each entry
 * carrying its own sequence number and cursor string.
 */
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Nullable members may be absent for a given entry, and Fields keeps optional structured data as a
/// raw JSON element rather than typed properties.
/// </summary>
internal sealed record WorkflowVNextLogRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string AccountId,
    string? ApplicationId,
    string? DefinitionId,
    string ExecutionSourceKind,
    string? ExecutionSourceId,
    string? VersionId,
    string? InstanceId,
    string? RunId,
    string? NodeId,
    string? AttemptId,
    int? AttemptNumber,
    string? CorrelationId,
    string? CausationId,
    string Level,
    string Source,
    string EventKind,
    string Message,
    JsonElement? Fields,
    string Redaction,
    long Sequence,
    string Cursor,
    long CreatedAt,
    long ExpiresAt,
    long? DueAt);

internal sealed record WorkflowVNextLogPage(
    IReadOnlyList<WorkflowVNextLogRecord> Logs,
    string NextCursor,
    bool HasMore);
