using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Checks that an inactive workbench session may still be granted execution or read access for its
/// work item: either as a recovery of a launch left mid-dispatch, or as the resume of paused work
/// the session owns. A refusal throws WorkbenchSessionGrantGuardException with its code.
/// </summary>
internal static class ProjectIntelligenceWorkbenchSessionGrantGuard
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal sealed record InactiveSession(CellSession Session, ProjectIntelligenceWorkItemRevision WorkItem);

    /// <summary>The tag a workbench launch leaves on its session while it dispatches.</summary>
    internal static string ExpectedDispatchTag(string projectId, string workItemId) =>
        BundledLocalDataStore.WorkflowSessionOperationTagPrefixFor(
            JsonSerializer.Serialize(new[] { "pi-workbench-launch", projectId, workItemId }, JsonOptions)) + "dispatching";

    internal static async Task<WorkbenchRecoveryReview> ValidateRecoveryAsync(
        CellDbContext context, AuthorizedAccountContext client, string projectId, string workspaceId, string sessionId,
        string workItemId, string executionEnvironmentId, BundledLocalDataStore sessions, CancellationToken cancellationToken)
    {
        WorkbenchRecoveryReview review;
        try
        {
            review = await ProjectIntelligenceWorkbenchRecoveryReviewService.PrepareAsync(client, context, sessionId, sessions, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException exception)
        {
            throw new WorkbenchSessionGrantGuardException(exception.Message);
        }
        if (review.Policy.ProjectId != projectId || review.Policy.WorkspaceId != workspaceId
            || review.Policy.WorkItemId != workItemId || review.ExecutionEnvironmentId != executionEnvironmentId)
            throw new WorkbenchSessionGrantGuardException("workbench_recovery_session_scope_mismatch");
        return review;
    }

    internal static async Task<InactiveSession> ValidateInactiveResumeAsync(
        CellDbContext context, string accountId, string projectId, string workspaceId, string sessionId,
        string workItemId, string executionEnvironmentId, CancellationToken cancellationToken)
    {
        var project = await context.Projects.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == projectId, cancellationToken).ConfigureAwait(false);
        var workspace = await context.Workspaces.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == workspaceId, cancellationToken).ConfigureAwait(false);
        var environment = await context.ExecutionEnvironments.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == executionEnvironmentId, cancellationToken).ConfigureAwait(false);
        var session = await context.Sessions.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == sessionId, cancellationToken).ConfigureAwait(false);
        // The same scope a retry checks: an idle, unarchived plain code session of this project,
        // workspace and running environment, still carrying the dispatch tag of this work item.
        if (project is null || !project.ProjectIntelligenceEnabled || workspace is null || workspace.State != "ready"
            || workspace.ProjectId != projectId || workspace.ExecutionEnvironmentId != executionEnvironmentId
            || environment is null || environment.LifecycleState != "running"
            || session is null || session.Active || session.Archived || session.Kind != "code" || session.SessionPurpose is not null
            || session.ProjectId != projectId || session.WorkspaceId != workspaceId || session.ExecutionEnvironmentId != executionEnvironmentId
            || session.Tag != ExpectedDispatchTag(projectId, workItemId))
            throw new WorkbenchSessionGrantGuardException("workbench_inactive_session_scope_mismatch");

        var row = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.ProjectId == projectId && item.RecordKind == "work_item"
                && item.RecordId == workItemId && item.IsCurrent, cancellationToken).ConfigureAwait(false);
        ProjectIntelligenceWorkItemRevision? work;
        try { work = row is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson, JsonOptions); }
        catch (JsonException) { work = null; }
        // The session must still own the current revision of its work item.
        if (work is null || work.WorkItemId != workItemId || work.Revision != row!.Revision || work.Archived
            || work.Scope.AccountId != accountId || work.Scope.ProjectId != projectId
            || (work.WorkspaceId is not null && work.WorkspaceId != workspaceId)
            || work.OwnerSessionId != sessionId)
            throw new WorkbenchSessionGrantGuardException("workbench_inactive_work_not_owned");
        return new InactiveSession(session, work);
    }
}
