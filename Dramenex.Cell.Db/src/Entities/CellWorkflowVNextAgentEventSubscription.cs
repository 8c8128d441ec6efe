namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_agent_event_subscriptions.</summary>
public sealed class CellWorkflowVNextAgentEventSubscription
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string BuildProfileId { get; set; } = string.Empty;
    public string ConsumerWorkerId { get; set; } = string.Empty;
    public string ContractRef { get; set; } = string.Empty;
    public string OutputArtifactId { get; set; } = string.Empty;
    public string BoundLockHash { get; set; } = string.Empty;
    public string OwnershipSignalFamily { get; set; } = string.Empty;
    public string OwnershipSignalKey { get; set; } = string.Empty;
    public string OwnershipSignalVersion { get; set; } = string.Empty;
    /// <summary>
    /// AuthorityProfileJson and PayloadMappingJson are raw JSON text and are not parsed here.
    /// </summary>
    public string AuthorityProfileJson { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// LastDeliveredCursor is an int while Cursor is a long, so a cursor above int.MaxValue does
    /// not fit here.
    /// </summary>
    public int LastDeliveredCursor { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long Cursor { get; set; }
    public string GrantPrincipalId { get; set; } = string.Empty;
    /// <summary>
    /// GrantedAt has no nullable form and reads 0 until set.
    /// </summary>
    public long GrantedAt { get; set; }
    public string GrantApplicationId { get; set; } = string.Empty;
    public string SourceEventType { get; set; } = string.Empty;
    public string SourceDefinitionId { get; set; } = string.Empty;
    public string InstructionTemplate { get; set; } = string.Empty;
    public string SourceVersionId { get; set; } = string.Empty;
    /// <summary>
    /// SourceSchemaVersion is an int starting at 0.
    /// </summary>
    public int SourceSchemaVersion { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public string PayloadMappingJson { get; set; } = string.Empty;
    public string GrantClientDeviceId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    /// <summary>
    /// A null RevokedAt means no revocation time is recorded.
    /// </summary>
    public long? RevokedAt { get; set; }
    /// <summary>
    /// LeaseExpiresAt and LeaseOwner are both nullable. This class does not keep them set together.
    /// </summary>
    public long? LeaseExpiresAt { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public string? LeaseOwner { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
}
