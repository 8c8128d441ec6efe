/*
 * Immutable positional records that hold queue entries, admit and fence results, and audit rows,
 * with value-based equality on every listed field.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record ConcurrencyQueueEntry(string RequestId, string InstanceId, string RunId, string Owner, ConcurrencyPolicyState Policy, string SlotKind, long EnqueuedAt);
/// <summary>
/// Every parameter after Action defaults to null, so a result only needs the fields that apply to
/// it.
/// </summary>
public sealed record ConcurrencyAdmitResult(bool Admitted, string Action, string? Reason = null, string? Outcome = null, ConcurrencyLeaseState? Lease = null, ConcurrencyLeaseState? Cancelled = null, ConcurrencyQueueEntry? Queued = null);
public sealed record ConcurrencyFenceResult(bool Accepted, string? Reason = null, ConcurrencyLeaseState? Lease = null, ConcurrencyLeaseState? Promoted = null, bool Reused = false);
/// <summary>
/// Generation and Reason are nullable.
/// </summary>
public sealed record ConcurrencyAuditEntry(long At, string Action, string Type, string LeaseId, string Owner, int? Generation, string FencingToken, string? Reason, string ScopeKey);
