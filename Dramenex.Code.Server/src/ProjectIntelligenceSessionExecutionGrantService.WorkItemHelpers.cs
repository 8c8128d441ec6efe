/*
 * Reads a session's single active execution grant and writes Quick work-item revisions, after
 * checking that the project, workspace, session, execution environment and account are all live.
 * The scope checks read current rows with AsNoTracking and throw a coded Error on the first
 * mismatch. Writes go through the record store as a transition from revision N to N+1, with an
 * idempotency key so a repeated request maps to the same write. The remaining helpers bound and
 * redact text, pick a delivery style, and derive hashed identifiers.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent.Security;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
    /// <summary>
    /// Checks run in order: the permission demand, the project resource demand, the non-blank scope
    /// inputs, then the live scope, which throws if anything is not live. Only after that are
    /// grants queried. Returns null when the session has no unrevoked grant. A blank WorkItemId is
    /// reported as null, meaning the grant is not bound to a work item.
    /// </summary>
    public async Task<ProjectIntelligenceSessionExecutionGrantCurrentResponse?> GetCurrentGrantAsync(AuthorizedAccountContext client, string projectId, string sessionId, string workspaceId, string executionEnvironmentId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        client.Demand("projects.manage");
        client.DemandResource(AuthorizationResource.ForProject(client.AccountId, projectId));
        ValidateScopeInput(workspaceId, sessionId, executionEnvironmentId);
        await using CellDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);
        LiveScope live = await ResolveLiveScopeAsync(context, client.AccountId, projectId, workspaceId, sessionId, executionEnvironmentId, null, cancellationToken);
        // Take(2) is enough to tell zero, one or several active grants apart without reading every
        // row.
        List<CellProjectIntelligenceSessionExecutionGrant> active = await context.ProjectIntelligenceSessionExecutionGrants.AsNoTracking()
            .Where(row => row.AccountId == client.AccountId && row.SessionId == sessionId && row.RevokedAt == null)
            .Take(2).ToListAsync(cancellationToken);
        if (active.Count > 1) { throw Error("active_grant_invariant_violation", "More than one active session execution grant exists."); }
        CellProjectIntelligenceSessionExecutionGrant? grant = active.SingleOrDefault();
        // A grant with a blank WorkItemId counts as unbound; on a disabled project only a
        // project-triage session may hold such a grant.
        if (grant is not null) { EnsureDisabledProjectGrantScope(live, string.IsNullOrWhiteSpace(grant.WorkItemId)); }
        return grant is null ? null : new(
            grant.Id, grant.ExpiresAt.ToUnixTimeMilliseconds(), grant.ProjectId, grant.SessionId, grant.WorkspaceId,
            grant.ExecutionEnvironmentId, string.IsNullOrWhiteSpace(grant.WorkItemId) ? null : grant.WorkItemId);
    }

    /// <summary>
    /// The transition takes the stored scope and moves the stored revision up by one, for example
    /// revision 4 to 5. The store's result is returned unchanged.
    /// </summary>
    private async Task<ProjectIntelligenceWriteResult> WriteTypedAsync<T>(AuthorizedAccountContext actor, CellProjectIntelligenceRecordRevision current, T payload, string idempotencyKey, CancellationToken cancellationToken)
    {
        ProjectIntelligenceRevisionTransition transition = new(
            current.RecordKind, current.RecordId, Deserialize<ProjectIntelligenceScope>(current.ScopeJson),
            current.Revision, current.Revision + 1L);
        return await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(payload, JsonOptions), idempotencyKey, cancellationToken);
    }

    /// <summary>
    /// Creates or updates a Quick work item for the granting session. Status and ExecutionStatus
    /// are always set to "running", and most other fields carry over from prior. With no current
    /// row the new revision is 1 with a null predecessor; otherwise it is the current revision plus
    /// one.
    /// </summary>
    private async Task<ProjectIntelligenceSessionExecutionStatusResponse> UpsertQuickAsync(ProjectIntelligenceSessionExecutionGrantScope scope, string workItemId, string objective, string deliveryStyle, CellProjectIntelligenceRecordRevision? currentRow, ProjectIntelligenceWorkItemRevision? prior, CancellationToken cancellationToken)
    {
        // The ownership and "quick_" prefix checks only apply when a prior revision exists; a
        // brand-new item is not checked here.
        if (prior is not null && (
            prior.OwnerId != scope.AccountId || prior.OwnerSessionId != scope.SessionId ||
            prior.WorkspaceId != scope.WorkspaceId || prior.OperationId != workItemId ||
            !workItemId.StartsWith("quick_", StringComparison.Ordinal)))
        {
            throw Error("quick_owner_mismatch", "The current Quick record is not owned by this session.");
        }
        // ExecutionStatus is preferred, and Status is used only when it is null.
        if (prior is not null && IsTerminal(prior.ExecutionStatus ?? prior.Status))
        {
            throw Error("terminal_quick_item", "A terminal Quick item cannot be reopened.");
        }
        // A prior title is kept as is; otherwise a 620-character objective yields a 500-character
        // title.
        string title = prior?.Title ?? (objective.Length <= 500 ? objective : objective[..500]);
        ProjectIntelligenceWorkItemRevision next = new(
            workItemId, (currentRow?.Revision ?? 0L) + 1L, currentRow?.Revision,
            prior?.Scope ?? new ProjectIntelligenceScope(
                scope.AccountId, scope.ProjectId, null, null, null, null, null, null, null, null),
            title, "task", "running", deliveryStyle, prior?.PrimaryParent,
            prior?.Steps ?? [], "running", prior?.VerificationStatus ?? "unverified",
            prior?.AcceptanceCriteria, scope.AccountId, null, prior?.DecisionNeeded,
            prior?.ArtifactLinks, objective, scope.WorkspaceId, prior?.Target,
            scope.SessionId, prior?.RequiredVerification ?? "Verify the completed change with proportionate checks and report what was verified.",
            workItemId, PreserveEstimate(prior, title, objective, null), prior?.DependsOn);
        // When every field compared by SameTodoProjection matches, nothing is written and the
        // current revision is reported as "unchanged".
        if (prior is not null && SameTodoProjection(prior, next))
        {
            return new ProjectIntelligenceSessionExecutionStatusResponse(true, "unchanged", currentRow!.Revision);
        }
        // The key includes the target revision, for example "quick-work-item:quick_x:revision:3",
        // so a retry of the same step reuses the same key.
        ProjectIntelligenceWriteResult write = await WriteWorkItemAsync(
            scope, currentRow, next, $"quick-work-item:{workItemId}:revision:{next.Revision}",
            cancellationToken);
        return new(write.Ok, write.Code, write.Revision);
    }

    /// <summary>
    /// Checks that the item's own revision fields agree with the transition before writing as the
    /// issuing client. With current revision 2 the item must carry Revision 3 and predecessor 2.
    /// With no current row it must carry Revision 1 and a null predecessor.
    /// </summary>
    private async Task<ProjectIntelligenceWriteResult> WriteWorkItemAsync(ProjectIntelligenceSessionExecutionGrantScope scope, CellProjectIntelligenceRecordRevision? current, ProjectIntelligenceWorkItemRevision item, string idempotencyKey, CancellationToken cancellationToken)
    {
        long currentRevision = current?.Revision ?? 0L;
        ProjectIntelligenceRevisionTransition transition = new(
            "work_item", item.WorkItemId, item.Scope, currentRevision, currentRevision + 1L);
        if (item.Revision != currentRevision + 1L || item.PredecessorRevision != current?.Revision)
        {
            throw Error("invalid_revision_transition", "The bounded PI operation produced an invalid revision transition.");
        }
        return await store.WriteAsync(scope.IssuingClient, transition, JsonSerializer.SerializeToElement(item, JsonOptions), idempotencyKey, cancellationToken);
    }

    /// <summary>
    /// Returns null only when no current row exists. A current row whose payload disagrees with the
    /// row's id, revision or scope, or whose payload fails validation, raises
    /// invalid_current_work_item. SingleOrDefaultAsync throws if more than one current row matches.
    /// </summary>
    private static async Task<(CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkItemRevision Work)?> FindCurrentWorkAsync(CellDbContext context, ProjectIntelligenceSessionExecutionGrantScope scope, string workItemId, CancellationToken cancellationToken)
    {
        CellProjectIntelligenceRecordRevision? row = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(candidate => candidate.AccountId == scope.AccountId &&
                candidate.ProjectId == scope.ProjectId && candidate.RecordKind == "work_item" &&
                candidate.RecordId == workItemId && candidate.IsCurrent, cancellationToken);
        if (row is null) { return null; }
        ProjectIntelligenceWorkItemRevision work = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
        if (work.WorkItemId != row.RecordId || work.Revision != row.Revision ||
            work.Scope != Deserialize<ProjectIntelligenceScope>(row.ScopeJson) ||
            work.Scope.AccountId != scope.AccountId || work.Scope.ProjectId != scope.ProjectId ||
            !ProjectIntelligenceValidation.Validate(work).IsValid)
        { throw Error("invalid_current_work_item", "The current work-item record is invalid."); }
        return (row, work);
    }

    /// <summary>
    /// Only the listed fields are compared, so differences in Steps, VerificationStatus,
    /// AcceptanceCriteria, ArtifactLinks, Target or DependsOn alone still count as unchanged.
    /// </summary>
    private static bool SameTodoProjection(
        ProjectIntelligenceWorkItemRevision current,
        ProjectIntelligenceWorkItemRevision next) => current.Title == next.Title &&
        current.Kind == next.Kind && current.Status == next.Status &&
        current.DeliveryStyle == next.DeliveryStyle &&
        current.ExecutionStatus == next.ExecutionStatus &&
        current.OwnerId == next.OwnerId && current.Blocker == next.Blocker &&
        current.Objective == next.Objective && current.WorkspaceId == next.WorkspaceId &&
        current.OwnerSessionId == next.OwnerSessionId && current.OperationId == next.OperationId &&
        current.RequiredVerification == next.RequiredVerification &&
        Equals(current.PrimaryParent, next.PrimaryParent) &&
        current.DisplayOrder == next.DisplayOrder && Equals(current.Estimate, next.Estimate);

    /// <summary>
    /// Only a "recorded" estimate can turn "stale", and it does so when the title, objective or
    /// blocker differs from prior. A null estimate, or one with any other status, passes through as
    /// is. UpsertQuickAsync passes a null blocker, so a prior that had a blocker marks the estimate
    /// stale.
    /// </summary>
    private static ProjectIntelligenceEstimate? PreserveEstimate(ProjectIntelligenceWorkItemRevision? prior, string title, string objective, string? blocker)
    {
        ProjectIntelligenceEstimate? estimate = prior?.Estimate;
        if (estimate is null || estimate.Status != "recorded") { return estimate; }
        bool changed = prior!.Title != title ||
            prior.Objective != objective ||
            prior.Blocker != blocker;
        return changed ? estimate with { Status = "stale" } : estimate;
    }

    /// <summary>
    /// Malformed JSON yields null instead of an error; a JSON literal null also yields null.
    /// </summary>
    private static ProjectIntelligenceWorkItemRevision? TryDeserializeWork(string payload)
    {
        try { return JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(payload, JsonOptions); }
        catch (JsonException) { return null; }
    }

    private static string NormalizeRedacted(string value, int maxLength, string errorCode)
    {
        // Redaction runs before whitespace is collapsed, so the length limit applies to the
        // redacted text.
        string normalized = NormalizeText(SensitiveValueDetector.Redact(value));
        if (normalized.Length == 0 || normalized.Length > maxLength) { throw Error(errorCode, "The normalized Project Intelligence text is empty or too long."); }
        return normalized;
    }
    /// <summary>
    /// A null separator array splits on any whitespace, so "  a \n b " becomes "a b"; a null value
    /// becomes empty.
    /// </summary>
    private static string NormalizeText(string value) => string.Join(' ', (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
    private static string BoundedId(string value, string errorCode)
    {
        // The value is trimmed first, so a 201-character id padded with spaces passes only if the
        // trimmed text is 200 characters or fewer.
        string normalized = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 200) { throw Error(errorCode, "A stable bounded identity is required."); }
        return normalized;
    }
    private static string NormalizeDeliveryStyle(string value)
    {
        // Matching ignores case and surrounding spaces, so " Quick " becomes "quick"; null or any
        // unknown style falls back to "guided".
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized is "quick" or "managed" or "manual" or "guided" or "delegated" ? normalized : "guided";
    }
    private static string StableHashId(string prefix, params string[] parts)
    {
        // Parts are trimmed and joined with a NUL character, so ("ab","c") and ("a","bc") hash
        // differently.
        string source = string.Join("\0", parts.Select(part => part.Trim()));
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        // Keeps the first 32 hex characters, or 128 bits, of the SHA-256 digest, giving prefix_
        // followed by 32 lowercase hex characters.
        return prefix + "_" + digest[..32];
    }

    private static string CompletionRequestIdempotencyKey(ProjectIntelligenceSessionExecutionGrantScope scope, ProjectIntelligenceCompleteWorkItemRequest request)
    {
        // The whole request is serialized with the shared options, so the same scope and request
        // always give the same key, while any changed field gives a new one. A missing WorkItemId
        // is hashed as an empty string.
        string normalized = JsonSerializer.Serialize(request, JsonOptions);
        return StableHashId("pi_exec_complete", scope.AccountId, scope.ProjectId, scope.WorkspaceId, scope.SessionId,
            scope.ExecutionEnvironmentId, scope.WorkItemId ?? string.Empty, normalized);
    }

    /// <summary>
    /// Throws work_item_not_found for any kind of record, not only work items.
    /// </summary>
    private static async Task<CellProjectIntelligenceRecordRevision> CurrentRowAsync(CellDbContext context, ProjectIntelligenceSessionExecutionGrantScope scope, string kind, string id, CancellationToken cancellationToken)
    {
        CellProjectIntelligenceRecordRevision? row = await context.ProjectIntelligenceRevisions.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == scope.AccountId && row.ProjectId == scope.ProjectId && row.RecordKind == kind && row.RecordId == id && row.IsCurrent, cancellationToken);
        return row ?? throw Error("work_item_not_found", "The selected work item is not current.");
    }

    /// <summary>
    /// Each entity is read in order and checked against the others: the project, then a workspace
    /// in that project on the given environment, then a session bound to all three. After that come
    /// the environment and the account. A null machineId skips the machine check. Both the enabled
    /// flag and the triage flag are returned so callers can apply EnsureDisabledProjectGrantScope.
    /// </summary>
    private static async Task<LiveScope> ResolveLiveScopeAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        string workspaceId,
        string sessionId,
        string executionEnvironmentId,
        string? machineId,
        CancellationToken cancellationToken)
    {
        CellProject project = await context.Projects.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == projectId, cancellationToken)
            ?? throw Error("project_not_found", "The project is not current.");
        CellWorkspace workspace = await context.Workspaces.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workspaceId && row.ProjectId == projectId, cancellationToken)
            ?? throw Error("workspace_scope_mismatch", "The workspace does not match the project and execution environment.");
        // The workspace must be in the "ready" state and attached to the requested environment,
        // not merely belong to the project.
        if (workspace.State != "ready" || workspace.ExecutionEnvironmentId != executionEnvironmentId) { throw Error("workspace_scope_mismatch", "The workspace does not match the project and execution environment."); }
        CellSession session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == sessionId, cancellationToken)
            ?? throw Error("session_scope_mismatch", "The session is not live in this project, workspace, and environment.");
        if (!session.Active || session.Archived || session.ProjectId != projectId ||
            session.WorkspaceId != workspaceId || session.ExecutionEnvironmentId != executionEnvironmentId)
        {
            throw Error("session_scope_mismatch", "The session is not live in this project, workspace, and environment.");
        }
        bool isProjectTriage = string.Equals(session.SessionPurpose, "project-triage", StringComparison.Ordinal);
        // A disabled project still passes here for project-triage sessions; further limits are
        // applied later by EnsureDisabledProjectGrantScope.
        if (!project.ProjectIntelligenceEnabled && !isProjectTriage) { throw Error("project_intelligence_disabled", "Project Intelligence is disabled for this project."); }
        CellExecutionEnvironment environment = await context.ExecutionEnvironments.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == executionEnvironmentId, cancellationToken)
            ?? throw Error("environment_scope_mismatch", "The execution environment is not live on this machine.");
        if (environment.LifecycleState != "running" || (machineId is not null && environment.MachineId != machineId)) { throw Error("environment_scope_mismatch", "The execution environment is not live on this machine."); }
        // The account's existence is checked last, after all scoped lookups have passed.
        if (!await context.Accounts.AsNoTracking().AnyAsync(row => row.Id == accountId, cancellationToken)) { throw Error("account_not_found", "The account is not current."); }
        return new LiveScope(
            accountId,
            projectId,
            workspaceId,
            sessionId,
            executionEnvironmentId,
            project.ProjectIntelligenceEnabled,
            isProjectTriage);
    }

    /// <summary>
    /// On an enabled project every grant passes. On a disabled project only an unbound grant in a
    /// project-triage session passes.
    /// </summary>
    private static void EnsureDisabledProjectGrantScope(LiveScope live, bool isUnbound)
    {
        if (live.ProjectIntelligenceEnabled)
        {
            return;
        }

        if (!live.IsProjectTriage || !isUnbound)
        {
            throw Error("project_intelligence_disabled", "Project Intelligence is disabled for this project.");
        }
    }

    /// <summary>
    /// Stricter than FindCurrentWorkAsync: the row must exist, and the item must not be archived or
    /// owned by another account. Its workspace must be null or equal to the scope's workspace.
    /// </summary>
    private static async Task EnsureCurrentWorkItemAsync(CellDbContext context, LiveScope scope, string workItemId, CancellationToken cancellationToken)
    {
        CellProjectIntelligenceRecordRevision row = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .SingleOrDefaultAsync(candidate => candidate.AccountId == scope.AccountId && candidate.ProjectId == scope.ProjectId && candidate.RecordKind == "work_item" && candidate.RecordId == workItemId && candidate.IsCurrent, cancellationToken)
            ?? throw Error("selected_work_item_not_current", "The selected work item is not current in this project.");
        ProjectIntelligenceWorkItemRevision work = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
        ProjectIntelligenceScope rowScope = Deserialize<ProjectIntelligenceScope>(row.ScopeJson);
        if (work.WorkItemId != workItemId || work.Scope != rowScope || work.Scope.AccountId != scope.AccountId || work.Scope.ProjectId != scope.ProjectId || work.Revision != row.Revision || (work.WorkspaceId is not null && work.WorkspaceId != scope.WorkspaceId))
        {
            throw Error("selected_work_item_scope_mismatch", "The selected work item does not match the current account, project, or workspace.");
        }
        EnsureOwnerAccount(work, scope.AccountId);
        if (!ProjectIntelligenceValidation.Validate(work).IsValid) { throw Error("invalid_current_work_item", "The selected work item is not a valid current revision."); }
        if (work.Archived) { throw Error("selected_work_item_archived", "Archived work items cannot receive or retain an execution grant."); }
    }

    private static void EnsureWorkspaceMatches(ProjectIntelligenceWorkItemRevision work, string workspaceId)
    {
        // A null WorkspaceId means the item is not tied to a workspace, and it is accepted
        // anywhere.
        if (work.WorkspaceId is not null && work.WorkspaceId != workspaceId)
        {
            throw Error("work_item_workspace_mismatch", "The selected item belongs to another workspace.");
        }
    }

    private static void EnsureOwnerAccount(ProjectIntelligenceWorkItemRevision work, string accountId)
    {
        // A null OwnerId means the item has no owner, and any account passes.
        if (work.OwnerId is not null && work.OwnerId != accountId)
        {
            throw Error("work_item_owner_mismatch", "The selected item belongs to another account owner.");
        }
    }

    /// <summary>
    /// These three statuses end an item; UpsertQuickAsync refuses to reopen an item in any of them.
    /// </summary>
    private static bool IsTerminal(string status) => status is "achieved" or "cancelled" or "superseded";
    /// <summary>
    /// Variant for blocker-only changes: a "recorded" estimate turns stale when the blocker differs
    /// by ordinal comparison.
    /// </summary>
    private static ProjectIntelligenceEstimate? PreserveEstimate(ProjectIntelligenceWorkItemRevision work, string blocker) => work.Estimate is { Status: "recorded" } e && !string.Equals(work.Blocker, blocker, StringComparison.Ordinal) ? e with { Status = "stale" } : work.Estimate;
    private static void ValidateScopeInput(string workspaceId, string sessionId, string environmentId)
    {
        if (string.IsNullOrWhiteSpace(workspaceId) || string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(environmentId))
        {
            throw Error("invalid_scope", "A workspace, session, and execution environment are required.");
        }
    }
    private static T Deserialize<T>(string json)
    {
        // Malformed JSON and a literal JSON null both become the coded invalid_current_record
        // error instead of a raw exception.
        try { return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new JsonException(); }
        catch (JsonException) { throw Error("invalid_current_record", "The current Project Intelligence record is invalid."); }
    }
    /// <summary>
    /// Unlike StableHashId, this keeps the full 64-character lowercase hex SHA-256 digest with no
    /// prefix.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
