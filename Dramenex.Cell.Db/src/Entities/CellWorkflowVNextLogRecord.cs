namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_log_records.</summary>
public sealed class CellWorkflowVNextLogRecord
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// ExecutionSourceId and ExecutionSourceKind are both nullable on log records.
    /// </summary>
    public string? ExecutionSourceId { get; set; }
    public string? ExecutionSourceKind { get; set; }
    public string ApplicationId { get; set; } = string.Empty;
    public string? NodeId { get; set; }
    /// <summary>
    /// Sequence is a long and defaults to zero on a new object.
    /// </summary>
    public long Sequence { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public string? CorrelationId { get; set; }
    public string? InstanceId { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresAt is required, while DueAt below is nullable.
    /// </summary>
    public long ExpiresAt { get; set; }
    public string? AttemptId { get; set; }
    public string Level { get; set; } = string.Empty;
    public string? CausationId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? VersionId { get; set; }
    public string? FieldsJson { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public long? DueAt { get; set; }
    /// <summary>
    /// RunId is required here, while InstanceId and VersionId may be null.
    /// </summary>
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// Redaction, Level, Source and EventKind are required strings.
    /// </summary>
    public string Redaction { get; set; } = string.Empty;
    public string EventKind { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
}
