using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal sealed record ProjectIntelligenceTodoSnapshotRequest(
    string PlanId,
    string DeliveryStyle,
    IReadOnlyList<ProjectIntelligenceTodoItemRequest> Todos);

/// <summary>
/// ParentId, DisplayOrder and ExpectedRevision are optional and stay null when a caller omits them.
/// </summary>
internal sealed record ProjectIntelligenceTodoItemRequest(
    string Id,
    string Content,
    string Status,
    string? ParentId = null,
    int? DisplayOrder = null,
    long? ExpectedRevision = null);

internal sealed record ProjectIntelligenceStandingGoalRequest(
    string Goal,
    string DeliveryStyle,
    string ExecutionStatus,
    string? Blocker = null);

internal sealed partial record ProjectIntelligenceSessionExecutionGrantScope(
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string ExecutionEnvironmentId,
    string WorkItemId,
    AuthorizedAccountContext IssuingClient);
