namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of execution_native_live_scope_challenges.</summary>
public sealed class CellExecutionNativeLiveScopeChallenge
{
    public string AccountId { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public string RequestDigest { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string ExecutionId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    /// <summary>
    /// AttemptNumber and the version counters read as 0 when unset, while string columns read as
    /// empty text.
    /// </summary>
    public int AttemptNumber { get; set; }
    public string AttemptId { get; set; } = string.Empty;
    public string OperationKey { get; set; } = string.Empty;
    public string ObservedRunOwner { get; set; } = string.Empty;
    public long ObservedRunLeaseExpiresAtUnixMilliseconds { get; set; }
    public int ObservedRunRevision { get; set; }
    public long ClaimLeaseExpiresAtUnixMilliseconds { get; set; }
    public string ClaimId { get; set; } = string.Empty;
    public string AdmissionLeaseId { get; set; } = string.Empty;
    public string AdmissionClaimId { get; set; } = string.Empty;
    public string AdmissionReservationDigest { get; set; } = string.Empty;
    public string MachinePrincipalId { get; set; } = string.Empty;
    public int MachineCredentialVersion { get; set; }
    public int AccountSecurityVersion { get; set; }
    public int PolicyVersion { get; set; }
    public string MachineBindingGeneration { get; set; } = string.Empty;
    public string GrantId { get; set; } = string.Empty;
    public string GrantGeneration { get; set; } = string.Empty;
    /// <summary>
    /// WriterFencingToken is a long. Every field ending in UnixMilliseconds is a long as well.
    /// </summary>
    public long WriterFencingToken { get; set; }
    public string WorkIdentityDigest { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public string CanonicalWorkPlanDigest { get; set; } = string.Empty;
    public string InvocationDigest { get; set; } = string.Empty;
    public int PlanVersion { get; set; }
    public string NativeOperationId { get; set; } = string.Empty;
    public string PinJson { get; set; } = string.Empty;
    public string PinDigest { get; set; } = string.Empty;
    public string? ProposedControllerOwner { get; set; }
    public long IssuedAtUnixMilliseconds { get; set; }
    public long ExpiresAtUnixMilliseconds { get; set; }
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// ProofKind through ConsumedAtUnixMilliseconds are nullable and stay null on a row that never
    /// sets them.
    /// </summary>
    public string? ProofKind { get; set; }
    public long? ObservedAtUnixMilliseconds { get; set; }
    /// <summary>
    /// Null here is distinct from a count of 0.
    /// </summary>
    public int? KernelScopeProcessCount { get; set; }
    public string? OwnerGeneration { get; set; }
    public long? ConsumedAtUnixMilliseconds { get; set; }
    public long CreatedAtUnixMilliseconds { get; set; }
}
