namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of project_intelligence_session_execution_grants.</summary>
public sealed class CellProjectIntelligenceSessionExecutionGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ClientPrincipalId { get; set; } = string.Empty;
    /// <summary>
    /// A new instance starts with ClientPrincipalKind set to "client", matching the read grant.
    /// </summary>
    public string ClientPrincipalKind { get; set; } = "client";
    public string ProjectId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    /// <summary>
    /// WorkItemId is required, unlike on the read grant, which has no work item.
    /// </summary>
    public string WorkItemId { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// RevokedAt and RevocationReason are separate nullable columns.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; set; }
    public string? RevocationReason { get; set; }
}
