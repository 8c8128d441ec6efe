namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Raw reasoning (thinking) text emitted by the agent.
/// </summary>
public sealed record CodeAgentReasoningEvent(string Text) : CodeAgentRuntimeEvent;
