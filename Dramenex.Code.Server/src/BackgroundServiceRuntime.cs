/*
 * Declares immutable records that carry runtime limits with defaults, a four-part identity key,
 * lease state with a checkpoint, and event results.
 */
namespace Dramenex.Code.Server;

/// <summary>
/// Defaults are in milliseconds and bytes: MaximumIntervalMs of 86,400,000 is one day, and
/// MaxResultBytes works out to 131,072.
/// </summary>
internal sealed record BackgroundServiceRuntimeOptions(
    int MinimumIntervalMs = 1000,
    int MaximumIntervalMs = 86_400_000,
    int MaxConcurrentInvocations = 4,
    int TickIntervalMs = 500,
    int LeaseDurationMs = 60_000,
    int MaxCheckpointBytes = 1_048_576,
    int MaxResultBytes = 128 * 1024,
    int MaxEventsPerWake = 64);

internal sealed record BackgroundServiceKey(
    string AccountId,
    string PackageId,
    string PackageDigest,
    string ContributionId);

internal sealed record BackgroundServiceLease(
    BackgroundServiceKey Key,
    string LeaseId,
    long Generation,
    string CheckpointJson,
    bool Initialized,
    int IntervalMs,
    int TimeoutMs);

internal sealed record BackgroundServiceEventResult(
    string Type,
    string DataJson,
    string? IdempotencyKey);
