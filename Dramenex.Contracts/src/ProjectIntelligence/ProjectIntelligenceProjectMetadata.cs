/*
 * Defines the fixed string vocabularies used by project intelligence metadata and releases, plus
 * the records that carry project metadata, products and technologies. Each vocabulary class pairs
 * lowercase snake_case constants with an All set for membership checks. Record fields such as
 * Phase and Authority are plain strings, so the type system does not restrict their values.
 * PredecessorRevision lets one metadata revision name the revision it follows.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

public static class ProjectIntelligenceProjectPhase
{
    public const string Discovery = "discovery";
    public const string Prototyping = "prototyping";
    public const string Development = "development";
    public const string Stabilization = "stabilization";
    public const string Maintenance = "maintenance";
    /// <summary>
    /// Ordinal comparison makes membership exact and case-sensitive, so "Discovery" or " discovery"
    /// is not a member; the same holds for every All set below.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Discovery, Prototyping, Development, Stabilization, Maintenance
    };
}

public static class ProjectIntelligenceTechnologyAuthority
{
    public const string UserReported = "user_reported";
    public const string Inferred = "inferred";
    public const string Observed = "observed";
    public const string Corroborated = "corroborated";
    public const string Confirmed = "confirmed";
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        UserReported, Inferred, Observed, Corroborated, Confirmed
    };
}

public static class ProjectIntelligenceReleaseStatus
{
    public const string Planned = "planned";
    public const string Building = "building";
    public const string Verifying = "verifying";
    public const string Released = "released";
    public const string Withdrawn = "withdrawn";
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Planned, Building, Verifying, Released, Withdrawn
    };
}

public static class ProjectIntelligenceReleaseEvidenceState
{
    public const string Unknown = "unknown";
    public const string Reported = "reported";
    public const string Verified = "verified";
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Unknown, Reported, Verified
    };
}

/// <summary>
/// Each kind pairs a relation (included, affected, fixed) with how far it is established, from
/// reported or targeted up to verified or released.
/// </summary>
public static class ProjectIntelligenceReleaseRelationKind
{
    public const string IncludedReported = "included_reported";
    public const string AffectedReported = "affected_reported";
    public const string AffectedVerified = "affected_verified";
    public const string FixedTarget = "fixed_target";
    public const string FixedVerified = "fixed_verified";
    public const string FixedReleased = "fixed_released";
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        IncludedReported, AffectedReported, AffectedVerified, FixedTarget,
        FixedVerified, FixedReleased
    };
}

/// <summary>
/// Phase is a plain string to test against ProjectIntelligenceProjectPhase.All; the last two
/// parameters default to null, so positional construction with nine arguments still compiles.
/// </summary>
public sealed record ProjectIntelligenceProjectMetadata(
    string ProjectMetadataId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string? Description,
    IReadOnlyList<ProjectIntelligenceEvidenceLink>? DescriptionEvidence,
    IReadOnlyList<ProjectIntelligenceTechnology>? Technologies,
    string Phase,
    string? PhaseChangeReason,
    long? PhasePolicyApplicationRevision = null,
    IReadOnlyList<ProjectIntelligenceProduct>? Products = null);

public sealed record ProjectIntelligenceProduct(
    string ProductId,
    string Name,
    string? Description);

/// <summary>
/// Authority is a plain string to check against ProjectIntelligenceTechnologyAuthority.All;
/// RepositoryId and SubprojectId are optional, so a technology need not be tied to either.
/// </summary>
public sealed record ProjectIntelligenceTechnology(
    string Technology,
    string? VersionRange,
    string? Role,
    string? RepositoryId,
    string? SubprojectId,
    string Authority,
    IReadOnlyList<ProjectIntelligenceEvidenceLink>? Evidence);
