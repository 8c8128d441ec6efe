namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_lifecycle_holds.</summary>
public sealed class CellWorkflowVNextLifecycleHold
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string WorkKind { get; set; } = string.Empty;
    public string WorkId { get; set; } = string.Empty;
    public string HoldKind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// DescriptorDigest is required, while DescriptorFacts may be null.
    /// </summary>
    public string DescriptorDigest { get; set; } = string.Empty;
    public string? DescriptorFacts { get; set; }
    /// <summary>
    /// ReleasedAt and DueAt are nullable longs, while CreatedAt and UpdatedAt are always set.
    /// </summary>
    public long? ReleasedAt { get; set; }
    public string? Message { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string? CursorJson { get; set; }
    /// <summary>
    /// Action is a required string on every hold.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public long? DueAt { get; set; }
    public string? DetailsJson { get; set; }

    /// <summary>
    /// Null unless assigned; InstanceId still carries the key.
    /// </summary>
    public CellWorkflowVNextInstance? Instance { get; set; }
}
