namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of user_mcp_servers.</summary>
public sealed class CellUserMcpServer
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ProposalDigest { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string? SourceDigest { get; set; }
    public string ConsentedBy { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public long? DisabledAt { get; set; }
    public string? Command { get; set; }
    public long ConsentedAt { get; set; }
    public string? Url { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string Transport { get; set; } = string.Empty;
    public string ArgsJson { get; set; } = string.Empty;
    public long SourceVersion { get; set; }
    public string ProposalJson { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ConfiguredEnvJson { get; set; } = string.Empty;

    public CellAccount? Account { get; set; }
}
