namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_extension_node_bindings.</summary>
public sealed class CellWorkflowVNextExtensionNodeBinding
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public string InputSchemaJson { get; set; } = string.Empty;
    public string OutputSchemaJson { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string ContributionId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public string SecretSlotsJson { get; set; } = string.Empty;
    /// <summary>
    /// ETag and UpdatedAt appear on this draft binding, but the published binding has neither.
    /// </summary>
    public string ETag { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string PackageVersion { get; set; } = string.Empty;
    public string ConfigurationJson { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// Revision is an int here, while most entities here use a long for Revision.
    /// </summary>
    public int Revision { get; set; }
}
