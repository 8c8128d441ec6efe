/*
 * Issues, validates and revokes short-lived Project Intelligence read grants. A client asks for a
 * grant through IssueAsync or one of the Workbench variants. All of these funnel into
 * IssueAsyncCoreAsync, which checks the client's authority, workspace and session ownership, and
 * the project's enabled flag. It then stores a row holding only the SHA-256 hash of a random
 * "pigt_"-prefixed token and returns the raw token once. A daemon machine principal later presents
 * that token to IssueChildSessionGrantAsync to mint one level of child grant, or to ValidateAsync
 * to resolve the grant's scope; both re-check the issuing client's projects.read authority on each
 * call. Each operation opens its own DbContext from the factory, so nothing is shared between
 * calls except the database.
 */
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Crypto;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The context factory supplies a fresh DbContext per call. The device auth database supplies
/// current principal claims and activity status, and the authorization policy re-runs the
/// projects.read check against those fresh claims instead of the claims captured at authentication.
/// </summary>
internal sealed class ProjectIntelligenceReadGrantService(
    IDbContextFactory<CellDbContext> contextFactory,
    DeviceAuthDatabase deviceAuthDatabase,
    AccountAuthorizationPolicy authorizationPolicy)
{
    /// <summary>
    /// Top-level grants expire this long after issue. Child grants take the earlier of this and
    /// their parent's expiry. For example, a child requested 20 minutes after its parent was issued
    /// gets min(now + 30, parent expiry), which is the parent expiry, 10 minutes away.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Selects which eligibility rule IssueAsyncCoreAsync applies. Ordinary needs a live session,
    /// or a reserved one when reservations are allowed. Recovery and InactiveResume accept an
    /// inactive session that a Workbench guard vouches for, forbid child delegation and re-read the
    /// issuer's claims before issuing.
    /// </summary>
    private enum WorkbenchGrantPath
    {
        Ordinary,
        Reservation,
        Recovery,
        InactiveResume,
    }

    /// <summary>
    /// Ordinary path with no work item and reservations disallowed, so the session must be live:
    /// active, unarchived and in the workspace's execution environment.
    /// </summary>
    public Task<IssueProjectIntelligenceReadGrantResponse> IssueAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceReadGrantRequest request,
        CancellationToken cancellationToken) =>
        IssueAsyncCoreAsync(client, projectId, request, null, false, cancellationToken);

    /// <summary>
    /// Passes allowReservedWorkbenchSession = true, so a session the reservation guard reports as
    /// reserved also qualifies. On this path the session must also own the running work item named
    /// by workItemId, whether it was live or reserved.
    /// </summary>
    internal Task<IssueProjectIntelligenceReadGrantResponse> IssueForWorkbenchReservationAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceReadGrantRequest request,
        string workItemId,
        CancellationToken cancellationToken) =>
        IssueAsyncCoreAsync(
            client,
            projectId,
            request,
            workItemId,
            true,
            cancellationToken);

    /// <summary>
    /// Recovery variant of the inactive path; the guard for this path receives the whole client
    /// context and the local session store.
    /// </summary>
    internal Task<IssueProjectIntelligenceReadGrantResponse> IssueForWorkbenchRecoveryAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceReadGrantRequest request,
        string workItemId,
        BundledLocalDataStore sessions,
        CancellationToken cancellationToken) => IssueWorkbenchInactiveAsync(
            client,
            projectId,
            request,
            workItemId,
            sessions,
            WorkbenchGrantPath.Recovery,
            cancellationToken);

    /// <summary>
    /// Inactive-resume variant; its guard receives only the account id, yet
    /// IssueWorkbenchInactiveAsync still requires a non-null store.
    /// </summary>
    internal Task<IssueProjectIntelligenceReadGrantResponse> IssueForInactiveWorkbenchSessionAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceReadGrantRequest request,
        string workItemId,
        BundledLocalDataStore sessions,
        CancellationToken cancellationToken) => IssueWorkbenchInactiveAsync(
            client,
            projectId,
            request,
            workItemId,
            sessions,
            WorkbenchGrantPath.InactiveResume,
            cancellationToken);

    /// <summary>
    /// Runs the checks shared by both inactive paths before any database work, then calls the core
    /// with the reservation flag off. For these paths eligibility comes from the recovery guards,
    /// not from the reservation guard.
    /// </summary>
    private Task<IssueProjectIntelligenceReadGrantResponse> IssueWorkbenchInactiveAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceReadGrantRequest request,
        string workItemId,
        BundledLocalDataStore sessions,
        WorkbenchGrantPath path,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        // The work item id must be non-blank and at most 200 characters, so a 201-character id is
        // rejected here. The reservation path applies the same limit inside the core.
        if (string.IsNullOrWhiteSpace(workItemId) || workItemId.Length > 200)
        {
            throw new ProjectIntelligenceReadGrantException(
                "workbench_work_item_required",
                "A current selected Workbench work item is required.");
        }

        // The core forces allowsChildSessions to false on these paths anyway. Rejecting the
        // request here makes a delegation request fail visibly instead of being quietly dropped.
        if (request.AllowChildSessions)
        {
            throw new ProjectIntelligenceReadGrantException(
                "workbench_child_delegation_not_authorized",
                "Workbench sessions cannot delegate read authority to child sessions.");
        }

        // false keeps the reservation lookup and the owned-running-work-item check from running;
        // the path argument routes the core to the matching guard instead.
        return IssueAsyncCoreAsync(
            client,
            projectId,
            request,
            workItemId,
            false,
            cancellationToken,
            sessions,
            path);
    }

    /// <summary>
    /// Order matters: argument and principal checks first, then workspace and session loading, then
    /// the eligibility decision (live, reserved or recovered), then work-item ownership, the
    /// child-delegation flag, the project's enabled flag and, for inactive paths, a fresh issuer
    /// check. Only after all of these pass are a token and row created. Any failure throws
    /// ProjectIntelligenceReadGrantException with a short code before anything is written.
    /// </summary>
    private async Task<IssueProjectIntelligenceReadGrantResponse> IssueAsyncCoreAsync(
        AuthorizedAccountContext client,
        string projectId,
        IssueProjectIntelligenceReadGrantRequest request,
        string? selectedWorkItemId,
        bool allowReservedWorkbenchSession,
        CancellationToken cancellationToken,
        BundledLocalDataStore? sessions = null,
        WorkbenchGrantPath path = WorkbenchGrantPath.Ordinary)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        // Only client principals may issue top-level grants; machine principals reach grants only
        // through the child and validate methods.
        if (!client.IsClient)
        {
            throw new ProjectIntelligenceReadGrantException(
                "client_principal_required",
                "Only an unlocked client can issue a Project Intelligence read grant.");
        }

        // Both the general projects.read scope and the specific project resource for this account
        // must be granted.
        client.Demand("projects.read");
        client.DemandResource(AuthorizationResource.ForProject(client.AccountId, projectId));
        if (string.IsNullOrWhiteSpace(request.WorkspaceId) || string.IsNullOrWhiteSpace(request.SessionId))
        {
            throw new ProjectIntelligenceReadGrantException(
                "invalid_request",
                "A workspace and a live session are required.");
        }

        // Same non-blank, 200-character limit as the inactive path, applied here because the
        // reservation path reaches the core directly.
        if (allowReservedWorkbenchSession
            && (string.IsNullOrWhiteSpace(selectedWorkItemId)
                || selectedWorkItemId.Length > 200))
        {
            throw new ProjectIntelligenceReadGrantException(
                "workbench_work_item_required",
                "A current selected Workbench work item is required.");
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // The workspace must belong to this account and project. A workspace without an execution
        // environment is reported as not found, because every grant binds to an environment id.
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == request.WorkspaceId
                    && row.AccountId == client.AccountId
                    && row.ProjectId == projectId,
                cancellationToken)
            .ConfigureAwait(false);
        if (workspace is null || string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId))
        {
            throw new ProjectIntelligenceReadGrantException(
                "workspace_not_found",
                "The workspace does not belong to this account and project.");
        }

        // The session is matched by account and workspace; its project follows from the workspace.
        // A missing row does not throw yet, because the reservation or recovery checks below may
        // still be evaluated first.
        var session = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == request.SessionId
                    && row.AccountId == client.AccountId
                    && row.WorkspaceId == request.WorkspaceId,
                cancellationToken)
            .ConfigureAwait(false);
        // Live means active, unarchived and running in the same environment as the workspace. For
        // example, an active session whose environment differs from the workspace's is not live.
        var liveSession = session is { Active: true, Archived: false }
            && !string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId)
            && session.ExecutionEnvironmentId == workspace.ExecutionEnvironmentId;
        // The && short-circuits, so the reservation guard is queried only on the reservation path.
        var reservedSession = allowReservedWorkbenchSession
            && await ProjectIntelligenceWorkbenchReservationGuard.IsReservedSessionAsync(
                context,
                client.AccountId,
                projectId,
                request.WorkspaceId,
                request.SessionId,
                workspace.ExecutionEnvironmentId,
                cancellationToken)
                .ConfigureAwait(false);

        // Stays false on the ordinary and reservation paths; it becomes true only after a guard
        // call returns without throwing.
        var recoveredSession = false;
        if (path is WorkbenchGrantPath.Recovery or WorkbenchGrantPath.InactiveResume)
        {
            // Inactive paths need a store and a work item, and refuse a session that is already
            // live, which must use the ordinary path instead.
            if (sessions is null
                || selectedWorkItemId is null
                || liveSession)
            {
                throw new ProjectIntelligenceReadGrantException(
                    "workbench_inactive_scope_invalid",
                    "The Workbench session is not eligible for inactive grant recovery.");
            }

            // Guard failures are rethrown with the guard's own code, so callers still see the
            // specific reason, under one generic message.
            try
            {
                if (path == WorkbenchGrantPath.Recovery)
                {
                    await ProjectIntelligenceWorkbenchSessionGrantGuard
                        .ValidateRecoveryAsync(
                            context,
                            client,
                            projectId,
                            request.WorkspaceId,
                            request.SessionId,
                            selectedWorkItemId,
                            workspace.ExecutionEnvironmentId,
                            sessions,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    await ProjectIntelligenceWorkbenchSessionGrantGuard
                        .ValidateInactiveResumeAsync(
                            context,
                            client.AccountId,
                            projectId,
                            request.WorkspaceId,
                            request.SessionId,
                            selectedWorkItemId,
                            workspace.ExecutionEnvironmentId,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                recoveredSession = true;
            }
            catch (WorkbenchSessionGrantGuardException exception)
            {
                throw new ProjectIntelligenceReadGrantException(
                    exception.Code,
                    "The inactive Workbench session failed its durable recovery scope checks.");
            }
        }

        // At least one of the three proofs must hold, or no grant is issued.
        if (!liveSession && !reservedSession && !recoveredSession)
        {
            throw new ProjectIntelligenceReadGrantException(
                "session_workspace_mismatch",
                "The session does not prove this workspace's current scope.");
        }

        // A reserved or recovered proof does not guarantee the session row loaded above exists.
        // The grant still needs that row for its parent and purpose checks, so a null row fails
        // with the same mismatch code.
        var grantSession = session
            ?? throw new ProjectIntelligenceReadGrantException(
                "session_workspace_mismatch",
                "The session does not prove this workspace's current scope.");
        // On the reservation path the session must also own the currently running work item; this
        // runs after eligibility so both conditions are enforced together.
        if (allowReservedWorkbenchSession
            && !await ProjectIntelligenceWorkbenchReservationGuard.IsOwnedRunningWorkItemAsync(
                context,
                client.AccountId,
                projectId,
                request.WorkspaceId,
                request.SessionId,
                selectedWorkItemId,
                cancellationToken)
                .ConfigureAwait(false))
        {
            throw new ProjectIntelligenceReadGrantException(
                "workbench_reservation_invalid",
                "The reserved session does not own the current running work item.");
        }

        // Delegation is off for inactive paths. Otherwise it needs the request flag, a session
        // with no parent, which keeps delegation to one level, and a session purpose other than
        // "project-triage".
        var allowsChildSessions = path is WorkbenchGrantPath.Recovery or WorkbenchGrantPath.InactiveResume
            ? false
            : request.AllowChildSessions
                && string.IsNullOrWhiteSpace(grantSession.ParentSessionId)
                && !string.Equals(
                    grantSession.SessionPurpose,
                    "project-triage",
                    StringComparison.Ordinal);
        // The project must belong to this account and have Project Intelligence enabled at the
        // moment of issue.
        if (!await context.Projects.AsNoTracking()
            .AnyAsync(
                row => row.Id == projectId
                    && row.AccountId == client.AccountId
                    && row.ProjectIntelligenceEnabled,
                cancellationToken)
            .ConfigureAwait(false))
        {
            throw new ProjectIntelligenceReadGrantException(
                "project_intelligence_disabled",
                "Project Intelligence is disabled for this project.");
        }

        // Inactive paths re-read the issuer from the device auth database, so a client revoked or
        // changed after authentication cannot recover access.
        if (path is WorkbenchGrantPath.Recovery or WorkbenchGrantPath.InactiveResume)
        {
            await ValidateWorkbenchIssuerAsync(client, projectId, cancellationToken)
                .ConfigureAwait(false);
        }

        // 32 random bytes form the token body. The byte buffer is zeroed after encoding, but the
        // token string itself stays in memory and is returned to the caller.
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        string token;
        try
        {
            token = "pigt_" + Base64Codec.Encode(tokenBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tokenBytes);
        }

        // Only the token's hash is stored, so the raw token cannot be read back from the database.
        // The Id is "pig_" plus the GUID's 32 hex digits with no dashes.
        var issuedAt = DateTimeOffset.UtcNow;
        var grant = new CellProjectIntelligenceReadGrant
        {
            Id = $"pig_{Guid.NewGuid():N}",
            AccountId = client.AccountId,
            ClientPrincipalId = client.PrincipalId,
            ProjectId = projectId,
            WorkspaceId = request.WorkspaceId,
            SessionId = request.SessionId,
            ExecutionEnvironmentId = workspace.ExecutionEnvironmentId,
            AllowsChildSessions = allowsChildSessions,
            TokenHash = Hash(token),
            IssuedAt = issuedAt,
            ExpiresAt = issuedAt.Add(Lifetime),
        };
        // The token is returned only after the row is saved, so a failed save leaves the caller
        // without a usable token.
        context.ProjectIntelligenceReadGrants.Add(grant);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The expiry is returned as Unix milliseconds, along with the stored delegation flag.
        return new IssueProjectIntelligenceReadGrantResponse(
            grant.Id,
            token,
            grant.ExpiresAt.ToUnixTimeMilliseconds(),
            grant.AllowsChildSessions);
    }

    /// <summary>
    /// Re-reads the issuer's claims and requires an active principal of kind "client". Every
    /// identity and version field must then equal the one in the request context. For example, a
    /// credential, policy or account security version bumped between authentication and issuance
    /// makes the versions differ and fails with issuer_identity_changed. Finally, projects.read is
    /// re-authorized against the fresh claims.
    /// </summary>
    private async Task ValidateWorkbenchIssuerAsync(
        AuthorizedAccountContext client,
        string projectId,
        CancellationToken cancellationToken)
    {
        var principal = await deviceAuthDatabase.GetPrincipalClaimsAsync(
            client.AccountId,
            client.PrincipalId,
            cancellationToken).ConfigureAwait(false);
        if (principal is null
            || principal.PrincipalKind != "client"
            || !deviceAuthDatabase.IsPrincipalActive(principal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "issuer_revoked",
                "The Workbench grant issuer is no longer an active client.");
        }

        if (principal.AccountId != client.AccountId
            || principal.PrincipalId != client.PrincipalId
            || principal.PrincipalKind != client.PrincipalKind
            || principal.ClientDeviceId != client.ClientDeviceId
            || principal.MachineId != client.MachineId
            || principal.AccountSecurityVersion != client.AccountSecurityVersion
            || principal.CredentialVersion != client.CredentialVersion
            || principal.PolicyVersion != client.PolicyVersion
            || principal.ResolvedApplicationId != client.ApplicationId)
        {
            throw new ProjectIntelligenceReadGrantException(
                "issuer_identity_changed",
                "The Workbench grant issuer identity changed during issuance.");
        }

        try
        {
            authorizationPolicy.Authorize(
                principal,
                "projects.read",
                AuthorizationResource.ForProject(client.AccountId, projectId));
        }
        catch (AccountAuthorizationException)
        {
            throw new ProjectIntelligenceReadGrantException(
                "issuer_projects_read_revoked",
                "The Workbench grant issuer no longer has project read authority.");
        }
    }

    /// <summary>
    /// Called by a daemon machine holding a parent grant token, to mint a grant for a reserved
    /// child session of the parent's session. Machine and argument checks run before any database
    /// access. Then come the parent grant's state, depth and scope, the issuer's authority, the
    /// project flag, and the workspace, environment and both sessions. The child grant cannot
    /// delegate further.
    /// </summary>
    public async Task<IssueProjectIntelligenceReadGrantResponse> IssueChildSessionGrantAsync(
        DeviceAuthClaims machine,
        string parentGrantToken,
        string parentSessionId,
        string childSessionId,
        string projectId,
        string workspaceId,
        string executionEnvironmentId,
        CancellationToken cancellationToken)
    {
        // The machine must be a daemon principal and still active in the device auth database.
        ValidateMachine(machine);
        if (!deviceAuthDatabase.IsPrincipalActive(machine))
        {
            throw new ProjectIntelligenceReadGrantException(
                "trusted_machine_principal_required",
                "The daemon machine principal is no longer active.");
        }

        if (string.IsNullOrWhiteSpace(machine.MachineId))
        {
            throw new ProjectIntelligenceReadGrantException(
                "invalid_child_scope",
                "The child execution machine is missing.");
        }

        // A token without the prefix is rejected before any hashing or lookup.
        if (string.IsNullOrWhiteSpace(parentGrantToken)
            || !parentGrantToken.StartsWith("pigt_", StringComparison.Ordinal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "invalid_grant_token",
                "The parent Project Intelligence grant token is invalid.");
        }

        if (string.IsNullOrWhiteSpace(parentSessionId)
            || string.IsNullOrWhiteSpace(childSessionId)
            || string.IsNullOrWhiteSpace(projectId)
            || string.IsNullOrWhiteSpace(workspaceId)
            || string.IsNullOrWhiteSpace(executionEnvironmentId))
        {
            throw new ProjectIntelligenceReadGrantException(
                "invalid_child_scope",
                "The child session scope is incomplete.");
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // The presented token is hashed the same way as at issue and matched within the machine's
        // account.
        var parent = await context.ProjectIntelligenceReadGrants.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.TokenHash == Hash(parentGrantToken)
                    && row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        if (parent is null)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_not_found",
                "The parent Project Intelligence grant was not found.");
        }

        if (parent.RevokedAt is not null)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_revoked",
                "The parent Project Intelligence grant was revoked.");
        }

        // The comparison is inclusive, so a grant whose ExpiresAt equals now counts as expired.
        if (parent.ExpiresAt <= now)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_expired",
                "The parent Project Intelligence grant has expired.");
        }

        if (!parent.AllowsChildSessions)
        {
            throw new ProjectIntelligenceReadGrantException(
                "child_delegation_not_authorized",
                "The client did not authorize child-session delegation.");
        }

        // Only top-level grants may delegate, which limits delegation to one level below a
        // client-issued grant.
        if (parent.ParentGrantId is not null)
        {
            throw new ProjectIntelligenceReadGrantException(
                "child_delegation_depth_limit",
                "Child-session delegation is limited to direct children.");
        }

        // Each inherited value supplied by the machine must equal the parent grant's stored value
        // exactly.
        if (parent.SessionId != parentSessionId
            || parent.ProjectId != projectId
            || parent.WorkspaceId != workspaceId
            || parent.ExecutionEnvironmentId != executionEnvironmentId)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_scope_mismatch",
                "The parent grant does not match the inherited child scope.");
        }

        // Authority is checked for the client principal that issued the parent grant, not for the
        // machine making the call.
        await ValidateIssuerProjectsReadAsync(parent, cancellationToken).ConfigureAwait(false);

        var projectEnabled = await context.Projects.AsNoTracking()
            .AnyAsync(
                row => row.Id == projectId
                    && row.AccountId == machine.AccountId
                    && row.ProjectIntelligenceEnabled,
                cancellationToken)
            .ConfigureAwait(false);
        if (!projectEnabled)
        {
            throw new ProjectIntelligenceReadGrantException(
                "project_intelligence_disabled",
                "Project Intelligence is disabled for this project.");
        }

        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == workspaceId
                    && row.AccountId == machine.AccountId
                    && row.ProjectId == projectId,
                cancellationToken)
            .ConfigureAwait(false);
        var environment = await context.ExecutionEnvironments.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == executionEnvironmentId
                    && row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        var parentSession = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == parentSessionId
                    && row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        // When the parent session is missing, the null-conditional yields null, which is not equal
        // to "project-triage"; that case then fails in the combined check below.
        if (string.Equals(
            parentSession?.SessionPurpose,
            "project-triage",
            StringComparison.Ordinal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "child_delegation_not_authorized",
                "Project-triage sessions cannot delegate Project Intelligence access to child sessions.");
        }

        var childSession = await context.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == childSessionId
                    && row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        // One combined check with a single error code. The workspace must be ready and bound to
        // the environment, and the environment must be running on this calling machine. The parent
        // session must be active, unarchived and in scope. The child session must exist, not yet
        // be active, name the parent session as its parent, and share the project, workspace and
        // environment.
        if (workspace is null
            || workspace.State != "ready"
            || workspace.ExecutionEnvironmentId != executionEnvironmentId
            || environment is null
            || environment.LifecycleState != "running"
            || environment.MachineId != machine.MachineId
            || parentSession is null
            || !parentSession.Active
            || parentSession.Archived
            || parentSession.ProjectId != projectId
            || parentSession.WorkspaceId != workspaceId
            || parentSession.ExecutionEnvironmentId != executionEnvironmentId
            || childSession is null
            || childSession.Active
            || childSession.ParentSessionId != parentSessionId
            || childSession.ProjectId != projectId
            || childSession.WorkspaceId != workspaceId
            || childSession.ExecutionEnvironmentId != executionEnvironmentId)
        {
            throw new ProjectIntelligenceReadGrantException(
                "child_scope_mismatch",
                "The reserved child does not match the live parent grant scope.");
        }

        var token = CreateToken();
        // The child copies the parent's account and client principal, so later validation
        // re-checks the original client's authority. Its expiry is capped at the parent's.
        var grant = new CellProjectIntelligenceReadGrant
        {
            Id = $"pig_{Guid.NewGuid():N}",
            AccountId = parent.AccountId,
            ClientPrincipalId = parent.ClientPrincipalId,
            ProjectId = projectId,
            WorkspaceId = workspaceId,
            SessionId = childSessionId,
            ExecutionEnvironmentId = executionEnvironmentId,
            ParentGrantId = parent.Id,
            AllowsChildSessions = false,
            TokenHash = Hash(token),
            IssuedAt = now,
            ExpiresAt = Min(now.Add(Lifetime), parent.ExpiresAt),
        };
        if (grant.ExpiresAt <= now)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_expired",
                "The parent Project Intelligence grant has expired.");
        }

        // The response reports delegation as false, matching the stored row.
        context.ProjectIntelligenceReadGrants.Add(grant);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new IssueProjectIntelligenceReadGrantResponse(
            grant.Id,
            token,
            grant.ExpiresAt.ToUnixTimeMilliseconds(),
            false);
    }

    /// <summary>
    /// Resolves a presented token into its stored scope for a daemon machine. Besides token
    /// existence, revocation, expiry and session/workspace match, child grants re-check their
    /// parent and both session bindings on every call. All grants re-check the issuer's authority
    /// and the environment's machine. Each failure throws a coded exception instead of returning.
    /// </summary>
    public async Task<ProjectIntelligenceReadGrantScope> ValidateAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        string workspaceId,
        CancellationToken cancellationToken)
    {
        ValidateMachine(machine);
        if (!deviceAuthDatabase.IsPrincipalActive(machine))
        {
            throw new ProjectIntelligenceReadGrantException(
                "trusted_machine_principal_required",
                "The daemon machine principal is no longer active.");
        }
        if (string.IsNullOrWhiteSpace(grantToken) || !grantToken.StartsWith("pigt_", StringComparison.Ordinal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "invalid_grant_token",
                "The Project Intelligence read grant token is invalid.");
        }
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceId))
        {
            throw new ProjectIntelligenceReadGrantException(
                "trusted_session_workspace_required",
                "A trusted session and workspace are required.");
        }

        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        // Computed once outside the query so the database compares stored hashes with a plain
        // value.
        var tokenHash = Hash(grantToken);
        var grant = await context.ProjectIntelligenceReadGrants.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.TokenHash == tokenHash,
                cancellationToken)
            .ConfigureAwait(false);
        // A grant from another account is reported as not found, the same as a missing one.
        if (grant is null || grant.AccountId != machine.AccountId)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_not_found",
                "The Project Intelligence read grant was not found.");
        }

        if (grant.RevokedAt is not null)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_revoked",
                "The Project Intelligence read grant was revoked.");
        }

        if (grant.ExpiresAt <= now)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_expired",
                "The Project Intelligence read grant has expired.");
        }

        // Only session and workspace come from the caller; project and environment are taken from
        // the stored grant.
        if (grant.SessionId != sessionId || grant.WorkspaceId != workspaceId)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_scope_mismatch",
                "The grant does not match the presented session and workspace.");
        }

        // Child grants depend on their parent at every validation. Revoking or expiring the parent
        // therefore makes its children fail here even though their own rows are unchanged.
        if (grant.ParentGrantId is not null)
        {
            var parent = await context.ProjectIntelligenceReadGrants.AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.Id == grant.ParentGrantId
                        && row.AccountId == grant.AccountId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (parent is null)
            {
                throw new ProjectIntelligenceReadGrantException(
                    "parent_grant_not_found",
                    "The delegating parent grant was not found.");
            }

            if (parent.RevokedAt is not null)
            {
                throw new ProjectIntelligenceReadGrantException(
                    "parent_grant_revoked",
                    "The delegating parent grant was revoked.");
            }

            // Also rejects a child whose expiry is later than its parent's, the opposite of the
            // cap applied at issue.
            if (parent.ExpiresAt <= now || grant.ExpiresAt > parent.ExpiresAt)
            {
                throw new ProjectIntelligenceReadGrantException(
                    "parent_grant_expired",
                    "The delegating parent grant has expired.");
            }

            // The parent must still be a delegating top-level grant from the same client with the
            // same project, workspace and environment.
            if (!parent.AllowsChildSessions
                || parent.ParentGrantId is not null
                || parent.ClientPrincipalId != grant.ClientPrincipalId
                || parent.ProjectId != grant.ProjectId
                || parent.WorkspaceId != grant.WorkspaceId
                || parent.ExecutionEnvironmentId != grant.ExecutionEnvironmentId)
            {
                throw new ProjectIntelligenceReadGrantException(
                    "parent_grant_scope_mismatch",
                    "The child grant no longer matches its client-issued delegation.");
            }

            var parentSession = await context.Sessions.AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.Id == parent.SessionId
                        && row.AccountId == grant.AccountId,
                    cancellationToken)
                .ConfigureAwait(false);
            var childSession = await context.Sessions.AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.Id == grant.SessionId
                        && row.AccountId == grant.AccountId,
                    cancellationToken)
                .ConfigureAwait(false);
            var workspace = await context.Workspaces.AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.Id == grant.WorkspaceId
                        && row.AccountId == grant.AccountId,
                    cancellationToken)
                .ConfigureAwait(false);
            if (string.Equals(
                parentSession?.SessionPurpose,
                "project-triage",
                StringComparison.Ordinal))
            {
                throw new ProjectIntelligenceReadGrantException(
                    "child_delegation_not_authorized",
                    "Project-triage sessions cannot delegate Project Intelligence access to child sessions.");
            }

            // At validation the child session may be active, since it is no longer only reserved,
            // but it must not be archived. The workspace must still be ready and bound to the
            // grant's project and environment.
            if (parentSession is null
                || parentSession.ProjectId != parent.ProjectId
                || parentSession.WorkspaceId != parent.WorkspaceId
                || parentSession.ExecutionEnvironmentId != parent.ExecutionEnvironmentId
                || childSession is null
                || childSession.ParentSessionId != parent.SessionId
                || childSession.ProjectId != grant.ProjectId
                || childSession.WorkspaceId != grant.WorkspaceId
                || childSession.ExecutionEnvironmentId != grant.ExecutionEnvironmentId
                || childSession.Archived
                || workspace is null
                || workspace.ProjectId != grant.ProjectId
                || workspace.ExecutionEnvironmentId != grant.ExecutionEnvironmentId
                || workspace.State != "ready")
            {
                throw new ProjectIntelligenceReadGrantException(
                    "parent_grant_scope_mismatch",
                    "The parent or child session binding changed.");
            }
        }

        // Runs for top-level and child grants alike, against the grant's issuing client.
        await ValidateIssuerProjectsReadAsync(grant, cancellationToken).ConfigureAwait(false);
        // The grant's environment must belong to the account and be hosted on the calling machine;
        // machine ids are compared ordinally.
        var environment = await context.ExecutionEnvironments.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == grant.ExecutionEnvironmentId
                    && row.AccountId == machine.AccountId,
                cancellationToken)
            .ConfigureAwait(false);
        if (environment is null
            || !string.Equals(environment.MachineId, machine.MachineId, StringComparison.Ordinal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_machine_mismatch",
                "The grant is bound to a different machine.");
        }

        // Every returned value comes from the stored grant, not from the caller's arguments.
        return new ProjectIntelligenceReadGrantScope(
            grant.AccountId,
            grant.ProjectId,
            grant.WorkspaceId,
            grant.SessionId,
            grant.ExecutionEnvironmentId);
    }

    /// <summary>
    /// Revokes a grant in one bulk update, limited to grants of this account issued by this same
    /// client principal. Rows already revoked are excluded, so a second revoke of the same id finds
    /// zero rows and throws grant_not_found. Child grants are not touched, but they fail validation
    /// through the parent check.
    /// </summary>
    public async Task RevokeAsync(
        AuthorizedAccountContext client,
        string grantId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(grantId);
        // Only the general scope is demanded here; the grant's project is not checked as a
        // resource.
        client.Demand("projects.read");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        var updated = await context.ProjectIntelligenceReadGrants
            .Where(row => row.Id == grantId
                && row.AccountId == client.AccountId
                && row.ClientPrincipalId == client.PrincipalId
                && row.RevokedAt == null)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(row => row.RevokedAt, now)
                    .SetProperty(row => row.RevocationReason, "client_requested"),
                cancellationToken)
            .ConfigureAwait(false);
        if (updated == 0)
        {
            throw new ProjectIntelligenceReadGrantException(
                "grant_not_found",
                "The Project Intelligence read grant was not found.");
        }
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, 64 characters long. Issue and lookup both
    /// use it, so changing it would orphan every stored grant.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Confirms the client that issued a grant is still an active "client" principal and still
    /// holds projects.read on the grant's project. Unlike the Workbench issuer check, no identity
    /// or version fields are compared, because the grant stores only the principal id.
    /// </summary>
    private async Task ValidateIssuerProjectsReadAsync(
        CellProjectIntelligenceReadGrant grant,
        CancellationToken cancellationToken)
    {
        var principal = await deviceAuthDatabase.GetPrincipalClaimsAsync(
            grant.AccountId,
            grant.ClientPrincipalId,
            cancellationToken).ConfigureAwait(false);
        if (principal is null
            || principal.PrincipalKind != "client"
            || !deviceAuthDatabase.IsPrincipalActive(principal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "issuer_revoked",
                "The Project Intelligence grant issuer is no longer an active client.");
        }

        try
        {
            authorizationPolicy.Authorize(
                principal,
                "projects.read",
                AuthorizationResource.ForProject(grant.AccountId, grant.ProjectId));
        }
        catch (AccountAuthorizationException)
        {
            throw new ProjectIntelligenceReadGrantException(
                "issuer_projects_read_revoked",
                "The Project Intelligence grant issuer no longer has project read authority.");
        }
    }

    /// <summary>
    /// The caller must be a "machine" principal with a non-blank machine id and the "code:daemon"
    /// scope; all string comparisons are ordinal.
    /// </summary>
    private static void ValidateMachine(DeviceAuthClaims machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (!string.Equals(machine.PrincipalKind, "machine", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(machine.MachineId)
            || !machine.Scopes.Contains("code:daemon", StringComparer.Ordinal))
        {
            throw new ProjectIntelligenceReadGrantException(
                "trusted_machine_principal_required",
                "A trusted machine principal is required.");
        }
    }

    /// <summary>
    /// Builds a token the same way as the top-level issue path: 32 random bytes, encoded and
    /// prefixed, with the buffer zeroed afterwards.
    /// </summary>
    private static string CreateToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        try
        {
            return "pigt_" + Base64Codec.Encode(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// On a tie the first value is returned; both are the same instant, so the result is the same.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset first, DateTimeOffset second) =>
        first <= second ? first : second;
}
