namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_draft_execution_sources.</summary>
public sealed class CellWorkflowVNextDraftExecutionSource
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string DefinitionId { get; set; } = string.Empty;
    public string DraftId { get; set; } = string.Empty;
    /// <summary>
    /// DraftRevision is a long, matching the Revision type on the draft and draft revision rows.
    /// </summary>
    public long DraftRevision { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    /// <summary>
    /// This row holds its own GraphJson, separate from the GraphJson on the draft row.
    /// </summary>
    public string GraphJson { get; set; } = string.Empty;
    public string PermissionsJson { get; set; } = string.Empty;
    public string ExtensionBindingsJson { get; set; } = string.Empty;
    /// <summary>
    /// These schema and runtime fields may be null, while the permissions and bindings JSON above
    /// default to empty strings.
    /// </summary>
    public string? RuntimeJson { get; set; }
    public string? InstanceInputSchemaJson { get; set; }
    public string? RunInputSchemaJson { get; set; }
    public string? OutputSchemaJson { get; set; }
    public string? StateSchemaJson { get; set; }
    public string CreatedByPrincipalId { get; set; } = string.Empty;
    public string CreatedByApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// AdmissionCommandId and AdmissionFingerprint are both required strings, so each source row
    /// carries both.
    /// </summary>
    public string AdmissionCommandId { get; set; } = string.Empty;
    public string AdmissionFingerprint { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty collection, so runs can be added without a null check.
    /// </summary>
    public ICollection<CellWorkflowVNextRun> Runs { get; set; } = [];
}
