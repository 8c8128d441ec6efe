namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of user_mcp_servers.</summary>
public sealed class CellUserMcpServer
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    /// <summary>
    /// Url and Command are both optional. This class does not require either one for any Transport.
    /// </summary>
    public string? Url { get; set; }
    public string ConsentedBy { get; set; } = string.Empty;
    /// <summary>
    /// ProposalJson, ConfiguredEnvJson and ArgsJson are raw JSON text and are not parsed here.
    /// </summary>
    public string ProposalJson { get; set; } = string.Empty;
    public string? SourceDigest { get; set; }
    public string ProposalDigest { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string ConfiguredEnvJson { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Command { get; set; }
    public long SourceVersion { get; set; }
    /// <summary>
    /// DisabledAt and Enabled are independent, so setting one leaves the other unchanged.
    /// </summary>
    public long? DisabledAt { get; set; }
    /// <summary>
    /// Enabled is false on a new instance.
    /// </summary>
    public bool Enabled { get; set; }
    public long CreatedAt { get; set; }
    public string ArgsJson { get; set; } = string.Empty;
    public long ConsentedAt { get; set; }

    public CellAccount? Account { get; set; }
    /// <summary>
    /// Revision is an int starting at 0, unlike SourceVersion, which is a long.
    /// </summary>
    public int Revision { get; set; }
}
