/*
 * Immutable records holding a project's analytics overview (totals plus daily, model, agent,
 * work-item and feature lists) and a per-session activity state.
 */
namespace Dramenex.Analytics.Db;

public sealed record ProjectAnalyticsSessionState(
    string SessionId,
    bool Active,
    bool Archived,
    long LastActiveAtUnixMs);

/// <summary>
/// Record equality compares these list properties by reference, not by their contents.
/// </summary>
public sealed record ProjectAnalyticsOverview(
    string ProjectId,
    long AsOfUnixMs,
    string CostBasis,
    ProjectAnalyticsTotals Totals,
    IReadOnlyList<ProjectAnalyticsDaily> Daily,
    IReadOnlyList<ProjectAnalyticsModel> Models,
    IReadOnlyList<ProjectAnalyticsAgent> Agents,
    IReadOnlyList<ProjectAnalyticsWorkItem> WorkItems,
    IReadOnlyList<ProjectAnalyticsFeature> Features);
