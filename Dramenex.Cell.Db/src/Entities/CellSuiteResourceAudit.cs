namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_resource_audit.</summary>
public sealed class CellSuiteResourceAudit
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string ResourceId { get; set; } = string.Empty;
    /// <summary>
    /// ApplicationId and PrincipalId are both optional, so an audit row can record neither.
    /// </summary>
    public string? ApplicationId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? PrincipalId { get; set; }
    public long CreatedAt { get; set; }
}
