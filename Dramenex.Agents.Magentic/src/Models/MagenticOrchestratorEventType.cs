namespace Dramenex.Agents.Magentic.Models;

/// <summary>What a MagenticOrchestratorEvent reports: a plan made, reviewed or remade, a round's progress ledger, or the run completed.</summary>
public enum MagenticOrchestratorEventType
{
    Created,
    PlanReviewed,
    Replanned,
    Completed,
    ProgressLedgerUpdated
}
