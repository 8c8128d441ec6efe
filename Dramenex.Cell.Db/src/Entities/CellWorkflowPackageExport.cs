namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_package_exports.</summary>
public sealed class CellWorkflowPackageExport
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string ExportName { get; set; } = string.Empty;
    /// <summary>
    /// InterfaceVersion starts at 0.
    /// </summary>
    public int InterfaceVersion { get; set; }
    public string IdentityDigest { get; set; } = string.Empty;
    public string Visibility { get; set; } = string.Empty;
    public string ScopeKey { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// DescriptorJson and PackageJson are raw JSON text and are not parsed here.
    /// </summary>
    public string DescriptorJson { get; set; } = string.Empty;
    public string PackageJson { get; set; } = string.Empty;
    /// <summary>
    /// ExportedAt is a string, while CreatedAt and RevokedAt are longs, so they cannot be compared
    /// without conversion.
    /// </summary>
    public string ExportedAt { get; set; } = string.Empty;
    /// <summary>
    /// A null RevokedAt means no revocation time is recorded. State is kept separately.
    /// </summary>
    public long? RevokedAt { get; set; }
    public long CreatedAt { get; set; }
    /// <summary>
    /// SourceImportId is optional.
    /// </summary>
    public string? SourceImportId { get; set; }
}
