namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_lifecycle_transitions.</summary>
public sealed class CellWorkflowVNextLifecycleTransition
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string LifecycleScope { get; set; } = string.Empty;
    /// <summary>
    /// CommandId may be null, while Command and Reason are required.
    /// </summary>
    public string? CommandId { get; set; }
    /// <summary>
    /// Desired, actual and observed states each have a required From and To pair.
    /// </summary>
    public string FromDesired { get; set; } = string.Empty;
    public string ToDesired { get; set; } = string.Empty;
    public string FromActual { get; set; } = string.Empty;
    public string ToActual { get; set; } = string.Empty;
    /// <summary>
    /// Idempotent is a bool and defaults to false on a new object.
    /// </summary>
    public bool Idempotent { get; set; }
    public string? RequestedBy { get; set; }
    public string? ConfigurationEtag { get; set; }
    public string? Message { get; set; }
    public long CreatedAt { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string? Actor { get; set; }
    /// <summary>
    /// WorkSnapshotJson may be null, so a transition need not carry a work snapshot.
    /// </summary>
    public string? WorkSnapshotJson { get; set; }
    public string FromObserved { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string ToObserved { get; set; } = string.Empty;

    /// <summary>
    /// Null unless assigned; InstanceId still carries the key.
    /// </summary>
    public CellWorkflowVNextInstance? Instance { get; set; }
}
