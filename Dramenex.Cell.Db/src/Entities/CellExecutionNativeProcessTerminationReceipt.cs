namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of execution_native_process_termination_receipts.</summary>
public sealed class CellExecutionNativeProcessTerminationReceipt
{
    public string AccountId { get; set; } = string.Empty;
    public string EvidenceDigest { get; set; } = string.Empty;
    public string RequestNonce { get; set; } = string.Empty;
    public string RequestDigest { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string ExecutionId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string AttemptId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    /// <summary>
    /// Fence is held as text here, unlike the long fence values on occupancy and challenge rows.
    /// </summary>
    public string Fence { get; set; } = string.Empty;
    public string ClaimId { get; set; } = string.Empty;
    public string AdmissionLeaseId { get; set; } = string.Empty;
    public string AdmissionReservationDigest { get; set; } = string.Empty;
    public string GrantId { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public string CanonicalWorkPlanDigest { get; set; } = string.Empty;
    public string InvocationDigest { get; set; } = string.Empty;
    public string TerminalState { get; set; } = string.Empty;
    public long FinishedAtUnixMilliseconds { get; set; }
    public long IssuedAtUnixMilliseconds { get; set; }
    public long ExpiresAtUnixMilliseconds { get; set; }
    public string CurrentGrantGeneration { get; set; } = string.Empty;
    public string MachineBindingGeneration { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// Only ProofKind, OwnerGeneration and the observed, consumed and acknowledged timestamps are
    /// nullable. Every other column reads as empty or 0 when unset.
    /// </summary>
    public string? ProofKind { get; set; }
    public long? ObservedAtUnixMilliseconds { get; set; }
    public long? ConsumedAtUnixMilliseconds { get; set; }
    public string? OwnerGeneration { get; set; }
    public long? AcknowledgedAtUnixMilliseconds { get; set; }
    public long CreatedAtUnixMilliseconds { get; set; }
}
