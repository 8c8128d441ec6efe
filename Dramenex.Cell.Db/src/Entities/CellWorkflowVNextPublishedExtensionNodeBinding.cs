namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_published_extension_node_bindings.</summary>
public sealed class CellWorkflowVNextPublishedExtensionNodeBinding
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string SecretSlotsJson { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public string InputSchemaJson { get; set; } = string.Empty;
    public string OutputSchemaJson { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// VersionId ties this binding to a published version, unlike the draft binding, which carries
    /// DefinitionId and ProjectId.
    /// </summary>
    public string VersionId { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string ContributionId { get; set; } = string.Empty;
    public string ConfigurationJson { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// BindingId is separate from Id, and this type has no Revision, ETag or UpdatedAt.
    /// </summary>
    public string BindingId { get; set; } = string.Empty;
}
