namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_run_provider_credential_leases.</summary>
public sealed class CellWorkflowRunProviderCredentialLease
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// WriterFencingToken starts at 0.
    /// </summary>
    public long WriterFencingToken { get; set; }
    public string WorkflowPrincipalId { get; set; } = string.Empty;
    public string BootstrapApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// IssuedAt, ClaimedAt, ExpiresAt and RevokedAt are DateTimeOffset values.
    /// </summary>
    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>
    /// Model and Capability are optional.
    /// </summary>
    public string? Model { get; set; }
    public string NonceHash { get; set; } = string.Empty;
    public string ExecutionSourceId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string? Capability { get; set; }
    /// <summary>
    /// A null ClaimedAt means no claim time is recorded.
    /// </summary>
    public DateTimeOffset? ClaimedAt { get; set; }
    public string ExecutionSourceKind { get; set; } = string.Empty;
    public string WorkflowId { get; set; } = string.Empty;
    /// <summary>
    /// SealedCredential is stored as given, and no sealing or unsealing happens in this class.
    /// </summary>
    public string SealedCredential { get; set; } = string.Empty;
    public string ExecutionOwner { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public string ProviderAccountCredentialFingerprint { get; set; } = string.Empty;
    public string ProviderAccountId { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public string OperationKey { get; set; } = string.Empty;
    public DateTimeOffset? RevokedAt { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// RevocationReason and RevokedAt are separate nullable fields.
    /// </summary>
    public string? RevocationReason { get; set; }
    /// <summary>
    /// AttemptNumber and the three version fields below are ints starting at 0.
    /// </summary>
    public int AttemptNumber { get; set; }
    public int AccountSecurityVersion { get; set; }
    public int PolicyVersion { get; set; }
    public int MachineCredentialVersion { get; set; }
}
