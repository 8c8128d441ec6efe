/*
 * Immutable records describe one project maintenance action and the work items, dependencies and
 * steps it refers to. The nested records give id-and-revision pairs and step entries; DependsOn
 * and StepItems are left out of System.Text.Json output when null, while other null members follow
 * the serializer's options.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Only Type is required; the other members default to null, or false for QueueAtTop, so callers
/// set just what applies.
/// </summary>
public sealed record ProjectIntelligenceMaintenanceAction(
    string Type,
    string? WorkKind = null,
    string? WorkItemId = null,
    string? TargetOperationId = null,
    string? Title = null,
    string? Description = null,
    int? Priority = null,
    IReadOnlyList<string>? Tags = null,
    ProjectIntelligenceWorkScopeSelection? Scope = null,
    string? FeatureId = null,
    long? AreaRevision = null,
    IReadOnlyList<ProjectIntelligenceMaintenanceWorkLink>? WorkLinks = null,
    IReadOnlyList<string>? StepTitles = null,
    bool QueueAtTop = false,
    decimal? EstimateDurationMinutes = null,
    decimal? EstimateCostUsd = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ProjectIntelligenceMaintenanceDependency>? DependsOn = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<ProjectIntelligenceMaintenanceStepItem>? StepItems = null);

/// <summary>
/// Holds a work item id together with a revision number.
/// </summary>
public sealed record ProjectIntelligenceMaintenanceWorkLink(
    string WorkItemId,
    long WorkItemRevision);

public sealed record ProjectIntelligenceMaintenanceDependency(
    string WorkItemId,
    long WorkItemRevision);

/// <summary>
/// Only Title is required; StepId and ExpectedRevision may be omitted.
/// </summary>
public sealed record ProjectIntelligenceMaintenanceStepItem(
    string Title,
    string? StepId = null,
    long? ExpectedRevision = null);
