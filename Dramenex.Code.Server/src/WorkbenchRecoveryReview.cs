/*
 * Bundles the data for one workbench recovery review into a single immutable value, with no
 * behavior beyond what a positional record generates.
 */
namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares Steps by list reference, not by the steps it contains.
/// </summary>
internal sealed record WorkbenchRecoveryReview(
    WorkbenchSessionPolicy Policy,
    string ExecutionEnvironmentId,
    long CurrentWorkRevision,
    long OriginalReviewedWorkRevision,
    Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkItemRevision OriginalWork,
    Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkbenchPlanRevision Plan,
    Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkbenchItemPlan ItemPlan,
    IReadOnlyList<Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkStepRevision> Steps,
    string InitialLocalId,
    string Prompt);
