namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_notification_action_grants.</summary>
public sealed class CellWorkflowVNextNotificationActionGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    /// <summary>
    /// TaskVersion is a long, matching Version on human tasks.
    /// </summary>
    public long TaskVersion { get; set; }
    public long ExpiresAt { get; set; }
    public long IssuedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string ChoiceId { get; set; } = string.Empty;
    /// <summary>
    /// RevokedAt may be null, while IssuedAt and ExpiresAt are always set.
    /// </summary>
    public long? RevokedAt { get; set; }
    public string NotificationId { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    /// <summary>
    /// State is a required string on every grant.
    /// </summary>
    public string State { get; set; } = string.Empty;
}
