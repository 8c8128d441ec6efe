namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of machine_memberships.</summary>
public sealed class CellMachineMembership
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// CapabilitiesJson, PrincipalId, PrincipalKind and ProjectRoot are required; the version,
    /// label and platform fields are optional.
    /// </summary>
    public string CapabilitiesJson { get; set; } = string.Empty;
    public string? DaemonVersion { get; set; }
    public string? Label { get; set; }
    public string? Platform { get; set; }
    public string PrincipalId { get; set; } = string.Empty;
    public string PrincipalKind { get; set; } = string.Empty;
    /// <summary>
    /// Priority is a nullable int, so a missing priority is null rather than zero.
    /// </summary>
    public int? Priority { get; set; }
    public string ProjectRoot { get; set; } = string.Empty;
    public string? HostInstanceId { get; set; }

    public CellAccount? Account { get; set; }
    /// <summary>
    /// ExecutionEnvironments starts as an empty collection, so a new instance never holds null
    /// here.
    /// </summary>
    public ICollection<CellExecutionEnvironment> ExecutionEnvironments { get; set; } = [];
    public CellAuthPrincipal? Principal { get; set; }
}
