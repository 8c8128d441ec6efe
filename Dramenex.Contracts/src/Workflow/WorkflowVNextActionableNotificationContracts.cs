namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Host-authored actionable notification for a pre-opened actual human task.
/// </summary>
public sealed record WorkflowVNextActionableNotification(
    string Id,
    string AccountId,
    string SourceApplicationId,
    string SourcePrincipalId,
    string ResourceKind,
    string ResourceId,
    string State,
    string CorrelationId,
    string DeepLink,
    string IdempotencyKey,
    WorkflowVNextNotificationRecipient Recipient,
    long? ExpiresAt,
    string TaskId,
    int TaskVersion,
    IReadOnlyList<WorkflowVNextHostKnownAction> Actions,
    string? ResolvedChoiceId,
    long? ResolvedAt,
    long OccurredAt,
    bool DeviceIndependent,
    WorkflowVNextHumanAuthorization Authorization,
    WorkflowVNextHumanAssignment Assignment);

/// <summary>
/// Result of delivery/action over the actual Human Task exposed by an actionable notification.
/// </summary>
public sealed record WorkflowVNextNotificationActionResponse(
    bool Ok,
    bool Reused,
    string Reason,
    WorkflowVNextActionableNotification? Notification,
    WorkflowVNextHumanTaskRecord Task);
