namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_package_imports.</summary>
public sealed class CellWorkflowPackageImport
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string PackageJson { get; set; } = string.Empty;
    public string RootDescriptorJson { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string RootIdentityKey { get; set; } = string.Empty;
    /// <summary>
    /// PublicInputsJson and ImportLog are optional.
    /// </summary>
    public string? PublicInputsJson { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Revision starts at 0.
    /// </summary>
    public int Revision { get; set; }
    /// <summary>
    /// The Applied fields are optional. Nothing here requires them to be set together or to agree
    /// with Status.
    /// </summary>
    public string? AppliedDefinitionId { get; set; }
    public string? AppliedGraphJson { get; set; }
    public string? AppliedNodeIdMapJson { get; set; }
    public string? ImportLog { get; set; }
    /// <summary>
    /// StagedAt and AppliedAt are DateTime values, which carry a Kind, while UpdatedAt and
    /// CreatedAt are longs. Mixing them needs care over local versus UTC.
    /// </summary>
    public DateTime StagedAt { get; set; }
    public DateTime? AppliedAt { get; set; }
    /// <summary>
    /// ETag defaults to empty and is not derived from any other field here.
    /// </summary>
    public string ETag { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public long CreatedAt { get; set; }
}
