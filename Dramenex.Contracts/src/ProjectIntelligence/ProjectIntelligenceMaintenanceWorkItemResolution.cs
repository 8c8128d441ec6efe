/*
 * Reports how a work item reference resolved, with its match count; WorkItem may be null.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceMaintenanceWorkItemResolution(
    string Status,
    string Reference,
    int MatchCount,
    ProjectIntelligenceWorkItemRevision? WorkItem);
