namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of native_dependency_service_bindings.</summary>
public sealed class CellNativeDependencyServiceBinding
{
    /// <summary>
    /// All string columns here are non-nullable, including ProcessRef and MachineId.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string GenerationId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string PortName { get; set; } = string.Empty;
    /// <summary>
    /// ConsumedPackagesJson is required, so every binding carries a value here.
    /// </summary>
    public string ConsumedPackagesJson { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string ProcessRef { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;

    public CellAccount? Account { get; set; }
    public CellNativeDependencyGraphGeneration? Generation { get; set; }
}
