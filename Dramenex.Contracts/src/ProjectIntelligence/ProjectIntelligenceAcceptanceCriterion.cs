/*
 * Record pairing a criterion statement with its verification status and its evidence links.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceAcceptanceCriterion(
    string CriterionId,
    string Statement,
    string VerificationStatus,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence);
