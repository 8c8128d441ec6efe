namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Session notification requested during execution.
/// </summary>
public sealed record CodeAgentSessionNotificationEvent(
    string Category,
    string Title,
    string? Body = null,
    string? Kind = null,
    string? Urgency = null,
    string? DeepLink = null,
    string? CollapseId = null,
    string? ThreadId = null,
    string? NativeMode = null,
    IReadOnlyList<string>? TargetOs = null,
    string? RequestId = null,
    string? WorkflowRunId = null) : CodeAgentRuntimeEvent;
