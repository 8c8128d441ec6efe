namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_instance_triggers.</summary>
public sealed class CellWorkflowVNextInstanceTrigger
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// Almost every trigger field is nullable, since only Kind, InstanceId and the timestamps are
    /// required.
    /// </summary>
    public string? SourceConfigJson { get; set; }
    public string? ScheduleJson { get; set; }
    public string? ConsentApplicationId { get; set; }
    public string? CursorJson { get; set; }
    /// <summary>
    /// The consent fields may all be null on a trigger with no consent recorded.
    /// </summary>
    public long? ConsentedAt { get; set; }
    public string? ConsentedByPrincipalId { get; set; }
    public string? PublisherEventType { get; set; }
    public string? PublisherPackageDigest { get; set; }
    public string? PublisherPackageId { get; set; }
    /// <summary>
    /// PublisherSchemaVersion is an int?, unlike the string publisher fields around it.
    /// </summary>
    public int? PublisherSchemaVersion { get; set; }
    public string? PublisherScope { get; set; }
    public string? InputSchemaJson { get; set; }
    public string? Observation { get; set; }
    public string? Timezone { get; set; }
    public string? FilterJson { get; set; }
    public string? Collection { get; set; }
    public string? Cron { get; set; }
    public string? SourceId { get; set; }
    public string InstanceId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string? ChangeKind { get; set; }
    public string? SourceKind { get; set; }
    /// <summary>
    /// Kind is the only required descriptive field on this row.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
    public long CreatedAt { get; set; }

    /// <summary>
    /// Null unless assigned; InstanceId still carries the key.
    /// </summary>
    public CellWorkflowVNextInstance? Instance { get; set; }
}
