/*
 * Describes one execution environment of an account, by default a "host" kind on the "native"
 * backend, optionally tied to a machine membership. It holds lifecycle and health status, JSON
 * text for resource limits, usage and capabilities, an optional image and persistent storage, and
 * the workspaces placed in it.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellExecutionEnvironment
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Kind { get; set; } = "host";
    public string Name { get; set; } = string.Empty;
    public string Backend { get; set; } = "native";
    public string? MachineId { get; set; }
    public string LifecycleState { get; set; } = "running";
    public string HealthStatus { get; set; } = "unknown";
    public bool IsDefault { get; set; }
    /// <summary>
    /// Limits and usage default to the empty JSON object "{}" and capabilities to the empty array
    /// "[]", so on a new row these fields parse as empty values.
    /// </summary>
    public string ResourceLimitsJson { get; set; } = "{}";
    public string ResourceUsageJson { get; set; } = "{}";
    public string CapabilitiesJson { get; set; } = "[]";
    public string Color { get; set; } = "#64748b";
    public string? Image { get; set; }
    public string? HealthDetail { get; set; }
    public string? PersistentStorageId { get; set; }
    public string? PersistentRoot { get; set; }
    public string? OperationTaskId { get; set; }
    public string? WorkerReportJson { get; set; }
    public long? WorkerReportReceivedAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? LastStartedAt { get; set; }
    public long? LastStoppedAt { get; set; }
    public CellAccount? Account { get; set; }
    public CellMachineMembership? Machine { get; set; }
    public ICollection<CellWorkspace> Workspaces { get; set; } = [];
}
