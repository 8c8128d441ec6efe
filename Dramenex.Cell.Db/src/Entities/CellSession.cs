namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of sessions.</summary>
public sealed class CellSession
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// Active and Archived are separate bools, both false on a new instance.
    /// </summary>
    public bool Active { get; set; }
    public string? AgentState { get; set; }
    /// <summary>
    /// AgentStateVersion and MetadataVersion are ints that start at zero, independent of each
    /// other.
    /// </summary>
    public int AgentStateVersion { get; set; }
    public bool Archived { get; set; }
    public string? Attention { get; set; }
    public long CreatedAt { get; set; }
    public string? CreatedByAgentId { get; set; }
    /// <summary>
    /// DataEncryptionKey is nullable, so a session can be stored without one.
    /// </summary>
    public string? DataEncryptionKey { get; set; }
    public string? DefaultModel { get; set; }
    public string? DefaultPermissionMode { get; set; }
    public string? DefaultReasoningEffort { get; set; }
    public string? ExecutionEnvironmentId { get; set; }
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// LastActiveAt is required, while LastMessageAt stays null until set.
    /// </summary>
    public long LastActiveAt { get; set; }
    public long? LastMessageAt { get; set; }
    public string Metadata { get; set; } = string.Empty;
    public int MetadataVersion { get; set; }
    /// <summary>
    /// ParentSessionId is nullable, so a session may have no parent.
    /// </summary>
    public string? ParentSessionId { get; set; }
    public string? ProjectId { get; set; }
    /// <summary>
    /// Seq is an int that starts at zero on a new instance.
    /// </summary>
    public int Seq { get; set; }
    public string? SpawnReason { get; set; }
    public string Tag { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string? WorkspaceId { get; set; }
    public string? SessionPurpose { get; set; }

    public CellAccount? Account { get; set; }
    public CellExecutionEnvironment? ExecutionEnvironment { get; set; }
    /// <summary>
    /// Messages starts as an empty collection, so it is never null on a new instance.
    /// </summary>
    public ICollection<CellSessionMessage> Messages { get; set; } = [];
    public CellProject? Project { get; set; }
    public CellWorkspace? Workspace { get; set; }
}
