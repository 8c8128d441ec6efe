/*
 * Records one cleanup receipt for a command execution on a machine target. It holds the claim and
 * admission lease, a JSON pin with its digest, the command's state with its finish and update
 * times, and the machine principal with its version counters. It also holds a request nonce,
 * request and evidence digests, and a state that starts at "pending". The long time fields are
 * named in Unix milliseconds. Issue, expiry and creation times are required, while observation,
 * consumption, admission release and acknowledgement stay null until set.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellExecutionNativeAtStartCleanupReceipt
{
    public string AccountId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string ExecutionId { get; set; } = string.Empty;
    public string ClaimId { get; set; } = string.Empty;
    public string AdmissionLeaseId { get; set; } = string.Empty;
    public string AdmissionReservationDigest { get; set; } = string.Empty;
    public string PinDigest { get; set; } = string.Empty;
    public string CommandState { get; set; } = string.Empty;
    public string PinJson { get; set; } = string.Empty;
    public long CommandFinishedAtUnixMilliseconds { get; set; }
    public long CommandUpdatedAtUnixMilliseconds { get; set; }
    public string MachinePrincipalId { get; set; } = string.Empty;
    public int MachineCredentialVersion { get; set; }
    public int MachineAccountSecurityVersion { get; set; }
    public string RequestNonce { get; set; } = string.Empty;
    public string RequestDigest { get; set; } = string.Empty;
    public string EvidenceDigest { get; set; } = string.Empty;
    public long IssuedAtUnixMilliseconds { get; set; }
    public long ExpiresAtUnixMilliseconds { get; set; }
    public string? ProofKind { get; set; }
    public long? ObservedAtUnixMilliseconds { get; set; }
    public long? ConsumedAtUnixMilliseconds { get; set; }
    public string? OwnerGeneration { get; set; }
    public long? AdmissionReleasedAtUnixMilliseconds { get; set; }
    public long? AcknowledgedAtUnixMilliseconds { get; set; }
    public long CreatedAtUnixMilliseconds { get; set; }
    public string State { get; set; } = "pending";
}
