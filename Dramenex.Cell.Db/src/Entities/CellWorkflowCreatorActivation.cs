namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_creator_activations.</summary>
public sealed class CellWorkflowCreatorActivation
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// NonceExpiresAt and ExpiresAt are separate expiry times, and nothing here orders them.
    /// </summary>
    public long NonceExpiresAt { get; set; }
    public string ProfileRevisionId { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public string RuntimeDocumentSetHash { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    /// <summary>
    /// HostNonce is a long, while NonceHash is text. They are separate fields.
    /// </summary>
    public long HostNonce { get; set; }
    public string WorkflowPrincipalId { get; set; } = string.Empty;
    public string WorkflowIncarnationId { get; set; } = string.Empty;
    public string WorkflowCredentialRevocationProof { get; set; } = string.Empty;
    public string NonceHash { get; set; } = string.Empty;
    /// <summary>
    /// HostAttestationHash and OperationAuthorityIngressId are optional.
    /// </summary>
    public string? HostAttestationHash { get; set; }
    public string? OperationAuthorityIngressId { get; set; }
    public string State { get; set; } = string.Empty;
    public long ExpiresAt { get; set; }
    public long CreatedAt { get; set; }
    /// <summary>
    /// CompletedAt, FailedAt, ConsumedAt and RevokedAt are each nullable, and this class does not
    /// stop several being set at once. State is stored separately from all of them.
    /// </summary>
    public long? CompletedAt { get; set; }
    public long? FailedAt { get; set; }
    public string WorkflowDpopPublicKey { get; set; } = string.Empty;
    public string WorkflowKeyExchangePublicKey { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// WorkflowDeviceId and CodeDeviceId are optional, while the public key fields are required
    /// text that defaults to empty.
    /// </summary>
    public string? WorkflowDeviceId { get; set; }
    public string? CodeDeviceId { get; set; }
    public string WorkflowSigningPublicKey { get; set; } = string.Empty;
    public string LaunchTicketId { get; set; } = string.Empty;
    public string CodePrincipalId { get; set; } = string.Empty;
    /// <summary>
    /// LifecycleGeneration starts at 0.
    /// </summary>
    public long LifecycleGeneration { get; set; }
    public long? ConsumedAt { get; set; }
    public long? RevokedAt { get; set; }
}
