namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Typed incremental LLM output.
/// </summary>
public sealed record CodeAgentStreamDeltaEvent(
    string Text,
    bool Thinking,
    string? Model) : CodeAgentRuntimeEvent;
