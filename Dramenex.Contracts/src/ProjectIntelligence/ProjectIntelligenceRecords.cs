/*
 * Immutable records give goals, milestones and work items an identity within a scope, and keep
 * decisions and rules as numbered revisions with evidence links.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceGoalIdentity(string GoalId, ProjectIntelligenceScope Scope);
public sealed record ProjectIntelligenceMilestoneIdentity(string MilestoneId, string GoalId, ProjectIntelligenceScope Scope);
public sealed record ProjectIntelligenceWorkItemIdentity(string WorkItemId, ProjectIntelligenceScope Scope);

/// <summary>
/// Record equality compares the Alternatives, Consequences and Evidence lists by reference, so two
/// revisions holding equal items in separate lists are not equal.
/// </summary>
public sealed record ProjectIntelligenceDecisionRevision(
    string DecisionId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Context,
    string Choice,
    IReadOnlyList<string> Alternatives,
    string Rationale,
    IReadOnlyList<string> Consequences,
    string DecisionMakerId,
    string Status,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence,
    string? SupersedesDecisionId = null);

/// <summary>
/// A rule revision refers to its decision only through the DecisionId string, and nothing here
/// checks that the decision exists.
/// </summary>
public sealed record ProjectIntelligenceRuleRevision(
    string RuleId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Statement,
    string Lifecycle,
    string Authority,
    string DecisionId,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence);
