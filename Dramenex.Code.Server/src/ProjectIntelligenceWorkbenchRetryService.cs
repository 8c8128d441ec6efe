/*
 * Moves a blocked project-intelligence work item back to a paused state for a client, and works
 * from the request's expected revision. RetryAsync checks its inputs, permissions, database rows,
 * the stored session policy and the single initial dispatch message in a fixed order. It returns a
 * result code at the first failure, and each failure result carries only the identifiers confirmed
 * up to that point. Writes go through ProjectIntelligenceStore with an idempotency key built from
 * the session, the work item and the expected revision. When the item already sits one revision
 * past the expected one, the same transition is first resubmitted, and the retry is accepted only
 * if the store reports that write as replayed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds no mutable state of its own: each call opens its own database context, and the injected
/// store performs the only write.
/// </summary>
internal sealed class ProjectIntelligenceWorkbenchRetryService
{
    /// <summary>
    /// The session id is appended to this prefix to form the UserKv key that holds the serialized
    /// WorkbenchSessionPolicy for that session.
    /// </summary>
    private const string WorkbenchPolicyKvPrefix = "$dramenex.internal:workbench-session-policy:v1:";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and the same options are used
    /// for reading stored payloads and serializing new ones.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IDbContextFactory<CellDbContext> _dbFactory;
    private readonly ProjectIntelligenceStore _projectIntelligence;

    public ProjectIntelligenceWorkbenchRetryService(
        IDbContextFactory<CellDbContext> contextFactory,
        ProjectIntelligenceStore store)
    {
        _dbFactory = contextFactory;
        _projectIntelligence = store;
    }

    public async Task<ProjectIntelligenceWorkbenchRetryResult> RetryAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string workItemId,
        ProjectIntelligenceWorkbenchRetryRequest request,
        CancellationToken cancellationToken)
    {
        // Every id must be non-blank and at most 200 characters. ExpectedRevision must be at least
        // 1 and must not be long.MaxValue, because ExpectedRevision + 1 is computed further down.
        if (!actor.IsClient || request is null || string.IsNullOrWhiteSpace(projectId) || projectId.Length > 200 ||
            string.IsNullOrWhiteSpace(workItemId) || workItemId.Length > 200 || string.IsNullOrWhiteSpace(request.SessionId) ||
            request.SessionId.Length > 200 || string.IsNullOrWhiteSpace(request.WorkspaceId) || request.WorkspaceId.Length > 200 ||
            string.IsNullOrWhiteSpace(request.ExecutionEnvironmentId) || request.ExecutionEnvironmentId.Length > 200 ||
            request.ExpectedRevision < 1 || request.ExpectedRevision == long.MaxValue)
        {
            return new ProjectIntelligenceWorkbenchRetryResult("invalid_workbench_retry", null, null, null, null, false);
        }

        try
        {
            // The call needs both permissions plus access to this project for the actor's own
            // account; the first failing demand's code is returned before any database work.
            actor.Demand("projects.manage");
            actor.Demand("sessions.execute");
            actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        }
        catch (AccountAuthorizationException ex)
        {
            return new ProjectIntelligenceWorkbenchRetryResult(ex.Code, null, null, null, null, false);
        }

        // All reads below use AsNoTracking because this context never saves; the revision write
        // happens inside the store.
        await using var context = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var project = await context.Projects.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == projectId, cancellationToken)
            .ConfigureAwait(false);
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == request.WorkspaceId && row.ProjectId == projectId, cancellationToken)
            .ConfigureAwait(false);
        var environment = await context.ExecutionEnvironments.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == request.ExecutionEnvironmentId, cancellationToken)
            .ConfigureAwait(false);
        var session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == request.SessionId, cancellationToken)
            .ConfigureAwait(false);
        // A missing project and a project with the feature turned off both produce the same code.
        if (project is null || !project.ProjectIntelligenceEnabled)
        {
            return new ProjectIntelligenceWorkbenchRetryResult("project_intelligence_disabled", null, null, null, null, false);
        }

        // The session must be an inactive, unarchived "code" session with no purpose, bound to
        // this project, workspace and environment. Its tag must equal the dispatch tag for this
        // project and work item, and the workspace must be ready on a running environment. Every
        // mismatch collapses into one code.
        if (workspace is null || workspace.State != "ready" || workspace.ExecutionEnvironmentId !=
            request.ExecutionEnvironmentId || environment is null || environment.LifecycleState != "running" || session is null ||
            session.Active || session.Archived || session.Kind != "code" || session.SessionPurpose is not null ||
            session.ProjectId != projectId || session.WorkspaceId != request.WorkspaceId ||
            session.ExecutionEnvironmentId != request.ExecutionEnvironmentId ||
            session.Tag != ProjectIntelligenceWorkbenchSessionGrantGuard.ExpectedDispatchTag(projectId, workItemId))
        {
            return new ProjectIntelligenceWorkbenchRetryResult("workbench_inactive_session_scope_mismatch", null, null, null, null, false);
        }

        // The key combines the policy prefix with the session id, so there is at most one policy
        // per session within an account.
        var policyKv = await context.UserKv.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == actor.AccountId && row.Key == WorkbenchPolicyKvPrefix + request.SessionId,
                cancellationToken)
            .ConfigureAwait(false);
        WorkbenchSessionPolicy? policy;
        try
        {
            // Unparseable policy JSON is treated exactly like a missing policy row and ends in the
            // mismatch result below.
            policy = policyKv is null ? null : JsonSerializer.Deserialize<WorkbenchSessionPolicy>(policyKv.Value, JsonOptions);
        }
        catch (JsonException)
        {
            policy = null;
        }

        // The policy must name the same account, project, workspace, session and work item, have a
        // plan revision of at least 1, and allow between 1 and 8 agents inclusive.
        if (policy is null
            || policy.AccountId != actor.AccountId
            || policy.ProjectId != projectId
            || policy.WorkspaceId != request.WorkspaceId
            || policy.SessionId != request.SessionId
            || policy.WorkItemId != workItemId
            || policy.PlanRevision < 1
            || policy.MaxAgents is < 1 or > 8)
        {
            return new ProjectIntelligenceWorkbenchRetryResult("workbench_session_policy_mismatch", null, null, null, null, false);
        }

        // Only the row flagged IsCurrent is read here; the lookup throws if more than one such row
        // exists.
        var stored = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(
                candidate => candidate.AccountId == actor.AccountId && candidate.ProjectId == projectId && candidate.RecordKind == "work_item"
                    && candidate.RecordId == workItemId && candidate.IsCurrent,
                cancellationToken)
            .ConfigureAwait(false);
        if (stored is null)
        {
            return new ProjectIntelligenceWorkbenchRetryResult("work_item_not_found", projectId, workItemId, null, null, false);
        }

        ProjectIntelligenceWorkItemRevision? currentWork;
        ProjectIntelligenceScope? storedScope;
        try
        {
            // Payload and scope are parsed separately, and a JSON failure in either yields
            // "work_item_invalid".
            currentWork = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(stored.PayloadJson, JsonOptions);
            storedScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(stored.ScopeJson, JsonOptions);
        }
        catch (JsonException)
        {
            return new ProjectIntelligenceWorkbenchRetryResult("work_item_invalid", projectId, workItemId, null, null, false);
        }

        // The payload must agree with its row on id, revision and scope. A null WorkspaceId or
        // OwnerId passes, but OwnerSessionId must equal the requesting session exactly, and
        // archived items are refused.
        if (currentWork is null || storedScope is null || currentWork.WorkItemId != workItemId
            || currentWork.Revision != stored.Revision || currentWork.Scope != storedScope
            || storedScope.AccountId != actor.AccountId || storedScope.ProjectId != projectId
            || (currentWork.WorkspaceId is not null && currentWork.WorkspaceId != request.WorkspaceId)
            || (currentWork.OwnerId is not null && currentWork.OwnerId != actor.AccountId)
            || currentWork.OwnerSessionId != request.SessionId || currentWork.Archived)
        {
            return new ProjectIntelligenceWorkbenchRetryResult(
                "workbench_current_work_not_owned",
                projectId,
                workItemId,
                request.SessionId,
                null,
                false);
        }

        // Enforce the create transaction's durable plan, not work-item revision
        // 1: ordinary status/execution mutations may advance the work item, but
        // the initial dispatch marker remains the execution-spawn bound.
        var firstTurnPrefix = ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(workItemId, 1);
        // Cuts the turn-1 local id at its last colon, so the prefix matches the initial message
        // for any turn number.
        firstTurnPrefix = firstTurnPrefix[..firstTurnPrefix.LastIndexOf(':')] + ":";
        // Two rows are enough to tell "exactly one" apart from "several" without loading every
        // match.
        var existingTurnIds = await context.SessionMessages.AsNoTracking()
            .Where(
                message => message.AccountId == actor.AccountId && message.SessionId == request.SessionId
                    && message.LocalId != null && message.LocalId.StartsWith(firstTurnPrefix))
            .Select(message => message.LocalId)
            .Take(2)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Exactly one matching message must exist. Its suffix must parse to a turn between 1 and
        // the current revision, and rebuilding the id from that turn must reproduce it character
        // for character. A suffix that parses but is formatted differently is therefore rejected.
        if (existingTurnIds is not [string turnId]
            || !(long.TryParse(turnId[firstTurnPrefix.Length..], out var turn)
                && turn >= 1 && turn <= stored.Revision
                && turnId == ProjectIntelligenceWorkbenchInitialMessage.CreateLocalId(workItemId, turn)))
        {
            return new ProjectIntelligenceWorkbenchRetryResult(
                "workbench_initial_message_missing",
                projectId,
                workItemId,
                request.SessionId,
                stored.Revision,
                false);
        }

        // Both write paths share this key; for expected revision 4 it ends in ":4", so a repeated
        // request for revision 4 reuses it.
        var idempotencyKey = RetryIdempotencyKey(request.SessionId, workItemId, request.ExpectedRevision);
        // Replay path: the item is already one revision past the expected one, paused, with no
        // blocker, which matches the state this method itself writes.
        if (stored.Revision == request.ExpectedRevision + 1 && currentWork.Status == "paused"
            && currentWork.ExecutionStatus == "paused"
            && currentWork.Blocker is null)
        {
            // Reads the row at the expected revision number whether or not it is current, to
            // rebuild the transition that would have produced the current row.
            var acceptedCandidate = await context.ProjectIntelligenceRevisions.AsNoTracking()
                .SingleOrDefaultAsync(
                    candidate => candidate.AccountId == actor.AccountId && candidate.ProjectId == projectId
                        && candidate.RecordKind == "work_item" && candidate.RecordId == workItemId
                        && candidate.Revision == request.ExpectedRevision,
                    cancellationToken)
                .ConfigureAwait(false);
            ProjectIntelligenceWorkItemRevision? acceptedWork = null;
            try
            {
                acceptedWork = acceptedCandidate is null
                    ? null
                    : JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(acceptedCandidate.PayloadJson, JsonOptions);
            }
            catch (JsonException)
            {
                acceptedWork = null;
            }
            // The earlier revision must have been blocked and owned by the same session, work
            // item, scope, workspace and owner as the current one.
            if (acceptedWork is not null
                && acceptedWork.Status == "blocked"
                && acceptedWork.ExecutionStatus == "blocked"
                && acceptedWork.WorkItemId == workItemId
                && acceptedWork.Revision == request.ExpectedRevision
                && acceptedWork.Scope == storedScope
                && acceptedWork.OwnerSessionId == request.SessionId
                && (acceptedWork.WorkspaceId is null || acceptedWork.WorkspaceId == request.WorkspaceId)
                && (acceptedWork.OwnerId is null || acceptedWork.OwnerId == actor.AccountId))
            {
                // With expected revision 4, this rebuilds the 4→5 transition and payload and
                // submits them under the same key as the original attempt.
                var predecessorTransition = new ProjectIntelligenceRevisionTransition(
                    "work_item",
                    workItemId,
                    storedScope,
                    request.ExpectedRevision,
                    request.ExpectedRevision + 1);
                var predecessorRevision = acceptedWork with
                {
                    Revision = request.ExpectedRevision + 1,
                    PredecessorRevision = request.ExpectedRevision,
                    Status = "paused",
                    ExecutionStatus = "paused",
                    Blocker = null
                };
                var predecessorRetry = await _projectIntelligence.WriteAsync(
                    actor,
                    predecessorTransition,
                    JsonSerializer.SerializeToElement(predecessorRevision, JsonOptions),
                    idempotencyKey,
                    cancellationToken).ConfigureAwait(false);
                // Only a replayed write counts here. Otherwise control falls through, and since
                // the stored revision (5) differs from the expected one (4), the caller gets
                // "revision_conflict".
                if (predecessorRetry.Ok && predecessorRetry.Replayed)
                {
                    return new ProjectIntelligenceWorkbenchRetryResult(
                        "accepted",
                        projectId,
                        workItemId,
                        request.SessionId,
                        predecessorRetry.Revision,
                        true);
                }
            }
        }

        // The item changed since the caller read it, so the current revision is returned for the
        // caller to resynchronise.
        if (stored.Revision != request.ExpectedRevision)
        {
            return new ProjectIntelligenceWorkbenchRetryResult(
                "revision_conflict",
                projectId,
                workItemId,
                request.SessionId,
                stored.Revision,
                false);
        }

        // Both the status and the execution status must be "blocked"; a paused or running item is
        // not retried.
        if (currentWork.Status != "blocked"
            || currentWork.ExecutionStatus != "blocked")
        {
            return new ProjectIntelligenceWorkbenchRetryResult(
                "work_item_not_blocked",
                projectId,
                workItemId,
                request.SessionId,
                stored.Revision,
                false);
        }

        // With stored revision 4, the new revision is 5 with predecessor 4, paused, blocker
        // cleared, and all other fields copied from the current payload.
        var nextRevisionNumber = stored.Revision + 1;
        var nextWorkItem = currentWork with
        {
            Revision = nextRevisionNumber,
            PredecessorRevision = stored.Revision,
            Status = "paused",
            ExecutionStatus = "paused",
            Blocker = null
        };
        var nextPayload = JsonSerializer.SerializeToElement(nextWorkItem, JsonOptions);
        // The transition names the stored revision as its source, so the store can refuse the
        // write if another writer got there first.
        var transition = new ProjectIntelligenceRevisionTransition(
            "work_item",
            workItemId,
            storedScope,
            stored.Revision,
            nextRevisionNumber);
        var write = await _projectIntelligence.WriteAsync(
            actor,
            transition,
            nextPayload,
            idempotencyKey,
            cancellationToken).ConfigureAwait(false);
        // On success the store's revision and replay flag are passed through. On failure its code
        // and revision are returned with Replayed false.
        return write.Ok
            ? new ProjectIntelligenceWorkbenchRetryResult(
                "accepted",
                projectId,
                workItemId,
                request.SessionId,
                write.Revision,
                write.Replayed)
            : new ProjectIntelligenceWorkbenchRetryResult(
                write.Code,
                projectId,
                workItemId,
                request.SessionId,
                write.Revision,
                false);
    }

    /// <summary>
    /// Hashes the session and work-item ids, separated by a newline, with SHA-256 and renders the
    /// digest as lowercase hex. The revision is appended in plain text, so each expected revision
    /// gets its own key.
    /// </summary>
    private static string RetryIdempotencyKey(string sessionId, string workItemId, long revision)
    {
        var input = Encoding.UTF8.GetBytes(sessionId + "\n" + workItemId);
        var digest = Convert.ToHexStringLower(SHA256.HashData(input));
        return $"pi-workbench-user-retry:{digest}:{revision}";
    }
}
