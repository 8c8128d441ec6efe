namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_instance_version_bindings.</summary>
public sealed class CellWorkflowVNextInstanceVersionBinding
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string BindingKind { get; set; } = string.Empty;
    /// <summary>
    /// FromVersionId and PreviousVersionId may be null, but VersionId is always set.
    /// </summary>
    public string? FromVersionId { get; set; }
    public string VersionId { get; set; } = string.Empty;
    /// <summary>
    /// BoundAt is a required long, so every binding records when it was made.
    /// </summary>
    public long BoundAt { get; set; }
    public string? PreviousVersionId { get; set; }

    /// <summary>
    /// Both navigations are null unless assigned; InstanceId and VersionId carry the keys.
    /// </summary>
    public CellWorkflowVNextInstance? Instance { get; set; }
    public CellWorkflowVNextPublishedVersion? Version { get; set; }
}
