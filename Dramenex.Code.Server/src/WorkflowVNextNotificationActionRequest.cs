using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>SDK notification action. It never accepts a token, provider credential, control-plane endpoint.</summary>
internal sealed record WorkflowVNextNotificationActionRequest(
    string AccountId,
    string WorkflowId,
    string RunId,
    string MachineId,
    string Message,
    string? Title,
    string Kind,
    string Urgency,
    string? DeepLink,
    string RequestId,
    AuthorizedAccountContext Caller);
