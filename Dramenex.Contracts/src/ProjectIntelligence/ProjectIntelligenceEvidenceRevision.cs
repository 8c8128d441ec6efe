using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>Evidence revision shape.</summary>
public sealed record ProjectIntelligenceEvidenceRevision(
    string EvidenceId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string SourceId,
    long SourceRevision,
    string SourceFamilyId,
    string Locator,
    string ContentDigest,
    string EvidenceClass,
    DateTimeOffset CapturedAtUtc);

/// <summary>Link from a claim to an evidence revision.</summary>
public sealed record ProjectIntelligenceEvidenceLink(
    string EvidenceId,
    long EvidenceRevision,
    string Relation);

/// <summary>Claim supersession pointer.</summary>
public sealed record ProjectIntelligenceClaimSupersessionReference(
    string ClaimId,
    long Revision);

/// <summary>Claim revision shape.</summary>
public sealed record ProjectIntelligenceClaimRevision(
    string ClaimId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Predicate,
    string Value,
    string AssertionKind,
    string Lifecycle,
    string EvidenceClass,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence,
    ProjectIntelligenceClaimSupersessionReference? Supersedes = null);
