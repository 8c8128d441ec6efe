namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of project_writer_leases.</summary>
public sealed class CellProjectWriterLease
{
    /// <summary>
    /// AccountId and ProjectId are nullable here, and there is no Id member.
    /// </summary>
    public string? AccountId { get; set; }
    public string? ProjectId { get; set; }
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresAt is a long here, unlike the DateTimeOffset expiry on credential leases.
    /// </summary>
    public long ExpiresAt { get; set; }
    /// <summary>
    /// FencingToken is a long that starts at zero on a new instance.
    /// </summary>
    public long FencingToken { get; set; }
    public long UpdatedAt { get; set; }

    public CellAccount? Account { get; set; }
    public CellExecutionEnvironment? ExecutionEnvironment { get; set; }
    public CellProject? Project { get; set; }
}
