/*
 * Runs the session-grant checks behind daemon and client requests and writes a daemon-owned
 * standing goal. The daemon paths share one order: ValidateGrantAsync checks the machine, token,
 * session and live scope, then re-checks the issuing client's authority on every call.
 * ValidateAsync and ValidateTriageAsync then split sessions by their stored purpose. The two
 * context readers never fail because of a bad execution grant; they turn the failure into an
 * unavailable code passed to the store. PersistStandingGoalAsync validates the grant first,
 * derives a stable goal id from project, session and goal text, and writes a new revision only
 * when the goal actually changes.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>Issues and validates the hash-backed daemon session graph authority.</summary>
internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
    /// <summary>Ensures the submitted work item is exactly the current selected row.</summary>
    private static void EnsureCurrentSelectedWorkItem(
        ProjectIntelligenceWorkItemRevision work,
        CellProjectIntelligenceRecordRevision row,
        ProjectIntelligenceSessionExecutionGrantScope scope)
    {
        // The row's stored ScopeJson is deserialized and compared with the submitted scope, so a
        // work item whose identifiers match but whose full scope differs is still rejected.
        if (work.WorkItemId != row.RecordId ||
            work.Revision != row.Revision ||
            work.Scope.AccountId != scope.AccountId ||
            work.Scope.ProjectId != scope.ProjectId ||
            work.Scope != Deserialize<ProjectIntelligenceScope>(row.ScopeJson))
            throw Error("invalid_current_work_item", "The selected work item is not a valid current revision.");

        // The workspace and owner checks run only after the revision match, so a stale revision
        // fails with invalid_current_work_item before any ownership code is reached.
        EnsureWorkspaceMatches(work, scope.WorkspaceId);
        EnsureOwnerAccount(work, scope.AccountId);
        // Archived items and items that fail the shared Project Intelligence validation are both
        // rejected under the same code.
        if (work.Archived || !ProjectIntelligenceValidation.Validate(work).IsValid)
            throw Error("invalid_current_work_item", "The selected work item is archived or invalid.");
    }

    /// <summary>Persists a daemon-owned standing goal through the normal Project Intelligence revision ledger.</summary>
    public async Task<ProjectIntelligenceSessionExecutionStatusResponse> PersistStandingGoalAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        ProjectIntelligenceStandingGoalRequest request,
        CancellationToken cancellationToken)
    {
        // Grant validation comes first, so triage sessions and revoked or expired grants fail
        // before any goal text is read.
        var scope = await ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        var goal = NormalizeRedacted(request.Goal, 2_000, "goal_required");
        // The status is trimmed and lowercased, so " Paused " is accepted as "paused"; null or any
        // value outside the four listed throws.
        var status = request.ExecutionStatus?.Trim().ToLowerInvariant();
        if (status is not ("running" or "paused" or "blocked" or "cancelled"))
            throw Error("unsupported_status", "Standing goal status does not permit response-derived achievement or verification.");
        // Only a blocked status normalizes the blocker. For the other statuses the raw value is
        // kept just so the next check can reject a non-blank blocker.
        var blocker = status == "blocked" ? NormalizeRedacted(request.Blocker, 2_000, "invalid_blocker") : request.Blocker;
        if (status != "blocked" && !string.IsNullOrWhiteSpace(blocker))
            throw Error("invalid_blocker", "A canonical blocker is required only for explicit blocked goal status.");
        var style = NormalizeDeliveryStyle(request.DeliveryStyle);
        // The id depends only on project, session and goal text, so resubmitting the same goal
        // from the same session addresses the same work item, while changed text creates a new
        // one.
        var workItemId = StableHashId("goal", scope.ProjectId, scope.SessionId, goal);
        // The operation id reuses the hash id from its sixth character onward, tying each
        // operation to exactly one goal id.
        var operationId = "goal_op_" + workItemId[5..];
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var current = await FindCurrentWorkAsync(db, scope, workItemId, cancellationToken).ConfigureAwait(false);
        var row = current?.Row;
        var previous = current?.Work;
        // An existing row with this id must still be a goal written by this same operation,
        // account, session and workspace; otherwise the write is refused.
        if (previous is not null && (previous.Kind != "goal" ||
                                      previous.OperationId != operationId ||
                                      previous.OwnerId != scope.AccountId ||
                                      previous.OwnerSessionId != scope.SessionId ||
                                      previous.WorkspaceId != scope.WorkspaceId))
            throw Error("goal_owner_mismatch", "The current standing goal is not owned by this session.");
        // The status in effect is ExecutionStatus, falling back to Status. Once IsTerminal holds
        // for it, only a request with the identical status gets past this check, so a cancelled
        // goal cannot be set back to running.
        if (previous is not null && IsTerminal(previous.ExecutionStatus ?? previous.Status) &&
            (previous.ExecutionStatus ?? previous.Status) != status)
            throw Error("terminal_goal", "A terminal standing goal cannot be reopened by the session.");
        // With no previous goal, previous?.OwnerSessionId is null and never equals the session id.
        // A brand-new goal can therefore only start as running or cancelled, never paused or
        // blocked.
        if ((status is "paused" or "blocked") && previous?.OwnerSessionId != scope.SessionId)
            throw Error("session_not_owner", "Only the current owning session may pause or block its standing goal.");
        // An existing title is kept. A new goal's title is the goal text cut to its first 500
        // characters, so an 800-character goal gets a 500-character title.
        var title = previous?.Title ?? (goal.Length <= 500 ? goal : goal[..500]);
        var nextStatus = status;
        // Blocked sets the new blocker and running clears it. Paused or cancelled keep whatever
        // blocker the previous revision had.
        var nextBlocker = status == "blocked" ? blocker : status == "running" ? null : previous?.Blocker;
        // Verification guidance carries over from the previous revision; the default text is used
        // only for a new goal.
        var requiredVerification = previous?.RequiredVerification ??
            "Verify the goal's acceptance criteria with proportionate evidence; completion alone is not verification.";
        // The revision is the row's revision plus one, with that row as parent. For example, row
        // revision 3 gives candidate 4 with parent 3, and a new goal gives revision 1 with a null
        // parent.
        var candidate = new ProjectIntelligenceWorkItemRevision(
            workItemId,
            (row?.Revision ?? 0) + 1,
            row?.Revision,
            previous?.Scope ?? new(scope.AccountId, scope.ProjectId),
            title,
            "goal",
            status,
            style,
            previous?.PrimaryParent,
            previous?.Steps ?? [],
            nextStatus,
            previous?.VerificationStatus ?? "unverified",
            previous?.AcceptanceCriteria,
            scope.AccountId,
            nextBlocker,
            previous?.DecisionNeeded,
            previous?.ArtifactLinks,
            goal,
            scope.WorkspaceId,
            previous?.Target,
            scope.SessionId,
            requiredVerification,
            operationId,
            PreserveEstimate(previous, title, goal, nextBlocker),
            previous?.DependsOn);
        // When SameTodoProjection reports no change, nothing is written and the current revision
        // is returned as "unchanged". row is non-null here because previous came from the same
        // lookup.
        if (previous is not null && SameTodoProjection(previous, candidate))
            return new(true, "unchanged", row!.Revision, null, null);
        // The write key combines the operation id with the candidate revision, so each revision of
        // a goal gets its own key.
        var result = await WriteWorkItemAsync(scope, row, candidate, $"standing-goal:{operationId}:revision:{candidate.Revision}", cancellationToken)
            .ConfigureAwait(false);
        return new(result.Ok, result.Code, result.Revision, null, null);
    }

    /// <summary>Resolves a current local workspace scope, then enables the selected work tool only for this exact execution session.</summary>
    public async Task<ProjectIntelligenceCurrentContextResult> GetCurrentContextAsync(
        DeviceAuthClaims machine,
        string readGrantToken,
        string sessionId,
        string workspaceId,
        WorkflowRuntimeOptions runtimeOptions,
        CancellationToken cancellationToken,
        string? executionGrantToken = null)
    {
        // The read grant's workspace is resolved from the token first and then handed to the
        // read-grant validator, so validation runs against the grant's own workspace and not the
        // caller's argument.
        var grantWorkspaceId = await ResolveGrantWorkspaceIdAsync(machine, readGrantToken, cancellationToken)
            .ConfigureAwait(false);
        var readScope = await readGrants
            .ValidateAsync(machine, readGrantToken, sessionId, grantWorkspaceId, cancellationToken)
            .ConfigureAwait(false);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The read-grant row is loaded again by token hash and machine account to get the issuing
        // client and project for the authority re-check below.
        var grantHash = Hash(readGrantToken);
        var grant = await db.ProjectIntelligenceReadGrants.AsNoTracking().SingleOrDefaultAsync(
            row => row.TokenHash == grantHash && row.AccountId == machine.AccountId,
            cancellationToken).ConfigureAwait(false) ?? throw Error("grant_not_found", "The Project Intelligence read grant was not found.");
        // The live scope is resolved with the calling machine's id, and the workspace it returns
        // is the one the requested workspace must match exactly (ordinal).
        var live = await ResolveLiveScopeAsync(
            db,
            readScope.AccountId,
            readScope.ProjectId,
            readScope.WorkspaceId,
            readScope.SessionId,
            readScope.ExecutionEnvironmentId,
            machine.MachineId,
            cancellationToken).ConfigureAwait(false);
        if (!string.Equals(workspaceId, live.WorkspaceId, StringComparison.Ordinal))
            throw Error("grant_scope_mismatch", "The requested workspace does not match the read grant.");
        // The issuer must still exist, be a client principal and be active. Its project read
        // authority is then re-authorized on every call, so revoking the client or its permission
        // ends context reads.
        var issuerClaims = await deviceAuthDatabase.GetPrincipalClaimsAsync(grant.AccountId, grant.ClientPrincipalId, cancellationToken)
            .ConfigureAwait(false);
        if (issuerClaims is null || issuerClaims.PrincipalKind != "client" || !deviceAuthDatabase.IsPrincipalActive(issuerClaims))
            throw Error("issuer_revoked", "The read grant issuer is no longer an active client.");
        AuthorizedAccountContext issuer;
        try
        {
            issuer = applications.Authorize(
                issuerClaims,
                "projects.read",
                AuthorizationResource.ForProject(grant.AccountId, grant.ProjectId));
        }
        catch (AccountAuthorizationException)
        {
            throw Error("issuer_projects_read_revoked", "The read grant issuer no longer has project read authority.");
        }
        // The workspace resolver reads the runtime's home directory. A "workspace_not_local"
        // result is tolerated and the store then gets a null workspace scope, while any other
        // failure or a null result throws.
        var workspaceScope = await ProjectIntelligenceWorkspaceScopeResolver.ResolveLocalWorkspaceAsync(
            contextFactory,
            runtimeOptions.HomeDir,
            live.AccountId,
            live.ProjectId,
            live.WorkspaceId,
            cancellationToken).ConfigureAwait(false);
        if (workspaceScope is null || (!workspaceScope.Ok && workspaceScope.Code != "workspace_not_local"))
            throw Error("workspace_scope_unavailable", "The authenticated workspace scope could not be resolved.");
        string? selectedWorkItemId = null;
        string? selectedWorkItemUnavailable = null;
        // The execution grant is optional. Each failure, including a triage session rejected by
        // ValidateAsync, is caught and kept as a code, so the context is still returned without a
        // selected work item.
        if (!string.IsNullOrWhiteSpace(executionGrantToken))
        {
            try
            {
                var executionScope = await ValidateAsync(machine, executionGrantToken, sessionId, cancellationToken).ConfigureAwait(false);
                // The execution grant must cover exactly the same account, project, workspace,
                // session and environment as the read grant, and must come from the same issuing
                // client principal.
                if (!SameSessionScope(readScope, executionScope) ||
                    !string.Equals(issuer.PrincipalId, executionScope.IssuingClient.PrincipalId, StringComparison.Ordinal))
                {
                    selectedWorkItemUnavailable = "grant_scope_mismatch";
                }
                else
                {
                    selectedWorkItemId = executionScope.WorkItemId;
                }
            }
            catch (ProjectIntelligenceSessionExecutionGrantException exception)
            {
                selectedWorkItemUnavailable = exception.Code;
            }
        }
        // The snapshot is read with the issuer's authority, not the machine's, together with the
        // selected item or the reason it is unavailable.
        var issuerSnapshot = await store.GetCurrentContextAsync(
            issuer,
            live.ProjectId,
            workspaceScope.Ok ? workspaceScope.Workspace.Scope : null,
            cancellationToken,
            selectedWorkItemId: selectedWorkItemId,
            workspaceId: workspaceId,
            selectedWorkItemUnavailable: selectedWorkItemUnavailable).ConfigureAwait(false);
        return new(issuerSnapshot.Code, issuerSnapshot.Snapshot);
    }

    /// <summary>
    /// Serves the current context to an authorized client. The actor must hold projects.read on the
    /// project; a selected work item appears only when a valid client-issued execution grant for
    /// the session is supplied.
    /// </summary>
    public async Task<ProjectIntelligenceCurrentContextResult> GetClientCurrentContextAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceScope trustedWorkspaceScope,
        string workspaceId,
        string? sessionId,
        string? executionGrantToken,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        string? selectedWorkItemId = null;
        string? selectedWorkItemUnavailable = null;
        // A session id and a grant token must come together. A session without a token records
        // execution_grant_required, and a token without a session records session_scope_required;
        // neither case throws.
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            if (string.IsNullOrWhiteSpace(executionGrantToken))
            {
                selectedWorkItemUnavailable = "execution_grant_required";
            }
            else
            {
                try
                {
                    // Grant validation failures become the unavailable code instead of failing the
                    // whole context read.
                    var grantScope = await ValidateClientExecutionGrantAsync(
                        actor,
                        projectId,
                        workspaceId,
                        sessionId,
                        executionGrantToken,
                        cancellationToken).ConfigureAwait(false);
                    selectedWorkItemId = grantScope.WorkItemId;
                    if (selectedWorkItemId is null)
                        selectedWorkItemUnavailable = "selected_work_item_not_bound";
                }
                catch (ProjectIntelligenceSessionExecutionGrantException exception)
                {
                    selectedWorkItemUnavailable = exception.Code;
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(executionGrantToken))
        {
            selectedWorkItemUnavailable = "session_scope_required";
        }

        // The workspace scope is taken as supplied by the caller and passed straight to the store;
        // only the selected-item fields come from the grant.
        var snapshot = await store.GetCurrentContextAsync(
            actor,
            projectId,
            trustedWorkspaceScope,
            cancellationToken,
            selectedWorkItemId: selectedWorkItemId,
            workspaceId: workspaceId,
            selectedWorkItemUnavailable: selectedWorkItemUnavailable).ConfigureAwait(false);
        return new(snapshot.Code, snapshot.Snapshot);
    }

    /// <summary>Validates a non-empty client-bound grant for the named live session without accepting daemon grants.</summary>
    private async Task<ProjectIntelligenceSessionExecutionGrantScope> ValidateClientExecutionGrantAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string workspaceId,
        string sessionId,
        string executionGrantToken,
        CancellationToken cancellationToken)
    {
        // Callers only get here with a non-blank token, so the prefix check is enough to reject
        // tokens that are not execution grants before any database work.
        if (!executionGrantToken.StartsWith("piesgt_", StringComparison.Ordinal))
            throw Error("invalid_grant_token", "The session execution grant token is invalid.");
        if (string.IsNullOrWhiteSpace(workspaceId))
            throw Error("workspace_required", "A workspace is required to read selected work context.");
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The hash lookup is also filtered by the actor's account and project, so a token from
        // another account or project reads as not found.
        var grant = await db.ProjectIntelligenceSessionExecutionGrants
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.TokenHash == Hash(executionGrantToken) &&
                       row.AccountId == actor.AccountId &&
                       row.ProjectId == projectId,
                cancellationToken)
            .ConfigureAwait(false) ?? throw Error("grant_not_found", "The session execution grant was not found in this project.");
        if (grant.RevokedAt is not null)
            throw Error("grant_revoked", "The session execution grant was revoked.");
        // Expiry uses <=, so a grant counts as expired at the exact instant of its ExpiresAt.
        if (grant.ExpiresAt <= DateTimeOffset.UtcNow)
            throw Error("grant_expired", "The session execution grant expired.");
        if (grant.SessionId != sessionId || grant.WorkspaceId != workspaceId)
            throw Error("grant_scope_mismatch", "The grant does not match this session and workspace.");
        // A null machine id is passed because a client caller has no machine binding; the live
        // session, workspace and environment are still resolved.
        var live = await ResolveLiveScopeAsync(
            db,
            grant.AccountId,
            grant.ProjectId,
            grant.WorkspaceId,
            grant.SessionId,
            grant.ExecutionEnvironmentId,
            machineId: null,
            cancellationToken).ConfigureAwait(false);
        // The issuer must still be an active client with projects.manage, the same authority the
        // daemon path requires.
        var issuerClaims = await deviceAuthDatabase.GetPrincipalClaimsAsync(grant.AccountId, grant.ClientPrincipalId, cancellationToken)
            .ConfigureAwait(false);
        if (issuerClaims is null || issuerClaims.PrincipalKind != "client" || !deviceAuthDatabase.IsPrincipalActive(issuerClaims))
            throw Error("issuer_revoked", "The grant issuer is no longer an active client.");
        AuthorizedAccountContext issuer;
        try
        {
            issuer = applications.Authorize(
                issuerClaims,
                "projects.manage",
                AuthorizationResource.ForProject(grant.AccountId, projectId));
        }
        catch (AccountAuthorizationException)
        {
            throw Error("issuer_projects_manage_revoked", "The grant issuer no longer has project management authority.");
        }
        // Only the principal that issued the grant may use it here, so one client cannot read
        // another client's selected work through a shared token.
        if (issuer.AccountId != actor.AccountId || issuer.PrincipalId != actor.PrincipalId || grant.ClientPrincipalId != actor.PrincipalId)
            throw Error("issuer_mismatch", "The grant was issued by a different client principal.");
        var selectedWorkItemId = string.IsNullOrWhiteSpace(grant.WorkItemId) ? null : grant.WorkItemId;
        if (selectedWorkItemId is null)
            throw Error("selected_work_item_not_bound", "The grant is not bound to a selected work item.");
        // The bound work item must still be the current revision in the live scope; an unbound
        // grant has already been rejected above.
        await EnsureCurrentWorkItemAsync(db, live, selectedWorkItemId, cancellationToken).ConfigureAwait(false);
        return new(grant.AccountId, grant.ProjectId, grant.WorkspaceId, grant.SessionId, grant.ExecutionEnvironmentId, selectedWorkItemId, issuer);
    }

    /// <summary>Returns true only for a byte-for-byte account, project, workspace, session, and environment match.</summary>
    private static bool SameSessionScope(
        ProjectIntelligenceReadGrantScope read,
        ProjectIntelligenceSessionExecutionGrantScope execution) =>
        string.Equals(read.AccountId, execution.AccountId, StringComparison.Ordinal) &&
        string.Equals(read.ProjectId, execution.ProjectId, StringComparison.Ordinal) &&
        string.Equals(read.WorkspaceId, execution.WorkspaceId, StringComparison.Ordinal) &&
        string.Equals(read.SessionId, execution.SessionId, StringComparison.Ordinal) &&
        string.Equals(read.ExecutionEnvironmentId, execution.ExecutionEnvironmentId, StringComparison.Ordinal);

        /// <summary>Validates an active machine binding and returns its immutable scope plus the issuer's present authority.</summary>
    public async Task<ProjectIntelligenceSessionExecutionGrantScope> ValidateAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        CancellationToken cancellationToken)
    {
        // Triage sessions get a valid scope from ValidateGrantAsync but are rejected here, which
        // keeps triage grants off the execution routes.
        var scope = await ValidateGrantAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        var triage = await IsProjectTriageSessionAsync(scope, cancellationToken).ConfigureAwait(false);
        if (triage)
            throw Error(
                "triage_grant_requires_maintenance_surface",
                "Project-triage grants are limited to the session-bound maintenance and read surface.");
        return scope;
    }

    /// <summary>Validates a non-execution grant for the persisted project-triage session, active machine, account, project, workspace, and environment.</summary>
    public async Task<ProjectIntelligenceSessionExecutionGrantScope> ValidateTriageAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        CancellationToken cancellationToken)
    {
        // This mirrors ValidateAsync: the session must be triage, and the grant must carry no work
        // item, so a triage grant can never select execution work.
        var scope = await ValidateGrantAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        var triage = await IsProjectTriageSessionAsync(scope, cancellationToken).ConfigureAwait(false);
        if (!triage)
            throw Error("project_triage_session_required", "This route requires a persisted project-triage session.");
        if (!string.IsNullOrWhiteSpace(scope.WorkItemId))
            throw Error("triage_grant_must_be_unbound", "A project-triage grant cannot be bound to an execution work item.");
        return scope;
    }

    /// <summary>Determines the exact persisted purpose without treating naming or message text as authority.</summary>
    private async Task<bool> IsProjectTriageSessionAsync(
        ProjectIntelligenceSessionExecutionGrantScope scope,
        CancellationToken cancellationToken)
    {
        // The purpose is looked up by account, session and project together. A missing session
        // yields a null purpose and so counts as not triage.
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var purpose = await db.Sessions
            .AsNoTracking()
            .Where(row => row.AccountId == scope.AccountId &&
                          row.Id == scope.SessionId &&
                          row.ProjectId == scope.ProjectId)
            .Select(row => row.SessionPurpose)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // The comparison is ordinal, so only the exact value "project-triage" qualifies; other
        // casings do not.
        return string.Equals(purpose, "project-triage", StringComparison.Ordinal);
    }

    /// <summary>Authenticates the daemon, resolves its issuing client, and list-filters the grant by principal/session.</summary>
    private async Task<ProjectIntelligenceSessionExecutionGrantScope> ValidateGrantAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        CancellationToken cancellationToken)
    {
        // The cheap principal, token and session checks run before any database access. A
        // non-daemon caller or a malformed token therefore never reaches the grant table.
        ArgumentNullException.ThrowIfNull(machine);
        if (machine.PrincipalKind != "machine" ||
            string.IsNullOrWhiteSpace(machine.MachineId) ||
            !machine.Scopes.Contains("code:daemon", StringComparer.Ordinal))
        {
            throw Error("trusted_machine_principal_required", "A trusted daemon machine principal is required.");
        }
        if (string.IsNullOrWhiteSpace(grantToken) ||
            !grantToken.StartsWith("piesgt_", StringComparison.Ordinal))
        {
            throw Error("invalid_grant_token", "The session execution grant token is invalid.");
        }
        if (string.IsNullOrWhiteSpace(sessionId))
            throw Error("trusted_session_required", "A live session identity is required.");
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var hash = Hash(grantToken);
        // The grant is found by token hash alone. A grant from another account then gets the same
        // code and message as a missing one, so its existence is not revealed.
        var grant = await db.ProjectIntelligenceSessionExecutionGrants.AsNoTracking()
            .SingleOrDefaultAsync(row => row.TokenHash == hash, cancellationToken).ConfigureAwait(false)
            ?? throw Error("grant_not_found", "The session execution grant was not found.");
        if (grant.AccountId != machine.AccountId)
            throw Error("grant_not_found", "The session execution grant was not found.");
        if (grant.RevokedAt is not null)
            throw Error("grant_revoked", "The session execution grant was revoked.");
        if (grant.ExpiresAt <= now)
            throw Error("grant_expired", "The session execution grant expired.");
        if (grant.SessionId != sessionId)
            throw Error("grant_scope_mismatch", "The grant does not match this session.");
        // The live scope is resolved with the calling machine's id, binding the grant to the
        // machine now serving the session.
        var live = await ResolveLiveScopeAsync(
            db,
            grant.AccountId,
            grant.ProjectId,
            grant.WorkspaceId,
            grant.SessionId,
            grant.ExecutionEnvironmentId,
            machine.MachineId,
            cancellationToken).ConfigureAwait(false);
        // The live scope and whether the grant has no work item are passed to
        // EnsureDisabledProjectGrantScope before the issuer is consulted.
        EnsureDisabledProjectGrantScope(live, string.IsNullOrWhiteSpace(grant.WorkItemId));
        // The issuing client is re-read and re-authorized for projects.manage on every validation,
        // so revoking the client or its permission invalidates all its grants without touching the
        // grant rows.
        var issuerClaims = await deviceAuthDatabase.GetPrincipalClaimsAsync(
            grant.AccountId,
            grant.ClientPrincipalId,
            cancellationToken).ConfigureAwait(false);
        if (issuerClaims is null ||
            issuerClaims.PrincipalKind != "client" ||
            !deviceAuthDatabase.IsPrincipalActive(issuerClaims))
        {
            throw Error("issuer_revoked", "The grant issuer is no longer an active client.");
        }
        AuthorizedAccountContext issuer;
        try
        {
            issuer = applications.Authorize(
                issuerClaims,
                "projects.manage",
                AuthorizationResource.ForProject(grant.AccountId, grant.ProjectId));
        }
        catch (AccountAuthorizationException)
        {
            throw Error("issuer_projects_manage_revoked", "The grant issuer no longer has project management authority.");
        }
        // The authorized context must still name the same principal and account stored on the
        // grant.
        if (issuer.PrincipalId != grant.ClientPrincipalId || issuer.AccountId != grant.AccountId)
            throw Error("issuer_mismatch", "The grant issuer identity changed.");
        // A bound work item must still be current in the live scope. A blank WorkItemId is
        // accepted and returned as null.
        if (!string.IsNullOrWhiteSpace(grant.WorkItemId))
            await EnsureCurrentWorkItemAsync(db, live, grant.WorkItemId, cancellationToken).ConfigureAwait(false);
        return new(
            grant.AccountId,
            grant.ProjectId,
            grant.WorkspaceId,
            grant.SessionId,
            grant.ExecutionEnvironmentId,
            string.IsNullOrWhiteSpace(grant.WorkItemId) ? null : grant.WorkItemId,
            issuer);
    }

    /// <summary>Client-authored revocation of its own opaque grant record.</summary>
    public async Task RevokeAsync(
        AuthorizedAccountContext client,
        string projectId,
        string grantId,
        CancellationToken cancellationToken)
    {
        // Beyond projects.manage, the update filter limits revocation to the caller's own account,
        // project and principal, so a client can revoke only grants it issued.
        ArgumentNullException.ThrowIfNull(client);
        client.Demand("projects.manage");
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Revocation is one conditional update. Adding RevokedAt == null to the filter keeps the
        // first revocation time and reason.
        var updated = await db.ProjectIntelligenceSessionExecutionGrants
            .Where(row => row.Id == grantId &&
                          row.AccountId == client.AccountId &&
                          row.ProjectId == projectId &&
                          row.ClientPrincipalId == client.PrincipalId &&
                          row.RevokedAt == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.RevokedAt, DateTimeOffset.UtcNow)
                .SetProperty(row => row.RevocationReason, "client_requested"), cancellationToken)
            .ConfigureAwait(false);
        // Zero rows covers an unknown id, a grant issued by another principal and an already
        // revoked grant, so a second revocation of the same grant throws grant_not_found.
        if (updated == 0)
            throw Error("grant_not_found", "The session execution grant was not found.");
    }
}
