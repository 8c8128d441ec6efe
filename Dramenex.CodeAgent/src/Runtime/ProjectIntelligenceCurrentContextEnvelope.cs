/*
 * Two immutable records hold project-intelligence context: one pairs prompt text with an
 * availability notice, and the other bundles a scope's knowledge revision and serialized context
 * with its claims, receipt, evidence, sources and rules.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Callers that omit SelectedWorkItemAvailable get false.
/// </summary>
internal sealed record ProjectIntelligenceSessionContextResult(
    string PromptContext,
    string AvailabilityNotice,
    bool SelectedWorkItemAvailable = false);

/// <summary>
/// Evidence, sources and rules each carry their own truncation flag. The three selected-work-item
/// parameters are optional and default to null, false and null.
/// </summary>
internal sealed record ProjectIntelligenceCurrentContextEnvelope(
    ProjectIntelligenceScope Scope,
    long KnowledgeRevision,
    string SerializedContext,
    IReadOnlyList<ProjectIntelligenceClaimContextItem> Claims,
    ProjectIntelligenceCurrentClaimContextReceipt Receipt,
    IReadOnlyList<ProjectIntelligenceCurrentEvidenceContextItem> Evidence,
    bool EvidenceTruncated,
    IReadOnlyList<ProjectIntelligenceCurrentSourceContextItem> Sources,
    bool SourcesTruncated,
    IReadOnlyList<ProjectIntelligenceCurrentRuleContextItem> Rules,
    bool RulesTruncated,
    ProjectIntelligenceCurrentSelectedWorkItemContext? SelectedWorkItem = null,
    bool SelectedWorkItemTruncated = false,
    string? SelectedWorkItemUnavailable = null);
