namespace Dramenex.Cell.Db.Snapshot;

/// <summary>
/// A plain row with no checks. Required text starts as an empty string and optional text as null.
/// The *Json fields hold text that is not parsed here.
/// </summary>
public sealed class CellProjectRow
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? RepositoryUrl { get; set; }
    public string? RepositoryDefaultBranch { get; set; }
    public string? GitConnectionId { get; set; }
    public bool ProjectIntelligenceEnabled { get; set; }
    public string? DefaultModel { get; set; }
    public string? DefaultReasoningEffort { get; set; }
    public string? DefaultPermissionMode { get; set; }
    public string? McpDefaultsJson { get; set; }
    public string? RulesMd { get; set; }
    public string? SystemPromptMode { get; set; }
    public string? SystemPrompt { get; set; }
    public string? MemoryRoot { get; set; }
    public string? Origin { get; set; }
    public string? ImportSourceKey { get; set; }
    public string? ImportMetadataJson { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

/// <summary>
/// A new instance has State "ready" and SyncRevision 0 until a reader sets them.
/// </summary>
public sealed class CellWorkspaceRow
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Cwd { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public string? DefaultModel { get; set; }
    public string? DefaultReasoningEffort { get; set; }
    public string? DefaultPermissionMode { get; set; }
    public string? MemoryRoot { get; set; }
    public string State { get; set; } = "ready";
    public long SyncRevision { get; set; }
    public string? LastCheckpointId { get; set; }
    /// <summary>
    /// Nullable, unlike CreatedAt and UpdatedAt, which read as 0 when unset.
    /// </summary>
    public long? LastSyncedAt { get; set; }
    public string? LastError { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

/// <summary>
/// Metadata and AgentState each carry their own version counter, and both counters start at 0. Kind
/// is empty rather than null when unset.
/// </summary>
public sealed class CellSessionRow
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string Metadata { get; set; } = string.Empty;
    public int MetadataVersion { get; set; }
    public string? AgentState { get; set; }
    public int AgentStateVersion { get; set; }
    public string? DataEncryptionKey { get; set; }
    public int Seq { get; set; }
    public bool Active { get; set; }
    public bool Archived { get; set; }
    public string? Attention { get; set; }
    public string? WorkspaceId { get; set; }
    public string? ProjectId { get; set; }
    public string? ExecutionEnvironmentId { get; set; }
    public string? ParentSessionId { get; set; }
    public string? CreatedByAgentId { get; set; }
    public string? SpawnReason { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? SessionPurpose { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long LastActiveAt { get; set; }
    public long? LastMessageAt { get; set; }
}

/// <summary>
/// ContentCiphertext is kept as text and is not decrypted here. Seq is required and reads as 0 when
/// unset, while LocalId is optional.
/// </summary>
public sealed class CellMessageRow
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public int Seq { get; set; }
    public string? LocalId { get; set; }
    public string ContentType { get; set; } = string.Empty;
    public string ContentCiphertext { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

/// <summary>
/// Unlike the other rows, AccountId and Key are nullable, so a row with either one unset can be
/// represented.
/// </summary>
public sealed class CellKvRow
{
    public string? AccountId { get; set; }
    public string? Key { get; set; }
    public string Value { get; set; } = string.Empty;
    public int Version { get; set; }
}

/// <summary>
/// Scopes and Models start as empty lists, so a row that never fills them shows no entries rather
/// than null.
/// </summary>
public sealed class CellIntegrationAccountRow
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string? AuthMethodId { get; set; }
    public string? Label { get; set; }
    public string? SiteOrOrg { get; set; }
    public string? AccountHandle { get; set; }
    public List<string> Scopes { get; set; } = [];
    public List<string> Models { get; set; } = [];
    public bool ScopesProviderObserved { get; set; }
    public string? TokenPayload { get; set; }
    public long? TokenExpiresAt { get; set; }
    public string? Transport { get; set; }
    public string? MachineId { get; set; }
    public string HealthStatus { get; set; } = string.Empty;
    public string? HealthDetail { get; set; }
    public long? LastUsedAt { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}
