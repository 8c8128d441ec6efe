namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// The work item an explicit launch started above the parallel limit, at the revision it was
/// reviewed.
/// </summary>
public sealed record ProjectIntelligenceWorkbenchLaunchSnapshot(string WorkItemId, long WorkItemRevision);
