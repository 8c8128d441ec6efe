namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Outcome of CodeAgentMafRuntime.ClearStandingGoalAsync: whether a goal clear was queued, and the
/// error text when it could not be queued or persisted.
/// </summary>
public sealed record StandingGoalClearResult(bool Queued, string? Error);
