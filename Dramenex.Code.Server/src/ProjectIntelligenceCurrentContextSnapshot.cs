/*
 * Immutable records that carry one view of project intelligence context: scope, knowledge
 * revision, a serialized context string, claims with their receipt, and evidence, source and rule
 * lists, each list paired with a truncation flag. An optional selected work item adds its own
 * steps and acceptance criteria.
 */
using Dramenex.CodeAgent;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// Objective, Target and WorkspaceId are nullable; every other field is required.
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
    IReadOnlyList<ProjectIntelligenceCurrentWorkStepContext> Steps,
    IReadOnlyList<ProjectIntelligenceCurrentAcceptanceCriterionContext> AcceptanceCriteria);

/// <summary>
/// The three selected-work-item parameters have defaults, so a snapshot without a work item can
/// omit them all.
/// </summary>
internal sealed record ProjectIntelligenceCurrentContextSnapshot(
    ProjectIntelligenceScope Scope,
    long KnowledgeRevision,
    string SerializedContext,
    IReadOnlyList<ProjectIntelligenceClaimContextItem> Claims,
    ProjectIntelligenceCurrentClaimContextReceipt Receipt,
    IReadOnlyList<ProjectIntelligenceCurrentEvidenceContext> Evidence,
    bool EvidenceTruncated,
    IReadOnlyList<ProjectIntelligenceCurrentSourceContext> Sources,
    bool SourcesTruncated,
    IReadOnlyList<ProjectIntelligenceCurrentRuleContext> Rules,
    bool RulesTruncated,
    ProjectIntelligenceCurrentSelectedWorkItemContext? SelectedWorkItem = null,
    bool SelectedWorkItemTruncated = false,
    string? SelectedWorkItemUnavailable = null);
