/*
 * Tracks which workflow run may write project intelligence in the current async flow, and checks
 * that the run is still live before a workflow write proceeds. Enter installs an identity and
 * returns a scope that restores the earlier one. Matches and DemandAsync read that identity.
 * DemandAsync lets non-workflow actors through, but a workflow needs a matching fence and exactly
 * one running, leased run row.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed record ProjectIntelligenceWorkflowWriteIdentity(
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string RunId,
    string InstanceId,
    string VersionId,
    string ExecutionOwner);

internal static class ProjectIntelligenceWorkflowWriteFence
{
    /// <summary>
    /// AsyncLocal carries the identity into awaited continuations, while values set inside those
    /// continuations do not flow back to the caller.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<ProjectIntelligenceWorkflowWriteIdentity?> Current = new();
    internal static bool Matches(string? accountId, string? projectId, string? workspaceId)
    {
        var state = Current.Value;
        return state is not null && state.AccountId == accountId && state.ProjectId == projectId && state.WorkspaceId == workspaceId;
    }
    internal static IDisposable Enter(ProjectIntelligenceWorkflowWriteIdentity identity)
    {
        var previous = Current.Value;
        Current.Value = identity;
        // Restoring the previous value instead of null lets nested Enter scopes unwind correctly
        // when disposed in reverse order.
        return new Scope(() => { Current.Value = previous; });
    }
    internal static async System.Threading.Tasks.Task DemandAsync(CellDbContext context, AuthorizedAccountContext actor, string projectId, System.Threading.CancellationToken ct)
    {
        if (!actor.IsWorkflow) return;
        var fence = Current.Value;
        if (fence is null || fence.AccountId != actor.AccountId || fence.ProjectId != projectId)
            throw new AccountAuthorizationException("workflow_pi_write_fence_required", "Workflow writes require a live scoped invocation.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Setting Revision to itself changes nothing; the update acts as an atomic check whose
        // affected-row count shows whether the run still holds a valid lease.
        var updated = await context.WorkflowVNextRuns.Where(row => row.AccountId == fence.AccountId && row.ProjectId == fence.ProjectId
            && row.WorkspaceId == fence.WorkspaceId && row.Id == fence.RunId && row.InstanceId == fence.InstanceId
            && row.VersionId == fence.VersionId && row.ExecutionSourceKind == "published-version"
            && row.ExecutionSourceId == fence.VersionId && row.State == "running" && row.ExecutionOwner == fence.ExecutionOwner
            && row.ExecutionLeaseExpiresAt > now)
            .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.Revision, row => row.Revision), ct);
        // Zero rows means the lease expired, the owner changed or the run left the running state.
        if (updated is not 1) throw new AccountAuthorizationException("workflow_pi_write_lease_lost", "The workflow can no longer write project intelligence.");
    }
    private sealed class Scope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

internal sealed record ProjectIntelligenceResolvedWorkspace(
    string WorkspaceId,
    string WorkspaceRoot,
    string RepositoryRoot,
    string? Branch,
    ProjectIntelligenceScope Scope);

internal sealed record ProjectIntelligenceWorkspaceScopeResult(
    string Code,
    ProjectIntelligenceResolvedWorkspace? Workspace = null)
{
    /// <summary>
    /// A result with the "accepted" code but no workspace is still not Ok.
    /// </summary>
    public bool Ok => Code == "accepted" && Workspace is not null;
}
