namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_schedules.</summary>
public sealed class CellWorkflowVNextSchedule
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    /// <summary>
    /// DefinitionHash and ScheduleJson are required strings on every schedule.
    /// </summary>
    public string DefinitionHash { get; set; } = string.Empty;
    public string ScheduleId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// FenceGeneration is a long and defaults to zero on a new object.
    /// </summary>
    public long FenceGeneration { get; set; }
    /// <summary>
    /// NextFireAt, LastFireAt and LeaseExpiresAt may be null, while CreatedAt and UpdatedAt are
    /// always set.
    /// </summary>
    public long? NextFireAt { get; set; }
    public long? LastFireAt { get; set; }
    public long? LeaseExpiresAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    /// <summary>
    /// LeaseOwner may be null along with LeaseExpiresAt.
    /// </summary>
    public string? LeaseOwner { get; set; }
    public string ScheduleJson { get; set; } = string.Empty;

    /// <summary>
    /// Null unless assigned; InstanceId still carries the key.
    /// </summary>
    public CellWorkflowVNextInstance? Instance { get; set; }
}
