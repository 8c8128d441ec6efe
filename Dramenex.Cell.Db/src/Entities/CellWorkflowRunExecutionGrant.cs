namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_run_execution_grants.</summary>
public sealed class CellWorkflowRunExecutionGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// Many identifiers below are optional. Only the non-nullable strings default to empty.
    /// </summary>
    public string? AttemptId { get; set; }
    public string? DraftExecutionSourceId { get; set; }
    public string? ExecutionId { get; set; }
    public string? InvocationDigest { get; set; }
    public string? PlanDigest { get; set; }
    public string Purpose { get; set; } = string.Empty;
    public string? ResultId { get; set; }
    public string? TargetId { get; set; }
    public string? WorkId { get; set; }
    public string? WorkIdentityDigest { get; set; }
    public string? ProducerAttemptId { get; set; }
    public string? ProducerExecutionId { get; set; }
    public string? ProducerIntentId { get; set; }
    public string? ProducerManifestDigest { get; set; }
    public string? ProducerResultId { get; set; }
    public string? PublishedPermissionsDigest { get; set; }
    public string? PublishedResultIntentDigest { get; set; }
    public string? ReferenceId { get; set; }
    public string? ReferenceIntentId { get; set; }
    public string? ReferenceKind { get; set; }
    public string? ResultConsumptionPolicyDigest { get; set; }
    public string? ResultOperation { get; set; }
    public string? ResultOperationIntentId { get; set; }
    /// <summary>
    /// WriterFencingToken is a long starting at 0.
    /// </summary>
    public long WriterFencingToken { get; set; }
    /// <summary>
    /// IssuedAt, ExpiresAt and RevokedAt are DateTimeOffset and carry an offset, unlike the long
    /// timestamps on most entities here.
    /// </summary>
    public DateTimeOffset IssuedAt { get; set; }
    public string ExecutionSourceKind { get; set; } = string.Empty;
    /// <summary>
    /// RevocationReason and RevokedAt are separate nullable fields. This class does not require
    /// both.
    /// </summary>
    public string? RevocationReason { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string? InstanceId { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? VersionId { get; set; }
    public string? DeclaredWorkspaceRoot { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string WorkflowPrincipalId { get; set; } = string.Empty;
    public string NonceHash { get; set; } = string.Empty;
    /// <summary>
    /// AllowedRootsJson, AllowedOperationsJson and ProviderLeaseIdsJson are raw JSON text and are
    /// not parsed here.
    /// </summary>
    public string AllowedRootsJson { get; set; } = string.Empty;
    public string ExecutionSourceId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string WorkflowId { get; set; } = string.Empty;
    public string ExecutionOwner { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    /// <summary>
    /// WorkspaceRoot is required text, while DeclaredWorkspaceRoot above is optional. They are
    /// separate fields.
    /// </summary>
    public string WorkspaceRoot { get; set; } = string.Empty;
    public string AllowedOperationsJson { get; set; } = string.Empty;
    public string OperationKey { get; set; } = string.Empty;
    public string ProviderLeaseIdsJson { get; set; } = string.Empty;
    public DateTimeOffset? RevokedAt { get; set; }
    /// <summary>
    /// TokenHash and NonceHash are stored as given, and no hashing happens in this class.
    /// </summary>
    public string TokenHash { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// AttemptNumber and the three version fields below are ints starting at 0.
    /// </summary>
    public int AttemptNumber { get; set; }
    public int AccountSecurityVersion { get; set; }
    public int PolicyVersion { get; set; }
    public int MachineCredentialVersion { get; set; }
}
