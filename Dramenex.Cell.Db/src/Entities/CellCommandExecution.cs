/*
 * Stores one command to run on a machine target for an account: the command, working directory,
 * timeout, idempotency key and payload hash, and a state that starts at "queued". It also keeps
 * claim and attempt data, optional canonical JSON documents with their digests, and result fields.
 * Outputs collects the output chunks as CellCommandExecutionOutput rows.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed partial class CellCommandExecution
{
    public string? ExecutionProfile { get; set; }
    public string? WorkIdentityJson { get; set; }
    public string? InvocationDigest { get; set; }
    public string? CanonicalInvocationJson { get; set; }
    public string? CanonicalWorkPlanJson { get; set; }
    public string? CanonicalWorkPlanDigest { get; set; }
    public string? OriginalExecutionOwner { get; set; }
    public string? NativeAdmissionLeaseId { get; set; }
    public string? NativeAdmissionClaimId { get; set; }
    public string? AtStartCleanupPinJson { get; set; }
    public string? AtStartCleanupPinDigest { get; set; }
    public string? NativeStartedIsolationProofJson { get; set; }
    public string? ExecutionResultId { get; set; }
    public string? ResultReceiptJson { get; set; }
    public string? SourceTrust { get; set; }
    public string? SessionId { get; set; }
    public string? PrincipalId { get; set; }
    public string? ClaimId { get; set; }
    public long? ClaimLeaseExpiresAt { get; set; }
    /// <summary>
    /// AttemptCount starts at 0 and CancelRequested at false. ExitCode stays null until set, so a
    /// null exit code is distinct from an exit code of 0.
    /// </summary>
    public int AttemptCount { get; set; }
    public bool CancelRequested { get; set; }
    public int? ExitCode { get; set; }
    public string? ErrorCode { get; set; }
    public bool OutputTruncated { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? DispatchedAt { get; set; }
    public long? StartedAt { get; set; }
    public long? FinishedAt { get; set; }
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string State { get; set; } = "queued";
    public string IdempotencyKey { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    /// <summary>
    /// With the defaults, a new row has working directory ".", a 60000 ms (60 second) timeout and
    /// an empty command.
    /// </summary>
    public string Cwd { get; set; } = ".";
    public int TimeoutMs { get; set; } = 60000;
    public CellAccount? Account { get; set; }
    public ICollection<CellCommandExecutionOutput> Outputs { get; set; } = [];
}
