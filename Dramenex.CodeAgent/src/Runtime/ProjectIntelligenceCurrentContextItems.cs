using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.CodeAgent.Runtime;

// The current Project Intelligence context as the agent receives it, item by item (the same
// fields as the server's ProjectIntelligenceCurrent*Context records).

internal sealed record ProjectIntelligenceCurrentEvidenceContextItem(
    string EvidenceId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string SourceId,
    long SourceRevision,
    string SourceFamilyId,
    string Locator,
    string ContentDigest,
    string EvidenceClass);

/// <summary>
/// A source has a Kind; evidence points at one source through SourceId and SourceRevision.
/// </summary>
internal sealed record ProjectIntelligenceCurrentSourceContextItem(
    string SourceId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string Kind,
    string Locator,
    string ContentDigest);

/// <summary>
/// SupportingEvidence links the rule to the evidence behind its Statement.
/// </summary>
internal sealed record ProjectIntelligenceCurrentRuleContextItem(
    string RuleId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string Statement,
    string Authority,
    string DecisionId,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> SupportingEvidence);

internal sealed record ProjectIntelligenceCurrentWorkStepContextItem(
    string StepId,
    long Revision,
    string Title,
    string ExecutionStatus,
    string VerificationStatus);

/// <summary>
/// Criteria carry no revision or scope, unlike the other items.
/// </summary>
internal sealed record ProjectIntelligenceCurrentAcceptanceCriterionContextItem(
    string CriterionId,
    string Statement,
    string VerificationStatus);

/// <summary>
/// Objective, Target and WorkspaceId may be null; steps and criteria come as lists.
/// </summary>
internal sealed record ProjectIntelligenceCurrentSelectedWorkItemContext(
    string WorkItemId,
    long Revision,
    ProjectIntelligenceScope Scope,
    string Title,
    string Kind,
    string Status,
    string? Objective,
    string? Target,
    string ExecutionStatus,
    string VerificationStatus,
    string RequiredVerification,
    string? WorkspaceId,
    IReadOnlyList<ProjectIntelligenceCurrentWorkStepContextItem> Steps,
    IReadOnlyList<ProjectIntelligenceCurrentAcceptanceCriterionContextItem> AcceptanceCriteria);
