namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workspaces.</summary>
public sealed class CellWorkspace
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string Cwd { get; set; } = string.Empty;
    public string? DefaultModel { get; set; }
    public string? DefaultPermissionMode { get; set; }
    public string? DefaultReasoningEffort { get; set; }
    /// <summary>
    /// This is unique together with AccountId and ProjectId, so there is one workspace per project
    /// per execution environment.
    /// </summary>
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public string? LastCheckpointId { get; set; }
    public string? LastError { get; set; }
    public long? LastSyncedAt { get; set; }
    public string? MemoryRoot { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    /// <summary>
    /// Allowed values are preparing, ready, stale and failed. LastError must be non-empty when
    /// State is failed and null otherwise.
    /// </summary>
    public string State { get; set; } = string.Empty;
    public long SyncRevision { get; set; }
    public string Title { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }

    public CellAccount? Account { get; set; }
    public CellExecutionEnvironment? ExecutionEnvironment { get; set; }
    public CellProject? Project { get; set; }
    public ICollection<CellSession> Sessions { get; set; } = [];
}
