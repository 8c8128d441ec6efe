/*
 * Immutable records for work-step and work-item requests and responses; four of the five carry a
 * revision number.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares Evidence by the list's own Equals, so two requests holding separate
/// lists with equal contents usually compare unequal.
/// </summary>
internal sealed record ProjectIntelligenceCompletedWorkStepRequest(
    string StepId,
    long ExpectedRevision,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence);

internal sealed record ProjectIntelligenceSessionWorkStepReceipt(
    string StepId,
    long Revision,
    string Title,
    string ExecutionStatus,
    string VerificationStatus,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence);

internal sealed record ProjectIntelligenceQuickWorkItemRequest(
    string TurnId,
    string Objective,
    string DeliveryStyle);

/// <summary>
/// CurrentSteps and CurrentWorkRevision default to null, so a response can be built from Ok, Code
/// and Revision alone.
/// </summary>
internal sealed record ProjectIntelligenceSessionExecutionStatusResponse(
    bool Ok,
    string Code,
    long Revision,
    IReadOnlyList<ProjectIntelligenceSessionWorkStepReceipt>? CurrentSteps = null,
    long? CurrentWorkRevision = null);

/// <summary>
/// WorkspaceId is the only nullable field, and Steps reuses the receipt record from the status
/// response.
/// </summary>
internal sealed record ProjectIntelligenceSelectedWorkItemReadResponse(
    bool Ok,
    string WorkItemId,
    long Revision,
    string Title,
    string Status,
    string ExecutionStatus,
    string VerificationStatus,
    IReadOnlyList<ProjectIntelligenceSessionWorkStepReceipt> Steps,
    string OwnerSessionId,
    string? WorkspaceId);
