/*
 * Issues Project Intelligence session execution grants and lets a grant holder move its selected
 * work item between running, paused and blocked. A client principal obtains a token bound to one
 * account, project, workspace, session and execution environment, and optionally one selected work
 * item. The ordinary, Workbench-reservation, Workbench-recovery and inactive-resume entry points
 * all funnel into one core method. That method authorizes the client, checks the scope its path
 * requires, and revokes the session's previous active grant while inserting a new one in a
 * serializable transaction. Only a hash of the token is stored, and the plaintext is returned
 * once. Status updates take machine claims, the token and a session id, validate them, reload the
 * current work-item revision, apply ownership and terminal-state rules, and write the next
 * revision.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Crypto;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceSessionExecutionGrantService(
    IDbContextFactory<CellDbContext> contextFactory,
    DeviceAuthDatabase deviceAuthDatabase,
    ApplicationAuthorizationService applications,
    ProjectIntelligenceStore store,
    ProjectIntelligenceReadGrantService readGrants)
{
    /// <summary>Issue an ordinary client-mediated session execution grant.</summary>
    public Task<IssueProjectIntelligenceSessionExecutionGrantResponse> IssueAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceSessionExecutionGrantRequest request,
        CancellationToken cancellationToken) =>
        IssueAsyncCoreAsync(client, projectId, request,
            false, cancellationToken);

    /// <summary>Atomically issue the mandatory reservation before Workbench process selection.</summary>
    internal Task<IssueProjectIntelligenceSessionExecutionGrantResponse> IssueForWorkbenchReservationAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceSessionExecutionGrantRequest request,
        CancellationToken cancellationToken)
    {
        // A reservation grant always targets a selected item, so a blank work item id is rejected
        // here, before any database work starts.
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.WorkItemId))
            throw Error("workbench_work_item_required", "A selected Workbench work item is required.");
        // The true flag routes the core method into its reservation branch. That branch consults
        // the reservation guard instead of resolving a live running session.
        return IssueAsyncCoreAsync(client, projectId, request,
            true, cancellationToken);
    }

    /// <summary>Recover/reconcile an inactive durable Workbench runner without its launch request.</summary>
    internal Task<IssueProjectIntelligenceSessionExecutionGrantResponse> IssueForWorkbenchRecoveryAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceSessionExecutionGrantRequest request,
        BundledLocalDataStore sessions,
        CancellationToken cancellationToken) =>
        IssueWorkbenchInactiveAsync(client, projectId, request,
            sessions, WorkbenchGrantPath.Recovery, cancellationToken);

    /// <summary>Issue a client-mediated bounded-execution grant for a protected inactive Workbench runner.</summary>
    internal Task<IssueProjectIntelligenceSessionExecutionGrantResponse> IssueForInactiveWorkbenchSessionAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceSessionExecutionGrantRequest request,
        BundledLocalDataStore sessions,
        CancellationToken cancellationToken) =>
        IssueWorkbenchInactiveAsync(client, projectId, request,
            sessions, WorkbenchGrantPath.InactiveResume, cancellationToken);
    // Both inactive paths validate exact durable scope.
    private Task<IssueProjectIntelligenceSessionExecutionGrantResponse> IssueWorkbenchInactiveAsync(
        AuthorizedAccountContext client, string projectId,
        IssueProjectIntelligenceSessionExecutionGrantRequest request,
        BundledLocalDataStore sessions, WorkbenchGrantPath path,
        CancellationToken cancellationToken)
    {
        // Both inactive paths need the durable session store and a selected work item. They are
        // checked here, and the core method checks them again on its inactive branch.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sessions);
        if (string.IsNullOrWhiteSpace(request.WorkItemId)) throw Error(
            "workbench_work_item_required", "A selected Workbench work item is required.");
        // allowReservedWorkbenchSession is false here, so the core method picks its branch from
        // path rather than from the reservation flag.
        return IssueAsyncCoreAsync(client, projectId, request,
            false, cancellationToken, sessions, path);
    }

    /// <summary>
    /// Takes one of three branches to build the live scope: reserved Workbench, inactive Workbench
    /// (Recovery or InactiveResume), or ordinary. After that it follows a single supersession
    /// sequence: look up the active grant, check the caller's supersedes id, revoke the old grant,
    /// insert the new one, then commit.
    /// </summary>
    private async Task<IssueProjectIntelligenceSessionExecutionGrantResponse> IssueAsyncCoreAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceSessionExecutionGrantRequest request,
        bool allowReservedWorkbenchSession,
        CancellationToken cancellationToken,
        BundledLocalDataStore? sessions = null,
        WorkbenchGrantPath path = WorkbenchGrantPath.Ordinary)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        // Only client principals may issue a grant. The issuing client must also hold
        // projects.manage and resource access to this exact project.
        if (!client.IsClient) throw Error("client_principal_required", "Only a client principal can issue a session execution grant.");
        client.Demand("projects.manage");
        client.DemandResource(AuthorizationResource.ForProject(client.AccountId, projectId));
        ValidateScopeInput(request.WorkspaceId, request.SessionId, request.ExecutionEnvironmentId);
        // A blank work item id means the grant covers no selected item. Any other value must pass
        // the bounded-id check or fail with invalid_work_item_id.
        string? selectedWorkItemId = string.IsNullOrWhiteSpace(request.WorkItemId)
            ? null : BoundedId(request.WorkItemId, "invalid_work_item_id");

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation keeps the reservation and ownership checks, the active-grant
        // lookup, the revocation and the insert in one unit that commits together. The
        // single-active-grant rule below relies on this.
        await using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // inactiveWorkbenchSession is set only after a durable guard check succeeds. Later it
        // skips the current-work-item check and turns on exact-scope supersession.
        bool inactiveWorkbenchSession = false;
        LiveScope live;
        if (allowReservedWorkbenchSession)
        {
            // The reservation guard stands in for live-session resolution, because the reserved
            // runner may not yet have a running row.
            bool reserved = await ProjectIntelligenceWorkbenchReservationGuard.IsReservedSessionAsync(
                context, client.AccountId, projectId, request.WorkspaceId, request.SessionId,
                request.ExecutionEnvironmentId, cancellationToken).ConfigureAwait(false);
            if (!reserved) throw Error("workbench_reservation_invalid",
                "The session is not a current reserved Workbench runner for this scope.");
            live = new(client.AccountId, projectId, request.WorkspaceId,
                request.SessionId, request.ExecutionEnvironmentId, true, false);
        }
        else if (path is WorkbenchGrantPath.Recovery or WorkbenchGrantPath.InactiveResume)
        {
            // Whatever reached this branch must carry both the durable store and a selected item,
            // or it fails with workbench_inactive_scope_invalid.
            if (sessions is null || selectedWorkItemId is null)
                throw Error("workbench_inactive_scope_invalid",
                    "The inactive Workbench session is missing its durable store or selected item.");
            // Guard failures keep their own error code but get a generic message, so callers see
            // why a check failed without the guard's details.
            try
            {
                if (path == WorkbenchGrantPath.Recovery)
                {
                    // Recovery hands the guard the full client context and the durable session
                    // store. InactiveResume, below, passes only the account id. Both results are
                    // discarded, so only success or an exception matters.
                    _ = await ProjectIntelligenceWorkbenchSessionGrantGuard.ValidateRecoveryAsync(
                context, client, projectId, request.WorkspaceId, request.SessionId,
                selectedWorkItemId, request.ExecutionEnvironmentId, sessions,
                cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _ = await ProjectIntelligenceWorkbenchSessionGrantGuard.ValidateInactiveResumeAsync(
                context, client.AccountId, projectId, request.WorkspaceId, request.SessionId,
                selectedWorkItemId, request.ExecutionEnvironmentId, cancellationToken).ConfigureAwait(false);
                }
                // This flag is set only after the chosen guard returned without throwing.
                inactiveWorkbenchSession = true;
            }
            catch (WorkbenchSessionGrantGuardException exception)
            {
                throw Error(exception.Code,
                    "The inactive Workbench session failed its durable recovery scope checks.");
            }
            live = new(client.AccountId, projectId, request.WorkspaceId,
                request.SessionId, request.ExecutionEnvironmentId, true, false);
        }
        else
        {
            // The ordinary path resolves the live scope from the database instead of trusting the
            // request's ids directly.
            live = await ResolveLiveScopeAsync(context, client.AccountId, projectId,
                request.WorkspaceId, request.SessionId, request.ExecutionEnvironmentId,
                null, cancellationToken).ConfigureAwait(false);
        }
        EnsureDisabledProjectGrantScope(live, selectedWorkItemId is null);
        // A reserved Workbench launch may bind a grant immediately before the
        // durable running projection/session-membership row exists. All-project
        // execution remains unselected; a selected item still gets exclusive
        // active ownership so the runner cannot mutate other work using its
        // session grant.
        if (allowReservedWorkbenchSession)
        {
            if (selectedWorkItemId is not null
                && !await ProjectIntelligenceWorkbenchReservationGuard.IsOwnedRunningWorkItemAsync(
                    context, client.AccountId, projectId, request.WorkspaceId,
                    request.SessionId, selectedWorkItemId, cancellationToken).ConfigureAwait(false))
            {
                throw Error("workbench_reservation_invalid",
                    "The reserved session does not own the current running work item.");
            }
        }
        else if (selectedWorkItemId is not null && !inactiveWorkbenchSession)
            await EnsureCurrentWorkItemAsync(context, live, selectedWorkItemId, cancellationToken).ConfigureAwait(false);
        // Inactive Workbench paths re-read the issuing principal from the auth database before any
        // grant row changes. This catches revocation or changed credentials since the request was
        // authenticated.
        if (path is WorkbenchGrantPath.Recovery or WorkbenchGrantPath.InactiveResume)
            await ValidateWorkbenchIssuerAsync(client, projectId, cancellationToken).ConfigureAwait(false);

        // The lookup uses only account and session. An unrevoked grant for this session counts
        // even if its project, workspace or environment differ from the request.
        var existing = await context.ProjectIntelligenceSessionExecutionGrants
            .Where(row => row.AccountId == client.AccountId && row.SessionId == request.SessionId && row.RevokedAt == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // At most one unrevoked grant may exist per account and session. Finding two means the
        // stored state is already inconsistent, so issuance stops.
        if (existing.Count > 1) throw Error("active_grant_invariant_violation", "More than one active session execution grant exists.");
        var current = existing.SingleOrDefault();
        // SupersedesGrantId is the caller's claim about which grant is active now. A blank value
        // means the caller expects none.
        string? supersedes = string.IsNullOrWhiteSpace(request.SupersedesGrantId)
            ? null : BoundedId(request.SupersedesGrantId, "invalid_superseded_grant_id");
        // An inactive Workbench session may replace its existing grant without naming it, but only
        // if every scope field matches exactly. The stored WorkItemId must equal the selected
        // item, and the principal kind must be client.
        if (inactiveWorkbenchSession && current is not null)
        {
            if (current.AccountId != live.AccountId || current.ProjectId != live.ProjectId
                || current.WorkspaceId != live.WorkspaceId || current.SessionId != live.SessionId
                || current.ExecutionEnvironmentId != live.ExecutionEnvironmentId
                || current.WorkItemId != selectedWorkItemId || current.ClientPrincipalKind != "client")
            {
                throw Error("grant_supersession_conflict",
                    "The existing grant does not match the protected Workbench session scope.");
            }
            // After an exact scope match, a missing supersedes id defaults to the current grant's
            // id, so the check below passes.
            supersedes ??= current.Id;
        }
        // Ordinal comparison, where two nulls count as equal. If there is no active grant and no
        // supersedes id, issuance passes. If the active grant is piesg_a and the request names
        // piesg_b or nothing, issuance fails and the caller must refresh and retry.
        if (!string.Equals(current?.Id, supersedes, StringComparison.Ordinal))
                throw Error("grant_supersession_conflict", "The active session execution grant changed; refresh the session scope and retry.");
        DateTimeOffset issuedAt = DateTimeOffset.UtcNow;
        // The old grant is revoked with the same timestamp as the new grant's issue time. Both
        // changes save in one SaveChanges call.
        if (current is not null)
        {
            current.RevokedAt = issuedAt;
            current.RevocationReason = "superseded";
        }
        // 32 random bytes form the token secret. The buffer is zeroed in finally, even if encoding
        // throws.
        byte[] secret = RandomNumberGenerator.GetBytes(32);
        string token;
        try { token = "piesgt_" + Base64Codec.Encode(secret); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        // Only Hash(token) is stored, never the token. With no selected item, WorkItemId is stored
        // as an empty string rather than null.
        var grant = new CellProjectIntelligenceSessionExecutionGrant{
            Id = $"piesg_{Guid.NewGuid():N}", AccountId = client.AccountId,
            ClientPrincipalId = client.PrincipalId, ProjectId = projectId,
            WorkspaceId = request.WorkspaceId, SessionId = request.SessionId,
            ExecutionEnvironmentId = request.ExecutionEnvironmentId,
            WorkItemId = selectedWorkItemId ?? string.Empty, TokenHash = Hash(token),
            IssuedAt = issuedAt, ExpiresAt = issuedAt.Add(Lifetime)};
        context.ProjectIntelligenceSessionExecutionGrants.Add(grant);
        // Saving and then committing makes the revocation and the new grant visible together. An
        // exception before commit leaves the transaction uncommitted.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // This is the only place the plaintext token leaves the service. Expiry is returned as
        // Unix milliseconds.
        return new(grant.Id, token, grant.ExpiresAt.ToUnixTimeMilliseconds(), projectId,
            request.SessionId, request.WorkspaceId, request.ExecutionEnvironmentId, selectedWorkItemId);
    }

    private async Task ValidateWorkbenchIssuerAsync(
        AuthorizedAccountContext client, string projectId,
        CancellationToken cancellationToken)
    {
        // Claims are reloaded by account and principal id. A missing principal, a non-client kind,
        // or an inactive principal all yield issuer_revoked.
        var principal = await deviceAuthDatabase.GetPrincipalClaimsAsync(
            client.AccountId, client.PrincipalId, cancellationToken).ConfigureAwait(false);
        if (principal is null || principal.PrincipalKind != "client"
            || !deviceAuthDatabase.IsPrincipalActive(principal))
            throw Error("issuer_revoked", "The Workbench grant issuer is no longer an active client.");
        // Every identity and version field must equal the authenticated context. A credential,
        // policy or account-security version bump between authentication and issuance fails with
        // issuer_identity_changed.
        if (principal.AccountId != client.AccountId
            || principal.PrincipalId != client.PrincipalId
            || principal.PrincipalKind != client.PrincipalKind
            || principal.ClientDeviceId != client.ClientDeviceId
            || principal.MachineId != client.MachineId
            || principal.AccountSecurityVersion != client.AccountSecurityVersion
            || principal.CredentialVersion != client.CredentialVersion
            || principal.PolicyVersion != client.PolicyVersion
            || principal.ResolvedApplicationId != client.ApplicationId)
            throw Error("issuer_identity_changed",
                "The Workbench grant issuer identity changed during issuance.");
        // Authorization is re-run against the freshly loaded principal, not the request context.
        // Loss of projects.manage is reported as issuer_projects_manage_revoked.
        try
        {
            applications.Authorize(principal, "projects.manage",
                AuthorizationResource.ForProject(client.AccountId, projectId));
        }
        catch (AccountAuthorizationException)
        {
            throw Error("issuer_projects_manage_revoked",
                "The Workbench grant issuer no longer has project manage authority.");
        }
    }

    /// <summary>Atomically update the selected work item within its scoped write operation.</summary>
    public async Task<ProjectIntelligenceSessionExecutionStatusResponse> SetSelectedWorkItemStatusAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        ProjectIntelligenceSessionExecutionStatusRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // ValidateAsync turns the machine claims, token and session id into the grant scope. The
        // grant must name a selected item equal to the request's item, compared ordinally.
        var scope = await ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(scope.WorkItemId) || !string.Equals(scope.WorkItemId, request.WorkItemId, StringComparison.Ordinal))
            throw Error("selected_work_item_mismatch", "The grant is not scoped to this selected work item.");
        // Only these three statuses are accepted. Anything else, such as a terminal status, fails
        // with unsupported_status.
        if (request.ExecutionStatus is not ("running" or "paused" or "blocked"))
            throw Error("unsupported_status", "Only running, paused, or explicitly blocked status is accepted.");
        // For blocked, the blocker is normalized and capped at 2000. For other statuses the raw
        // value is kept only so the next check can reject a non-blank blocker.
        var blocker = request.ExecutionStatus == "blocked"
            ? NormalizeRedacted(request.Blocker, 2000, "invalid_blocker")
            : request.Blocker;
        if (request.ExecutionStatus != "blocked" && !string.IsNullOrWhiteSpace(blocker))
            throw Error("invalid_blocker", "A bounded canonical blocker is required only for explicit blocked status.");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The stored row is cross-checked against its own payload: id, revision, account, project
        // and serialized scope must agree before anything is written.
        var row = await CurrentRowAsync(context, scope, "work_item", scope.WorkItemId, cancellationToken).ConfigureAwait(false);
        var current = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
        if (current.WorkItemId != row.RecordId || current.Revision != row.Revision
            || current.Scope.AccountId != scope.AccountId || current.Scope.ProjectId != scope.ProjectId
            || current.Scope != Deserialize<ProjectIntelligenceScope>(row.ScopeJson))
            throw Error("invalid_current_work_item", "The selected work item is not a valid current revision.");
        EnsureWorkspaceMatches(current, scope.WorkspaceId);
        EnsureOwnerAccount(current, scope.AccountId);
        // The effective previous status prefers ExecutionStatus and falls back to Status.
        string previous = current.ExecutionStatus ?? current.Status;
        // Pausing a terminal item succeeds without writing, so a session shutting down does not
        // fail on finished work. Any other change to a terminal item throws.
        if (IsTerminal(previous) && request.ExecutionStatus == "paused")
            return new(true, "preserved_terminal", row.Revision);
        if (IsTerminal(previous))
            throw Error("terminal_work_item", "A terminal work item cannot be reopened by session execution.");
        // Pause and block need the caller to already be the owner. An unowned item cannot be
        // paused or blocked this way.
        if (request.ExecutionStatus is "paused" or "blocked" && current.OwnerSessionId != scope.SessionId)
            throw Error("session_not_owner", "Only the current owning session may pause or block this work item.");
        // Running may claim an unowned item, but not one owned by another session.
        if (request.ExecutionStatus == "running"
            && !string.IsNullOrWhiteSpace(current.OwnerSessionId)
            && current.OwnerSessionId != scope.SessionId)
            throw Error("session_not_owner", "Only the current owning session may resume this work item.");
        if (request.ExecutionStatus == "running" && previous is "running" or "verifying" or "blocked"
            && !string.IsNullOrWhiteSpace(current.OwnerSessionId)
            && current.OwnerSessionId != scope.SessionId)
            throw Error("session_not_owner", "Another session currently owns the running, verifying, or blocked work item.");
        // Pausing a blocked item succeeds without writing, so blocked is not downgraded to paused.
        if (request.ExecutionStatus == "paused" && previous == "blocked")
            return new(true, "preserved_blocked", row.Revision);
        // Blocked writes the normalized blocker, running clears it to null, and paused keeps the
        // existing blocker.
        string? blockerToWrite = request.ExecutionStatus == "blocked"
            ? blocker : request.ExecutionStatus == "running" ? null : current.Blocker;
        // Repeating the same status, owner and blocker returns unchanged at the current revision
        // without writing.
        if (previous == request.ExecutionStatus && current.OwnerSessionId == scope.SessionId
            && current.Blocker == blockerToWrite)
            return new(true, "unchanged", row.Revision);
        // For example, stored revision 7 going from paused to running writes revision 8 with
        // predecessor 7, the owner set to this session, and the blocker cleared.
        var next = current with
        {
            Revision = row.Revision + 1, PredecessorRevision = row.Revision,
            Status = request.ExecutionStatus, ExecutionStatus = request.ExecutionStatus,
            OwnerSessionId = scope.SessionId, Blocker = blockerToWrite,
            Estimate = PreserveEstimate(current, blockerToWrite)
        };
        // The write id is built from the session, the work item and the next revision number, and
        // the write runs as the grant's issuing client.
        var result = await WriteTypedAsync(scope.IssuingClient, row, next,
            StableHashId("pi_exec", scope.SessionId, scope.WorkItemId, (row.Revision + 1).ToString()),
            cancellationToken).ConfigureAwait(false);
        // A workbench_parallel_limit issue is surfaced as the response code, even if the write's
        // own code differs.
        if (!result.Ok)
            return new(false, result.Issues?.Any(issue => issue.Code == "workbench_parallel_limit") == true
                ? "workbench_parallel_limit" : result.Code, result.Revision);
        // The execution status kept with the grant is updated only after the work-item write
        // succeeded.
        await UpdateCurrentExecutionStatusAsync(machine, grantToken, sessionId, scope, request.ExecutionStatus, cancellationToken).ConfigureAwait(false);
        return new(true, "accepted", result.Revision);
    }

    /// <summary>
    /// A blank candidate workspace fits any workspace. Otherwise the ids must match ordinally.
    /// </summary>
    private static bool WorkspaceScopeCompatible(ProjectIntelligenceScope candidate, string workspaceId) =>
        string.IsNullOrWhiteSpace(candidate.WorkspaceId)
        || string.Equals(candidate.WorkspaceId, workspaceId, StringComparison.Ordinal);

    private static bool ScopeCompatibleWithSelectedWorkItem(
        ProjectIntelligenceScope candidate,
        ProjectIntelligenceScope selected)
    {
        if (!ScopeValuesMatch(candidate.RepositoryId, selected.RepositoryId)
            || !ScopeValuesMatch(candidate.SubprojectId, selected.SubprojectId)
            || !ScopeValuesMatch(candidate.Branch, selected.Branch)
            || !ScopeValuesMatch(candidate.Environment, selected.Environment)
            || !ScopeValuesMatch(candidate.Platform, selected.Platform)
            || !ScopeValuesMatch(candidate.AreaId, selected.AreaId))
            return false;
        // A candidate without a commit range places no limit. One with a range needs the selected
        // range to equal it.
        var candidateRange = candidate.CommitRange;
        if (candidateRange is not null && candidateRange != selected.CommitRange)
            return false;
        // If the candidate lists products, the selected item must list at least one, and all of
        // its products must be in the candidate list. With candidate {a,b}, selected {a} passes
        // and selected {a,c} fails. A candidate with no products places no limit.
        var candidateProducts = candidate.ProductIds;
        if (candidateProducts is not null && candidateProducts.Count > 0)
        {
            var selectedProducts = selected.ProductIds;
            if (selectedProducts is null || selectedProducts.Count == 0
                || selectedProducts.Except(candidateProducts, StringComparer.Ordinal).Any())
                return false;
        }
        return true;
    }
}
