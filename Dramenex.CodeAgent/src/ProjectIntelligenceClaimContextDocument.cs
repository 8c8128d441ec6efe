/*
 * Declares immutable positional records: a context document that pairs a scope and knowledge
 * revision with a list of claim items, each carrying its own evidence links, and a receipt holding
 * integer counters, size limits, two flags and a digest string.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.CodeAgent;

/// <summary>
/// Generated record equality compares SupportingEvidence by reference, so items with equal contents
/// but separate list instances are unequal.
/// </summary>
public sealed record ProjectIntelligenceClaimContextItem(
    string ClaimId,
    long Revision,
    string Predicate,
    string Value,
    string AssertionKind,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> SupportingEvidence)
{
}

public sealed record ProjectIntelligenceClaimContextDocument(
    string Authority,
    string Notice,
    ProjectIntelligenceScope Scope,
    long KnowledgeRevision,
    IReadOnlyList<ProjectIntelligenceClaimContextItem> Claims)
{
}

public sealed record ProjectIntelligenceCurrentClaimContextReceipt(
    int InputClaimRevisions,
    int EligibleSupportedClaims,
    int ExcludedForeignScope,
    int ExcludedNotCurrentOrAccepted,
    int ExcludedInactiveOrUnsupportedAssertion,
    int ExcludedWithoutCurrentSupport,
    int ExcludedByContextBudget,
    int ExcludedBySupersession,
    int ExcludedByInputBudget,
    int MaxClaims,
    int MaxContextBytes,
    int ContextBytes,
    bool Truncated,
    bool InputBudgetExceeded,
    string ContentDigest)
{
}
