/*
 * Immutable records describing a stored schedule, the result of claiming it, and the fires a claim
 * yields.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Each fire carries its own timezone and jitter in milliseconds.
/// </summary>
public sealed record WorkflowVNextScheduleFire(
    long CivilAt,
    long FireAt,
    int JitterMs,
    string Timezone,
    string Identity,
    string Reason);

/// <summary>
/// Only Admitted and Reason are required; the other members default to null.
/// </summary>
public sealed record WorkflowVNextScheduleClaim(
    bool Admitted,
    string? Reason,
    WorkflowVNextScheduleRecord? Schedule = null,
    IReadOnlyList<WorkflowVNextScheduleFire>? Fires = null,
    long? PreservedNextFireAt = null);

/// <summary>
/// The schedule definition stays an unparsed JsonElement.
/// </summary>
public sealed record WorkflowVNextScheduleRecord(
    string Id,
    string AccountId,
    string InstanceId,
    string ScheduleId,
    string Kind,
    string Timezone,
    string TzdataVersion,
    string DefinitionHash,
    string Status,
    string Misfire,
    string Overlap,
    int JitterMs,
    long? NextFireAt,
    long? LastFireAt,
    bool InFlight,
    string? LeaseOwner,
    long? LeaseExpiresAt,
    int FenceGeneration,
    long CreatedAt,
    long UpdatedAt,
    System.Text.Json.JsonElement Schedule,
    IReadOnlyList<WorkflowVNextScheduleAudit> Audit);
