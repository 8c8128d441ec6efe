using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal sealed record WorkbenchQueueLaunchRequest(
    DeviceAuthClaims Caller,
    string ProjectId,
    string WorkspaceId,
    string WorkItemId,
    long WorkItemRevision,
    long QueueRevision,
    Contracts.ProjectIntelligence.ProjectIntelligenceWorkbenchPlanRevision Plan,
    Contracts.ProjectIntelligence.ProjectIntelligenceWorkbenchItemPlan ItemPlan,
    Contracts.ProjectIntelligence.ProjectIntelligenceWorkItemRevision Work,
    IReadOnlyList<Contracts.ProjectIntelligence.ProjectIntelligenceWorkStepRevision> Steps)
{
}
