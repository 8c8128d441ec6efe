namespace Dramenex.Code.Server;

/// <summary>
/// The actionable notification issued for a human task. Tokens are present only in the answer to
/// the delivery that created them; a repeated delivery lists the actions without tokens.
/// </summary>
internal sealed record WorkflowVNextNotificationDeliverResult(
    string NotificationId,
    string TaskId,
    int TaskVersion,
    IReadOnlyList<WorkflowVNextNotificationActionToken> Actions);
