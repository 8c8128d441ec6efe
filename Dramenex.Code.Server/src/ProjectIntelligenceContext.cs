/*
 * Immutable records carrying the current evidence, sources, work steps and acceptance criteria for
 * project intelligence; each is keyed by an identifier, and all but criteria carry a revision.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// Records compare by value, so two evidence contexts are equal only when every field, including
/// both revision numbers, matches.
/// </summary>
internal sealed record ProjectIntelligenceCurrentEvidenceContext(
    string EvidenceId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string SourceId,
    long SourceRevision,
    string SourceFamilyId,
    string Locator,
    string ContentDigest,
    string EvidenceClass);

internal sealed record ProjectIntelligenceCurrentSourceContext(
    string SourceId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string Kind,
    string Locator,
    string ContentDigest);

internal sealed record ProjectIntelligenceCurrentWorkStepContext(
    string StepId,
    long Revision,
    string Title,
    string ExecutionStatus,
    string VerificationStatus);

internal sealed record ProjectIntelligenceCurrentAcceptanceCriterionContext(
    string CriterionId,
    string Statement,
    string VerificationStatus);
