namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of user_mcp_server_audit.</summary>
public sealed class CellUserMcpServerAudit
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// ProposalDigest and Detail are optional.
    /// </summary>
    public string? ProposalDigest { get; set; }
    /// <summary>
    /// The event time here is named At, not CreatedAt.
    /// </summary>
    public long At { get; set; }
    public string ActorPrincipalId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public string ServerId { get; set; } = string.Empty;

    /// <summary>
    /// Account stays null until assigned.
    /// </summary>
    public CellAccount? Account { get; set; }
}
