/*
 * Defines an immutable positional record holding one activation's states, identifiers, counters,
 * flags and optional raw JSON payloads.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Checkpoint, Cursor and LastError remain unparsed JsonElement values whose shape nothing here
/// checks, while LastEventAt and NextRetryAt may be null.
/// </summary>
public sealed record SupervisorActivationSnapshot(string Id, string InstanceId, string AccountId, string VersionId, string DesiredState, string ObservedState, string Health, JsonElement? Checkpoint, JsonElement? Cursor, string LastEventId, long? LastEventAt, JsonElement? LastError, long? NextRetryAt, string ResourceOwner, string DegradationReason, string ProcessOwner, string SessionId, string LeaseId, string FencingToken, int Generation, int ReconnectAttempt, int SessionCount, int ProcessCount, string SingletonKey, string AdapterDigest, bool Sleeping, bool OccupiesSingleton, bool Quarantined, bool Revoked, int EmittedEventCount, long UpdatedAt);
