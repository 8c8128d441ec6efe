namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of user_mcp_approval_tickets.</summary>
public sealed class CellUserMcpApprovalTicket
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public string ProposalDigest { get; set; } = string.Empty;
    public string ProofNonce { get; set; } = string.Empty;
    public long IssuedAt { get; set; }
    /// <summary>
    /// IssuedAt and ExpiresAt are plain longs, and no order between them is enforced here.
    /// </summary>
    public long ExpiresAt { get; set; }
    /// <summary>
    /// ConsumedAt and ConsumedServerId are both nullable. This class does not keep them set or
    /// unset together.
    /// </summary>
    public long? ConsumedAt { get; set; }
    public string? ConsumedServerId { get; set; }

    /// <summary>
    /// Account stays null until assigned, and AccountId is not updated from it here.
    /// </summary>
    public CellAccount? Account { get; set; }
}
