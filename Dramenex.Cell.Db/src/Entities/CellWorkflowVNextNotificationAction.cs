namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_notification_actions.</summary>
public sealed class CellWorkflowVNextNotificationAction
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string IdempotencyKey { get; set; } = string.Empty;
    public string NotificationId { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string? DeepLink { get; set; }
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// BindingVersion and TaskVersion are required longs, and TaskVersion matches the Version type
    /// on human tasks.
    /// </summary>
    public long BindingVersion { get; set; }
    public string SourceApplicationId { get; set; } = string.Empty;
    public long TaskVersion { get; set; }
    /// <summary>
    /// ResolvedAt may be null, while ExpiresAt is always set.
    /// </summary>
    public long? ResolvedAt { get; set; }
    public long ExpiresAt { get; set; }
    public string SourcePrincipalId { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string ChoiceId { get; set; } = string.Empty;
    /// <summary>
    /// TokenHash is required, and grants carry a TokenHash of their own.
    /// </summary>
    public string TokenHash { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
}
