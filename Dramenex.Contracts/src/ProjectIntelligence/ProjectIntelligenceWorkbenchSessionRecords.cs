/*
 * Declares immutable positional records for a workbench session: launch settings, a captured
 * baseline of queue and remaining cost or duration, and a revision of a spend entry.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceWorkbenchLaunchSettings(
    string Model,
    string IntegrationAccountId,
    string PermissionMode,
    string ReasoningEffort);

/// <summary>
/// The remaining cost and duration are nullable, and the last three members default to null, so
/// callers may omit them.
/// </summary>
public sealed record ProjectIntelligenceWorkbenchBaseline(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<ProjectIntelligenceWorkbenchReference> Queue,
    decimal? RemainingCostUsd,
    long? RemainingDurationMilliseconds,
    int EstimatedItems,
    int UnestimatedItems,
    decimal HoursPerDay,
    decimal? RecordedSpendUsd = null,
    string? Deadline = null,
    string? ProjectedFinishDate = null);

/// <summary>
/// WorkItemId defaults to null, and Voided defaults to false unless set.
/// </summary>
public sealed record ProjectIntelligenceWorkbenchSpendRevision(
    string SpendId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    decimal AmountUsd,
    string SpentOn,
    string Description,
    string SourceReference,
    string? WorkItemId = null,
    bool Voided = false);
