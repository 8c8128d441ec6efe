/*
 * Immutable value records naming a step, its planning parent by kind and id, a scoped work
 * dependency, and a remaining-time-and-cost estimate.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceStepIdentity(
    string StepId,
    string WorkItemId,
    ProjectIntelligenceScope Scope);

public sealed record ProjectIntelligencePlanningParent(
    string Kind,
    string Id);

/// <summary>
/// Remaining duration, cost and as-of time are nullable, and Uncertainty may be omitted.
/// </summary>
public sealed record ProjectIntelligenceEstimate(
    string Status,
    long? RemainingDurationMilliseconds,
    decimal? RemainingCostUsd,
    string Provenance,
    DateTimeOffset? AsOfUtc,
    string Confidence,
    string? Uncertainty = null);

public sealed record ProjectIntelligenceWorkDependencyReference(
    string WorkItemId,
    ProjectIntelligenceScope Scope);
