namespace Dramenex.Agents.Magentic.Models;

/// <summary>What a MagenticOrchestratorEvent reports: a plan made, reviewed or remade, or a round or run completed.</summary>
public enum MagenticOrchestratorEventType
{
    Created,
    PlanReviewed,
    Replanned,
    Completed
}
