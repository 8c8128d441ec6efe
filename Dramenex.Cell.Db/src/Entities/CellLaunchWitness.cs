namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of launch_witnesses.</summary>
public sealed class CellLaunchWitness
{
    /// <summary>
    /// SessionId is the only required reference id here; the project, machine, workspace and
    /// environment ids are all optional.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    public string? EventId { get; set; }
    public long CreatedAt { get; set; }
    public string? Cwd { get; set; }
    public string? EnvironmentId { get; set; }
    /// <summary>
    /// Machine and RequestedMachine both point to CellMachineMembership but through separate ids,
    /// so they can name different machines.
    /// </summary>
    public string? MachineId { get; set; }
    public string? ProjectId { get; set; }
    public string? RequestedMachineId { get; set; }
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// Stage is nullable, so a witness can be stored without one.
    /// </summary>
    public string? Stage { get; set; }
    public string? WorkItemContextId { get; set; }
    public string? WorkspaceId { get; set; }

    public CellAccount? Account { get; set; }
    public CellMachineMembership? Machine { get; set; }
    public CellProject? Project { get; set; }
    public CellMachineMembership? RequestedMachine { get; set; }
    public CellSession? Session { get; set; }
    public CellWorkspace? Workspace { get; set; }
}
