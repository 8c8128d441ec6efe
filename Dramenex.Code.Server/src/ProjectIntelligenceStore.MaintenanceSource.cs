/*
 * Decides whether a maintenance source points at data owned by the given account and project,
 * accepting only message or workflow sources. A message source is checked with one query linking
 * the message to its session, while a workflow source loads a review finding revision and a
 * mapping run through ProcessReferenceAsync and requires them to agree.
 */
using Dramenex.Cell.Db;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private async Task<bool> ProjectIntelligenceMaintenanceSourceBelongsToProjectAsync(
            ProjectIntelligenceMaintenanceSource source,
            string accountId, CellDbContext context, string projectId,
            CancellationToken ct)
    {
        if (source.Kind == "message")
        {
            // A message source must carry no workflow or finding fields, and its session must
            // belong to the same account and project.
            return source.Workflow is null &&
                source.FindingId == null &&
                !source.FindingRevision.HasValue &&
                await context.SessionMessages.AsNoTracking().AnyAsync(message =>
                    message.Id == source.MessageId &&
                    message.AccountId == accountId &&
                    message.SessionId == source.SessionId &&
                    context.Sessions.Any(session =>
                        session.Id == message.SessionId &&
                        session.AccountId == accountId &&
                        session.ProjectId == projectId), ct);
        }
        // Kinds other than "message" and "workflow" are rejected.
        if (source.Kind != "workflow")
            return false;
        var workflow = source.Workflow;
        // A null or zero finding revision fails here, as do non-empty session or message ids.
        if (workflow is null ||
            !(source.FindingRevision is { } revision && revision > 0) ||
            source.SessionId != "" ||
            source.MessageId != "")
            return false;
        var finding = await ProcessReferenceAsync<ProjectIntelligenceReviewFindingRevision>(
            context, accountId, projectId, "review_finding",
            source.FindingId ?? "", source.FindingRevision, ct);
        var run = await ProcessReferenceAsync<ProjectIntelligenceMappingRunRevision>(
            context, accountId, projectId, "mapping_run",
            workflow.RunId, null, ct);
        // If either lookup returns null, the comparisons fail and the source is rejected.
        return finding?.RunId == workflow.RunId && run?.Workflow == workflow;
    }
}
