namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_state_namespaces.</summary>
public sealed class CellWorkflowVNextStateNamespace
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string WorkflowKey { get; set; } = string.Empty;
    /// <summary>
    /// WorkflowVersion is an int, and SelectionPolicyVersion is an int? that may be null along with
    /// SelectionPolicyKey.
    /// </summary>
    public int WorkflowVersion { get; set; }
    public string? SelectionPolicyKey { get; set; }
    public int? SelectionPolicyVersion { get; set; }
    /// <summary>
    /// CurrentLogicalRevision and LastCommittedEventSequence are ints and default to zero.
    /// </summary>
    public int CurrentLogicalRevision { get; set; }
    public string? CurrentRecordId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? CompletionCondition { get; set; }
    /// <summary>
    /// ActiveStateVersion may be null, while SchemaVersion is a required int.
    /// </summary>
    public int? ActiveStateVersion { get; set; }
    public int LastCommittedEventSequence { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt are strings here, not the longs used on other rows, so convert them
    /// before comparing.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
    public string SchemaJson { get; set; } = string.Empty;
    /// <summary>
    /// MigratedAt is nullable here but required on the draft state namespace.
    /// </summary>
    public long? MigratedAt { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;

    public CellWorkflowVNextInstance? Instance { get; set; }
    /// <summary>
    /// Items starts as an empty collection, so items can be added without a null check.
    /// </summary>
    public ICollection<CellWorkflowVNextStateItem> Items { get; set; } = [];
    public int SchemaVersion { get; set; }
}
