namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of project_intelligence_read_grants.</summary>
public sealed class CellProjectIntelligenceReadGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// Times on this grant are DateTimeOffset, unlike the long timestamps on project rows.
    /// </summary>
    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>
    /// ParentGrantId is nullable, so a grant may have no parent.
    /// </summary>
    public string? ParentGrantId { get; set; }
    public string ClientPrincipalId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// AllowsChildSessions starts false on a new instance.
    /// </summary>
    public bool AllowsChildSessions { get; set; }
    public string? RevocationReason { get; set; }
    /// <summary>
    /// A new instance starts with ClientPrincipalKind set to "client" rather than empty.
    /// </summary>
    public string ClientPrincipalKind { get; set; } = "client";

    public CellAccount? Account { get; set; }
    public CellAuthPrincipal? ClientPrincipal { get; set; }
    public CellExecutionEnvironment? ExecutionEnvironment { get; set; }
    public CellProject? Project { get; set; }
    public CellSession? Session { get; set; }
    public CellWorkspace? Workspace { get; set; }
}
