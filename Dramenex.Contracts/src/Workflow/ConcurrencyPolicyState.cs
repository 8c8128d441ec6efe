/*
 * Two immutable records describe concurrency control: a policy (optional maximum, overlap, scope
 * and slot settings as strings) and a lease carrying owner, generation, fencing token, expiry and
 * heartbeat times, and status.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record ConcurrencyPolicyState(
    int? MaxConcurrency,
    string Overlap,
    string Scope,
    string SingletonKey,
    string WaitingSlot,
    string HumanTaskSlot);

/// <summary>
/// ReleasedAt and CancelledAt default to null, so an active lease can be built without them.
/// </summary>
public sealed record ConcurrencyLeaseState(
    string Id,
    string InstanceId,
    string RunId,
    string Scope,
    string ResourceKey,
    string Owner,
    int Generation,
    string FencingToken,
    long ExpiresAt,
    long? HeartbeatAt,
    long CreatedAt,
    string Status,
    string SlotKind,
    string WaitingSlot,
    string HumanTaskSlot,
    string Overlap,
    int MaxConcurrency,
    string ScopeKey,
    long? ReleasedAt = null,
    long? CancelledAt = null);
