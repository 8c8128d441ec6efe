namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Structured command lifecycle state.
/// </summary>
public sealed record CodeAgentCommandRuntimeEvent(Dramenex.Wire.SessionCommandRuntimeEvent State)
    : CodeAgentRuntimeEvent;
