/*
 * Immutable value records describing a native execution's stored state and a claim on it.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record DurableNativeExecutionRecord(string ExecutionId,string AccountId,string MachineId,string TargetId,string PayloadHash,string State,bool CancelRequested,int AttemptCount,string? ClaimId,long? ClaimLeaseExpiresAt,long? StartedAt,int? ExitCode,string? ErrorCode,bool OutputTruncated);
/// <summary>
/// The claim id and lease expiry are non-nullable here, unlike the nullable claim fields on the
/// wrapped record.
/// </summary>
public sealed record DurableNativeExecutionClaim(DurableNativeExecutionRecord Record,string ClaimId,long LeaseExpiresAt);
