namespace Dramenex.CodeAgent.Runtime;

/// <summary>Plan mode requires a session workspace lease.</summary>
public sealed record CodeAgentPlanWorkspaceRequiredEvent(string Text) : CodeAgentRuntimeEvent;
