/*
 * Decides whether an anonymous source-gateway lease still grants access to one repository commit,
 * returning an authorization or null. AuthorizeAsync turns the header and route id into a lease,
 * then AuthorizeLeaseAsync runs a fixed chain of checks. The chain first checks the lease's shape,
 * then the running attempt row, then the resolved preparation context and published permission. It
 * then checks the account, the machine membership and the anonymous repository row. Last, it
 * resolves the context and permission a second time and requires them unchanged. A failed check
 * returns null rather than throwing, and each resolution step uses the delegate override when one
 * was supplied, else the authority object.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class ExecutionSourceAnonymousGatewayLiveAuthority
{
    /// <summary>
    /// Credential mode the repository row must carry; string != compares ordinally.
    /// </summary>
    private const string AnonymousCredentialMode = "anonymous";
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly ExecutionNativeSourcePreparationContextAuthority _contextAuthority;
    private readonly ExecutionNativePublishedPermissionAuthority _publishedPermissionAuthority;
    /// <summary>
    /// When set, replaces _contextAuthority for both context resolutions in AuthorizeLeaseAsync.
    /// </summary>
    private readonly Func<string, string, string, int, string, string, CancellationToken,
        Task<ExecutionNativeSourcePreparationCurrentContext>>? _resolveCurrentContextOverride;
    /// <summary>
    /// When set, replaces _publishedPermissionAuthority for both permission resolutions.
    /// </summary>
    private readonly Func<ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest, CancellationToken,
        Task<ExecutionNativePublishedPermissionEvidence>>? _resolvePermissionOverride;

    /// <summary>
    /// Leaves both overrides null, so every resolution goes through the authority objects.
    /// </summary>
    public ExecutionSourceAnonymousGatewayLiveAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        ExecutionNativeSourcePreparationContextAuthority contextAuthority,
        ExecutionNativePublishedPermissionAuthority publishedPermissionAuthority)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        ArgumentNullException.ThrowIfNull(contextAuthority);
        ArgumentNullException.ThrowIfNull(publishedPermissionAuthority);
        _contextFactory = contextFactory;
        _contextAuthority = contextAuthority;
        _publishedPermissionAuthority = publishedPermissionAuthority;
    }

    /// <summary>
    /// Leaves the authority fields unassigned; they are never reached because each call site tests
    /// the override first.
    /// </summary>
    internal ExecutionSourceAnonymousGatewayLiveAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        Func<string, string, string, int, string, string, CancellationToken,
            Task<ExecutionNativeSourcePreparationCurrentContext>> resolveCurrentContext,
        Func<ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest, CancellationToken,
            Task<ExecutionNativePublishedPermissionEvidence>> resolvePermission)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        ArgumentNullException.ThrowIfNull(resolveCurrentContext);
        ArgumentNullException.ThrowIfNull(resolvePermission);
        _contextFactory = contextFactory;
        _resolveCurrentContextOverride = resolveCurrentContext;
        _resolvePermissionOverride = resolvePermission;
    }

    public async Task<ExecutionSourceHttpGatewayAuthorization?> AuthorizeAsync(
        ExecutionSourceAnonymousGatewayAuthorizer authorizer,
        string? authorizationHeader,
        string? routeLeaseId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authorizer);
        cancellationToken.ThrowIfCancellationRequested();
        // A null lease means the header and route id yielded nothing usable, so null is returned
        // before any database work.
        ExecutionSourceAnonymousGatewayLease? lease = authorizer.Read(authorizationHeader, routeLeaseId);
        if (lease is null) return null;
        return await AuthorizeLeaseAsync(lease, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ExecutionSourceHttpGatewayAuthorization?> AuthorizeLeaseAsync(
        ExecutionSourceAnonymousGatewayLease lease,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lease);
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.Equals(lease.WorkId, lease.AttemptId, StringComparison.Ordinal) ||
            !ExecutionSourcePolicy.IsFullObjectId(lease.CommitSha) ||
            !ExecutionSourceRepositoryAuthority.IsCanonicalHttpsRepository(lease.CanonicalRepositoryUrl) ||
            !Uri.TryCreate(lease.CanonicalRepositoryUrl, UriKind.Absolute, out Uri? leaseRepositoryUrl) ||
            leaseRepositoryUrl.Scheme != Uri.UriSchemeHttps ||
            leaseRepositoryUrl.Port != 443 ||
            lease.AccountSecurityVersion < 1 ||
            lease.CredentialVersion < 1 ||
            lease.PolicyVersion < 1)
        {
            return null;
        }

        // One no-tracking context serves every query below and is disposed when the method
        // returns.
        await using CellDbContext ctx = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Scoped by AccountId, so an attempt id belonging to another account is not found;
        // SingleOrDefaultAsync throws if two rows match.
        CellWorkflowVNextNodeAttempt? attempt = await ctx.WorkflowVNextNodeAttempts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == lease.AccountId && row.Id == lease.AttemptId,
                cancellationToken)
            .ConfigureAwait(false);
        // A null attempt also fails the property pattern, which needs State exactly "running" and
        // no FinishedAt.
        if (attempt is not { State: "running", FinishedAt: null } ||
            attempt.AttemptNumber < 1 ||
            string.IsNullOrWhiteSpace(attempt.RunId) ||
            string.IsNullOrWhiteSpace(attempt.NodeId))
        {
            return null;
        }

        string runId = attempt.RunId;
        string nodeId = attempt.NodeId;
        // checked makes an AttemptNumber that does not fit in int throw OverflowException instead
        // of wrapping.
        int attemptNumber = checked((int)attempt.AttemptNumber);
        // Run, node and attempt number come from the database row, not the lease.
        ExecutionNativeSourcePreparationCurrentContext? prepared = _resolveCurrentContextOverride is null
            ? await _contextAuthority.ResolveCurrentContextAsync(
                    lease.AccountId,
                    runId,
                    nodeId,
                    attemptNumber,
                    lease.TargetId,
                    lease.MachineId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _resolveCurrentContextOverride(
                    lease.AccountId,
                    runId,
                    nodeId,
                    attemptNumber,
                    lease.TargetId,
                    lease.MachineId,
                    cancellationToken)
                .ConfigureAwait(false);
        if (prepared?.Scope is null || prepared.EvidenceRequest is null)
            return null;
        ExecutionNativeSourcePreparationScope scope = prepared.Scope;
        // Every scope field must match the lease or the attempt row, compared ordinally. CommitSha
        // is the exception: it compares case-insensitively, so "ABC…" in the scope matches "abc…"
        // in the lease. The machine credential version must equal the lease's CredentialVersion.
        if (!string.Equals(scope.AccountId, lease.AccountId, StringComparison.Ordinal) ||
            !string.Equals(scope.AttemptId, lease.AttemptId, StringComparison.Ordinal) ||
            !string.Equals(scope.RunId, runId, StringComparison.Ordinal) ||
            !string.Equals(scope.NodeId, nodeId, StringComparison.Ordinal) ||
            scope.AttemptNumber != attemptNumber ||
            !string.Equals(scope.ProjectId, lease.ProjectId, StringComparison.Ordinal) ||
            !string.Equals(scope.WorkspaceId, lease.WorkspaceId, StringComparison.Ordinal) ||
            !string.Equals(scope.TargetId, lease.TargetId, StringComparison.Ordinal) ||
            !string.Equals(scope.MachineId, lease.MachineId, StringComparison.Ordinal) ||
            !string.Equals(scope.RepositoryId, lease.RepositoryId, StringComparison.Ordinal) ||
            !string.Equals(scope.CommitSha, lease.CommitSha, StringComparison.OrdinalIgnoreCase) ||
            prepared.MachineCredentialVersion != lease.CredentialVersion)
            return null;
        // Permission evidence comes from the request the prepared context carries; a null result
        // denies.
        ExecutionNativePublishedPermissionEvidence? permission = _resolvePermissionOverride is null
            ? await _publishedPermissionAuthority.ResolveAsync(
                prepared.EvidenceRequest, cancellationToken).ConfigureAwait(false)
            : await _resolvePermissionOverride(prepared.EvidenceRequest, cancellationToken)
                .ConfigureAwait(false);
        if (permission is null) return null;

        // Account versions must equal the lease's, so raising either version on the account makes
        // leases issued under the old value fail here.
        CellAccount? account = await ctx.Accounts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == lease.AccountId, cancellationToken)
            .ConfigureAwait(false);
        if (account is null || account.SecurityVersion != lease.AccountSecurityVersion ||
            account.PolicyVersion != lease.PolicyVersion ||
            account.SecurityVersion < 1 || account.PolicyVersion < 1)
            return null;

        // Principal and Account are included so their fields can be compared in the next check.
        CellMachineMembership? membership = await ctx.MachineMemberships.AsNoTracking()
            .Include(m => m.Principal)
            .Include(m => m.Account)
            .SingleOrDefaultAsync(
                m => m.AccountId == lease.AccountId && m.Id == lease.MachineId,
                cancellationToken)
            .ConfigureAwait(false);
        // Membership must tie the lease's machine id to the lease's principal, and that principal
        // must be of kind "machine" and unrevoked. Its credential version must equal the lease's
        // and be at least 1. The included account is compared only when it loaded; the account row
        // itself was checked above.
        if (membership is null ||
            !string.Equals(membership.PrincipalId, lease.PrincipalId, StringComparison.Ordinal) ||
            !string.Equals(membership.PrincipalKind, "machine", StringComparison.Ordinal) ||
            membership.Principal is null ||
            !string.Equals(membership.Principal.AccountId, lease.AccountId, StringComparison.Ordinal) ||
            !string.Equals(membership.Principal.Id, lease.PrincipalId, StringComparison.Ordinal) ||
            !string.Equals(membership.Principal.Kind, "machine", StringComparison.Ordinal) ||
            membership.Principal.RevokedAt is not null ||
            membership.Principal.CredentialVersion != lease.CredentialVersion ||
            membership.Principal.CredentialVersion < 1 ||
            (membership.Account is not null &&
             (membership.Account.SecurityVersion != lease.AccountSecurityVersion ||
              membership.Account.PolicyVersion != lease.PolicyVersion)))
            return null;

        // Repository is found by account, project and repository id together.
        CellExecutionSourceRepository? repository = await ctx.Set<CellExecutionSourceRepository>()
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == lease.AccountId &&
                       row.ProjectId == lease.ProjectId &&
                       row.RepositoryId == lease.RepositoryId,
                cancellationToken)
            .ConfigureAwait(false);
        // The repository must be active and anonymous, with no credential handle or revision. Its
        // URL must equal the lease URL exactly and pass the same HTTPS and port 443 tests. The
        // repositoryUrl parsed here is the one returned.
        if (repository is not { State: "active" } ||
            repository.CredentialMode != AnonymousCredentialMode ||
            repository.CredentialHandle is not null ||
            repository.CredentialRevision is not null ||
            !string.Equals(repository.CanonicalRepositoryUrl, lease.CanonicalRepositoryUrl, StringComparison.Ordinal) ||
            !ExecutionSourceRepositoryAuthority.IsCanonicalHttpsRepository(repository.CanonicalRepositoryUrl) ||
            !Uri.TryCreate(repository.CanonicalRepositoryUrl, UriKind.Absolute, out Uri? repositoryUrl) ||
            repositoryUrl.Scheme != Uri.UriSchemeHttps ||
            repositoryUrl.Port != 443)
        {
            return null;
        }

        // Second resolution after all database reads, compared with the first, so a context that
        // changed while the checks ran denies access.
        ExecutionNativeSourcePreparationCurrentContext? recheck = _resolveCurrentContextOverride is null
            ? await _contextAuthority.ResolveCurrentContextAsync(
                    lease.AccountId,
                    runId,
                    nodeId,
                    attemptNumber,
                    lease.TargetId,
                    lease.MachineId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await _resolveCurrentContextOverride(
                    lease.AccountId,
                    runId,
                    nodeId,
                    attemptNumber,
                    lease.TargetId,
                    lease.MachineId,
                    cancellationToken)
                .ConfigureAwait(false);
        // The recheck needs the same non-null scope and evidence request as the first pass.
        if (recheck?.Scope is null || recheck.EvidenceRequest is null)
            return null;
        // Scope is compared with the scope type's != against the first result. Submodule and LFS
        // policies, not compared with the lease earlier, must also be unchanged between passes.
        if (recheck.Scope != scope ||
            recheck.MachineCredentialVersion != prepared.MachineCredentialVersion ||
            !string.Equals(recheck.SubmodulePolicy, prepared.SubmodulePolicy, StringComparison.Ordinal) ||
            !string.Equals(recheck.LfsPolicy, prepared.LfsPolicy, StringComparison.Ordinal))
            return null;
        // Permission is resolved again from the recheck's request; the first permission result
        // only served as a null gate.
        ExecutionNativePublishedPermissionEvidence? finalPermission = _resolvePermissionOverride is null
            ? await _publishedPermissionAuthority.ResolveAsync(
                recheck.EvidenceRequest, cancellationToken).ConfigureAwait(false)
            : await _resolvePermissionOverride(recheck.EvidenceRequest, cancellationToken)
                .ConfigureAwait(false);
        // The commit is lowercased, so an uppercase lease commit that passed the case-insensitive
        // match is returned as lowercase hex.
        return finalPermission is null ? null : new ExecutionSourceHttpGatewayAuthorization(
            repositoryUrl,
            lease.CommitSha.ToLowerInvariant(),
            null);
    }
}
