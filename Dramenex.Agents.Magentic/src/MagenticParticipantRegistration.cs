namespace Dramenex.Agents.Magentic;

/// <summary>A participant as the orchestrator knows it: the name the manager calls it by, its description, and the executor id messages go to.</summary>
public sealed record MagenticParticipantRegistration(string Name, string Description, string ExecutorId);
