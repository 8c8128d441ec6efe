/*
 * Two immutable records carry server-side project data: a per-item progress row, and a context
 * lookup result that counts as successful only when it is accepted and carries a snapshot.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// The last six parameters have defaults and may be omitted, so Tags and ProductIds can be null
/// rather than empty.
/// </summary>
internal sealed record ProjectProgressItem(
    string Id,
    long Revision,
    string Title,
    string Kind,
    string? ParentId,
    int? DisplayOrder,
    string ExecutionStatus,
    string VerificationStatus,
    int VerifiedCriteria,
    int TotalCriteria,
    string? OwnerId,
    string? Blocker,
    string? DecisionNeeded,
    IReadOnlyList<string> ArtifactLinks,
    DateTimeOffset UpdatedAtUtc,
    ProjectIntelligenceEstimate Estimate,
    IReadOnlyList<string> DependsOnWorkItemIds,
    IReadOnlyList<string> DependentWorkItemIds,
    IReadOnlyList<string> BlockingWorkItemIds,
    bool DependenciesSatisfied,
    int CompletedSteps,
    int TotalSteps,
    string? CurrentCheckpointStepId,
    ProjectProgressLastActivity LastActivity,
    bool Archived = false,
    string? DisplayCode = null,
    int? Priority = null,
    IReadOnlyList<string>? Tags = null,
    IReadOnlyList<string>? ProductIds = null,
    string? AreaId = null);

internal sealed record ProjectIntelligenceCurrentContextResult(
    string Code,
    ProjectIntelligenceCurrentContextSnapshot? Snapshot = null)
{
    /// <summary>
    /// Uses case-sensitive equality, so "Accepted", or "accepted" with a null Snapshot, both yield
    /// false.
    /// </summary>
    public bool Ok => Code == "accepted" && Snapshot is not null;
}
