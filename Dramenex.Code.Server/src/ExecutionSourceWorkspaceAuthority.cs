/*
 * Holds the authorization checks for execution source requests and for repository management. The
 * current-scope authority accepts a machine's source request only when three sources agree: the
 * ambient machine context, the request and the planner's canonical revision for that attempt. It
 * then returns values taken from the planner's record. The management authority requires a client
 * actor with project-management rights and a matching project row in the cell database. The
 * deny-all planner resolves no revision, so a current-scope authority built on it refuses every
 * request.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Planner's canonical view of an attempt's requested source; every field except ProjectId is
/// compared against the incoming request or the machine scope, and ProjectId must be non-blank.
/// </summary>
public sealed record ExecutionSourceCanonicalRequestedRevision(
    string AccountId,
    string ProjectId,
    string WorkId,
    string AttemptId,
    string WorkspaceId,
    string TargetId,
    string MachineId,
    string RepositoryId,
    string CanonicalRepositoryUrl,
    string CommitSha,
    string SubmodulePolicy,
    string LfsPolicy);

public sealed class ExecutionSourceCurrentScopeAuthority : IExecutionSourceRequestAuthority
{
    private readonly IExecutionSourceCurrentPlannerRequestedSourceAuthority _planner;
    public ExecutionSourceCurrentScopeAuthority(IExecutionSourceCurrentPlannerRequestedSourceAuthority planner) => _planner = planner ?? throw new ArgumentNullException(nameof(planner));
    public async Task<AuthorizedExecutionSourceRequest> AuthorizeAsync(ExecutionSourceWorkspaceRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ExecutionSourcePolicy.Require(request);
        // Identity comes from the ambient operation context, not from the request, so this must
        // run inside an authenticated machine operation; the request's AccountId is accepted only
        // if it matches.
        AuthorizedAccountContext? account = ExecutionNativeMachineOperationContext.Current;
        ExecutionNativeMachineAuthenticatedScope? scope = ExecutionNativeMachineOperationContext.CurrentScope;
        // Requires a daemon-application machine account whose account, principal and machine all
        // match the authenticated scope, and a scope with a non-blank target.
        if (account is null || scope is null || !account.IsMachine || string.IsNullOrWhiteSpace(account.MachineId) || account.ApplicationId != "app.dramenex-daemon"
            || account.AccountId != request.AccountId || scope.AccountId != account.AccountId || scope.PrincipalId != account.PrincipalId
            || scope.MachineId != account.MachineId || string.IsNullOrWhiteSpace(scope.TargetId)) throw Denied("source_machine_context_unavailable");
        // The planner is asked by account and attempt only, and a null result, as from the
        // deny-all planner, is refused.
        ExecutionSourceCanonicalRequestedRevision expected = await _planner.ResolveCurrentAsync(account.AccountId, request.AttemptId, cancellationToken).ConfigureAwait(false)
            ?? throw Denied("source_requested_revision_unavailable");
        // The commit is matched case-insensitively while the repository URL must match exactly.
        // The planner's own URL and commit must also pass the canonical-HTTPS and full-object-id
        // checks.
        if (expected.AccountId != request.AccountId || expected.AccountId != scope.AccountId || expected.MachineId != scope.MachineId || expected.TargetId != scope.TargetId
            || expected.WorkId != request.WorkId || expected.AttemptId != request.AttemptId || expected.WorkspaceId != request.WorkspaceId
            || expected.RepositoryId != request.RepositoryId || !string.Equals(expected.CanonicalRepositoryUrl, request.RepositoryUrl, StringComparison.Ordinal)
            || !string.Equals(expected.CommitSha, request.CommitSha, StringComparison.OrdinalIgnoreCase) || expected.SubmodulePolicy != request.SubmodulePolicy || expected.LfsPolicy != request.LfsPolicy
            || !ExecutionSourceRepositoryAuthority.IsCanonicalHttpsRepository(expected.CanonicalRepositoryUrl) || !ExecutionSourcePolicy.IsFullObjectId(expected.CommitSha)
            || string.IsNullOrWhiteSpace(expected.ProjectId) || string.IsNullOrWhiteSpace(expected.TargetId))
            throw Denied("source_requested_revision_mismatch");
        // Built from the planner's record, so the returned commit keeps the planner's casing even
        // when the request differed only in case.
        return new(expected.AccountId, expected.ProjectId, expected.WorkId, expected.AttemptId, expected.RepositoryId, expected.CanonicalRepositoryUrl, expected.CommitSha);
    }
    private static ExecutionSourceWorkspaceException Denied(string code) => new(code, "The source request does not match current machine and canonical work authority.");
}

public sealed class AuthorizedAccountContextExecutionSourceRepositoryManagementAuthority(IDbContextFactory<CellDbContext> contextFactory) : IExecutionSourceRepositoryManagementAuthority
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory = contextFactory;
    /// <summary>
    /// Checks run in order: client principal, the projects.manage permission, the project resource,
    /// then a read-only database lookup. A project id that exists only under another account fails
    /// as project_unavailable.
    /// </summary>
    public async Task AuthorizeAsync(AuthorizedAccountContext actor, string accountId, string projectId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (!actor.IsClient) throw new AccountAuthorizationException("client_principal_required", "Only an authenticated client can manage a project repository registration.");
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(accountId, projectId));
        await using CellDbContext database = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        if (!await database.Set<CellProject>().AsNoTracking().AnyAsync(project => project.Id == projectId && project.AccountId == accountId, cancellationToken).ConfigureAwait(false))
            throw new AccountAuthorizationException("project_unavailable", "The project is not available to this account.");
    }
}
public sealed class DenyUnqualifiedExecutionSourceCurrentPlannerAuthority : IExecutionSourceCurrentPlannerRequestedSourceAuthority
{
    public Task<ExecutionSourceCanonicalRequestedRevision?> ResolveCurrentAsync(string accountId, string attemptId, CancellationToken cancellationToken = default)
    {
        // Observes cancellation before returning the null that denies every requested revision.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ExecutionSourceCanonicalRequestedRevision?>(null);
    }
}
