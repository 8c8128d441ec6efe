namespace Dramenex.Code.Server;

/// <summary>One choice of a delivered notification and the one-time token that answers it.</summary>
internal sealed record WorkflowVNextNotificationActionToken(string ChoiceId, string? Token, long ExpiresAt);
