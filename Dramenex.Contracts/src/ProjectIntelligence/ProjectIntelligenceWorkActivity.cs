/*
 * Describes one activity on a work item: its scope, revision transition, kind, actor, occurrence
 * time and optional target.
 */
using System;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceWorkActivity(
    string ActivityId,
    string WorkItemId,
    ProjectIntelligenceScope Scope,
    ProjectIntelligenceRevisionTransition Transition,
    string ActivityKind,
    string ActorId,
    DateTimeOffset OccurredAtUtc,
    string? TargetId = null);
