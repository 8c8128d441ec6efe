namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_host_leases.</summary>
public sealed class CellSuiteHostLease
{
    public string Id { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string HostInstanceId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string ProcessGraphId { get; set; } = string.Empty;
    /// <summary>
    /// Generation starts at 0 on a new instance.
    /// </summary>
    public long Generation { get; set; }
}
