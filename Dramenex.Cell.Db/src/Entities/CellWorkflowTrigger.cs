namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_triggers.</summary>
public sealed class CellWorkflowTrigger
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// A null BackoffUntil means no backoff time is recorded.
    /// </summary>
    public long? BackoffUntil { get; set; }
    public string? ChangeKind { get; set; }
    public string? Collection { get; set; }
    public long CreatedAt { get; set; }
    /// <summary>
    /// Cron and Timezone are optional text and are not parsed here.
    /// </summary>
    public string? Cron { get; set; }
    /// <summary>
    /// CursorJson, FilterJson and SnapshotJson are raw JSON text.
    /// </summary>
    public string? CursorJson { get; set; }
    /// <summary>
    /// Enabled is false on a new instance.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// StartAt and EndAt are optional, and nothing here orders them.
    /// </summary>
    public long? EndAt { get; set; }
    public string? FilterJson { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? LastError { get; set; }
    /// <summary>
    /// LastFireAt and NextFireAt are optional. NextFireAt is not computed from Cron here.
    /// </summary>
    public long? LastFireAt { get; set; }
    public string? Misfire { get; set; }
    public long? NextFireAt { get; set; }
    public string? Observation { get; set; }
    public string? Overlap { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? SnapshotJson { get; set; }
    public string? SourceId { get; set; }
    public string? SourceKind { get; set; }
    public long? StartAt { get; set; }
    public string? Timezone { get; set; }
    public long UpdatedAt { get; set; }
    public string WorkflowId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    /// <summary>
    /// The consent and publisher fields below are all optional. This class does not require them to
    /// be set together.
    /// </summary>
    public string? ConsentApplicationId { get; set; }
    public string? PublisherPackageDigest { get; set; }
    public string? PublisherPackageId { get; set; }
    public string? PublisherEventType { get; set; }
    public string? PublisherScope { get; set; }
    public string? ConsentedByPrincipalId { get; set; }
    public long? ConsentedAt { get; set; }
    /// <summary>
    /// DeployedRevision and PublisherSchemaVersion are nullable ints.
    /// </summary>
    public int? DeployedRevision { get; set; }
    public int? PublisherSchemaVersion { get; set; }

    /// <summary>
    /// Deliveries starts empty rather than null.
    /// </summary>
    public ICollection<CellWorkflowTriggerDelivery> Deliveries { get; set; } = [];
    public CellWorkflow? Workflow { get; set; }
}
