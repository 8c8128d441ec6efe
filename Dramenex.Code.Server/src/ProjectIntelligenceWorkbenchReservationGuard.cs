/*
 * Decides whether a session and work item may be used for a Project Intelligence workbench
 * reservation, reading each record from the database without tracking. IsReservedSessionAsync
 * loads the project, workspace, session and execution environment, then checks their states
 * against one another and checks the session's tag with IsCanonicalPendingWorkflowTag.
 * IsOwnedRunningWorkItemAsync loads the current work-item revision and checks its deserialized
 * payload against the row, the caller's scope and the session. Both methods return false rather
 * than throwing when a record is absent or a check fails.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static class ProjectIntelligenceWorkbenchReservationGuard
{
    /// <summary>
    /// A canonical tag is this prefix, then exactly 64 lowercase hex characters, then one of the
    /// two suffixes below.
    /// </summary>
    private const string WorkflowReservationPrefix = "pending:workflow-vnext:";
    private const string ReservedSuffix = ":reserved";
    private const string DispatchingSuffix = ":dispatching";

    // The reserved/dispatching workbench tag, archived hidden session, ready workspace, running
    // environment and an existing account are all required.
    public static async Task<bool> IsReservedSessionAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string workspaceId,
        string sessionId,
        string executionEnvironmentId,
        CancellationToken cancellationToken)
    {
        // Every lookup is filtered by accountId, so rows from another account count as absent.
        // SingleOrDefaultAsync throws if more than one row matches.
        var project = await context.Projects.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == projectId, cancellationToken)
            .ConfigureAwait(false);
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workspaceId && row.ProjectId == projectId, cancellationToken)
            .ConfigureAwait(false);
        var session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == sessionId, cancellationToken)
            .ConfigureAwait(false);
        var environment = await context.ExecutionEnvironments.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == executionEnvironmentId, cancellationToken)
            .ConfigureAwait(false);
        // A missing row gives false here. The session must also have blank metadata and kind
        // "code", and it must point at the same project, workspace and environment as the caller's
        // arguments.
        var workflowReservation = project is not null &&
            project.ProjectIntelligenceEnabled &&
            workspace is not null &&
            workspace.State == "ready" &&
            workspace.ExecutionEnvironmentId == executionEnvironmentId &&
            session is not null &&
            !session.Active &&
            session.Archived &&
            string.IsNullOrWhiteSpace(session.Metadata) &&
            session.ProjectId == projectId &&
            session.WorkspaceId == workspaceId &&
            session.ExecutionEnvironmentId == executionEnvironmentId &&
            session.Kind == "code" &&
            IsCanonicalPendingWorkflowTag(session.Tag) &&
            environment is not null &&
            environment.LifecycleState == "running";
        // The account query runs only after every other check has passed, which skips a database
        // round trip on failure.
        if (workflowReservation)
        {
            workflowReservation = await context.Accounts.AsNoTracking()
                .AnyAsync(row => row.Id == accountId, cancellationToken)
                .ConfigureAwait(false);
        }
        return workflowReservation;
    }

    public static async Task<bool> IsOwnedRunningWorkItemAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string workspaceId,
        string sessionId,
        string workItemId,
        CancellationToken cancellationToken)
    {
        // Only the revision flagged IsCurrent is examined. A work item with two current rows makes
        // this call throw.
        var row = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(candidate =>
                candidate.AccountId == accountId &&
                candidate.ProjectId == projectId &&
                candidate.RecordKind == "work_item" &&
                candidate.RecordId == workItemId &&
                candidate.IsCurrent,
                cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            return false;
        }
        // The current payload must match the row and scope, belong to the session, be running,
        // not be archived and pass validation.
        var payload = System.Text.Json.JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson, JsonOptions);
        var scope = System.Text.Json.JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
        // A null WorkspaceId or OwnerId is accepted, not rejected. ExecutionStatus takes
        // precedence, and Status is used only when ExecutionStatus is null.
        return payload is not null &&
            scope is not null &&
            payload.WorkItemId == row.RecordId &&
            payload.Revision == row.Revision &&
            payload.Scope == scope &&
            payload.Scope.AccountId == accountId &&
            payload.Scope.ProjectId == projectId &&
            (payload.WorkspaceId is null || payload.WorkspaceId == workspaceId) &&
            (payload.OwnerId is null || payload.OwnerId == accountId) &&
            payload.OwnerSessionId == sessionId &&
            (payload.ExecutionStatus ?? payload.Status) == "running" &&
            !payload.Archived &&
            ProjectIntelligenceValidation.Validate(payload).IsValid;
    }

    private static bool IsCanonicalPendingWorkflowTag(string? tag)
    {
        if (tag is null || !tag.StartsWith(WorkflowReservationPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        // The reserved suffix is tested first. A tag ending in neither suffix gets length 0 and is
        // rejected.
        var suffixLength = tag.EndsWith(ReservedSuffix, StringComparison.Ordinal)
            ? ReservedSuffix.Length
            : tag.EndsWith(DispatchingSuffix, StringComparison.Ordinal)
                ? DispatchingSuffix.Length
                : 0;
        if (suffixLength == 0)
        {
            return false;
        }
        // Example: a 96-character tag leaves 96 - 23 (prefix) - 9 (":reserved") = 64, which
        // passes. With ":dispatching" (12 characters), the tag must be 99 long.
        var idLength = tag.Length - WorkflowReservationPrefix.Length - suffixLength;
        if (idLength != 64)
        {
            return false;
        }
        foreach (var ch in tag.AsSpan(WorkflowReservationPrefix.Length, idLength))
        {
            // Uppercase hex digits fail this test, so only one spelling of each id is canonical.
            if (ch is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);
}
