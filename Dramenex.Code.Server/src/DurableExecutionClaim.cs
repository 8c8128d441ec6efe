namespace Dramenex.Code.Server;

/// <summary>A leased execution and the fencing claim id that renew, start, append and complete must present.</summary>
internal sealed record DurableExecutionClaim(DurableExecutionSnapshot Snapshot, string ClaimId);
