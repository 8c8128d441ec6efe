using Dramenex.Cell.Db;
using Dramenex.Contracts;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves repository access for a source request: the request authority admits it, the active
/// registration of the repository names the credential mode, and the Git gateway authorizer mints
/// the transport URL and its authorization header (a brokered registration passes the broker's
/// lease on to the authorizer).
/// </summary>
internal sealed partial class ExecutionSourceRepositoryAuthority(
    IDbContextFactory<CellDbContext> contextFactory,
    IExecutionSourceRequestAuthority requestAuthority,
    IExecutionSourceCredentialBroker credentialBroker,
    IExecutionSourceGitGatewayAuthorizer gatewayAuthorizer,
    string? gatewayOrigin) : IExecutionSourceRepositoryAccessResolver
{
    public async Task<ExecutionSourceRepositoryAccess> ResolveAsync(
        ExecutionSourceWorkspaceRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (gatewayOrigin is null) throw Denied("source_gateway_unavailable");
        var authorized = await requestAuthority.AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var registration = await context.ExecutionSourceRepositories.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == authorized.AccountId
                && row.ProjectId == authorized.ProjectId
                && row.RepositoryId == authorized.RepositoryId
                && row.State == "active", cancellationToken).ConfigureAwait(false);
        if (registration is null
            || !string.Equals(registration.CanonicalRepositoryUrl, authorized.CanonicalRepositoryUrl, StringComparison.Ordinal))
            throw Denied("repository_access_denied");

        string? scopedAuthorization = null;
        if (registration.CredentialMode == "brokered")
        {
            var lease = await credentialBroker.AcquireAsync(
                new ExecutionSourceCredentialScope(authorized.AccountId, authorized.RepositoryId), cancellationToken).ConfigureAwait(false);
            scopedAuthorization = lease.HttpAuthorization;
        }
        var grant = await gatewayAuthorizer.AuthorizeAsync(
            new ExecutionSourceRepositoryGrant(
                authorized.AccountId,
                authorized.ProjectId,
                authorized.RepositoryId,
                registration.CanonicalRepositoryUrl,
                registration.CredentialMode,
                registration.CredentialHandle!,
                registration.CredentialRevision!),
            request,
            scopedAuthorization!,
            cancellationToken).ConfigureAwait(false);
        if (!string.Equals(grant.GatewayOrigin, gatewayOrigin, StringComparison.Ordinal)
            || !string.Equals(grant.AuthorizedCommitSha, authorized.AuthorizedCommitSha, StringComparison.Ordinal))
            throw Denied("repository_access_denied");
        // The credential travels only as a Git extra header, never in the transport URL.
        return new ExecutionSourceRepositoryAccess(
            authorized.RepositoryId,
            registration.CanonicalRepositoryUrl,
            grant.GitTransportUrl,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["DRAMENEX_GIT_HTTP_EXTRAHEADER"] = "Authorization: " + grant.HttpAuthorization
            });
    }

    private static ExecutionSourceWorkspaceException Denied(string code) => new(code, "Repository access was not authorized.");
}
