/*
 * Holds a revisioned link between a canonical record and a provider's own record id, plus the
 * string values that name each kind of process record.
 */
using System;

namespace Dramenex.Contracts.ProjectIntelligence;
/// <summary>
/// PredecessorRevision is nullable, so a revision can stand with no earlier revision recorded.
/// </summary>
public sealed record ProjectIntelligenceProviderRecordMappingRevision(
    string MappingId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string CanonicalRecordId,
    long CanonicalRecordRevision,
    string ProviderId,
    string ProviderRecordId,
    string IndexStatus,
    string LastOperationId,
    DateTimeOffset UpdatedAtUtc);
public static class ProjectIntelligenceProcessRecordKind
{
    /// <summary>
    /// Stored values do not always match the field names; Coverage is stored as "mapping_coverage"
    /// and Answer as "clarification_answer".
    /// </summary>
    public const string MappingRun = "mapping_run";
    public const string MappingStage = "mapping_stage";
    public const string Coverage = "mapping_coverage";
    public const string Clarification = "clarification";
    public const string Answer = "clarification_answer";
    public const string Finding = "review_finding";
    public const string Draft = "mapping_draft";
    /// <summary>
    /// Joins the two ids with a colon, so run "r1" and stage "parse" give "r1:parse".
    /// </summary>
    public static string StageId(string runId, string stageId) => $"{runId}:{stageId}";
}
