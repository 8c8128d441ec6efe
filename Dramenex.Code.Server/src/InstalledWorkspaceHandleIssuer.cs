/*
 * Gives an extension invocation a revocable handle to a local workspace, but only when its
 * capability bundle declares workspace read or search access. Project and workspace ids come from
 * the execution context, and any missing one is filled from the caller's stored session row. The
 * ids are resolved to a local workspace root, and a handle for that root is issued through the
 * concrete broker's handle store. The returned Lease revokes the handle when disposed, so callers
 * must dispose it once the invocation ends.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class InstalledWorkspaceHandleIssuer(
    InstalledContributionInvocationOptions options,
    IExtensionCapabilityBroker broker,
    IDbContextFactory<CellDbContext> factory)
{
    public async Task<Lease?> AcquireAsync(
        ExtensionExecutionContext context,
        CapabilityBundle bundle,
        CancellationToken ct)
    {
        // With neither declaration the invocation gets no workspace access, and null means no
        // handle was issued.
        if (!bundle.TryFindDeclaration("fs.workspace.read", out _) &&
            !bundle.TryFindDeclaration("fs.workspace.search", out _))
            return null;
        // The handle store exists only on the concrete broker type, so any other broker
        // implementation cannot issue handles.
        if (broker is not ExtensionCapabilityBroker concrete)
            throw new InvalidOperationException("workspace_broker_unavailable");

        var projectId = context.ProjectId;
        var workspaceId = context.WorkspaceId;
        if (workspaceId is null || projectId is null)
        {
            await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
            var session = await db.Sessions
                .AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.AccountId == context.AccountId &&
                           row.Id == context.SessionId,
                    ct)
                .ConfigureAwait(false);
            // The ??= keeps any id the context already supplied and fills only the missing one; if
            // no session row matches, the missing id stays null and the check below throws.
            projectId ??= session?.ProjectId;
            workspaceId ??= session?.WorkspaceId;
        }
        if (string.IsNullOrWhiteSpace(projectId) ||
            string.IsNullOrWhiteSpace(workspaceId))
        {
            throw new InvalidOperationException("workspace_context_required");
        }

        var resolved =
            await ProjectIntelligenceWorkspaceScopeResolver
                .ResolveLocalWorkspaceAsync(
                    factory,
                    options.HomeDirectory,
                    context.AccountId,
                    projectId,
                    workspaceId,
                    ct)
                .ConfigureAwait(false);
        // A null result and a result with Ok false both end here, so a remote or unresolvable
        // workspace never gets a handle.
        if (resolved?.Ok != true)
            throw new InvalidOperationException("workspace_not_local");
        var handle = concrete.WorkspaceHandles.Issue(
            context,
            projectId,
            resolved.Workspace.WorkspaceRoot);
        return new Lease(concrete.WorkspaceHandles, handle);
    }

    /// <summary>
    /// Owns one issued handle and revokes it from the same store on Dispose.
    /// </summary>
    internal sealed class Lease(
        ContributionWorkspaceHandles store,
        string handle) : IDisposable
    {
        public string Handle { get; } = handle;
        public void Dispose() => store.Revoke(Handle);
    }
}
