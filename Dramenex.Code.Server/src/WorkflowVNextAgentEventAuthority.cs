/*
 * Decides whether a workflow agent event may reach a code session's execution target, and whether
 * a subscription's client grant is still current. ValidateTargetAsync runs a chain of checks in
 * order: argument agreement, the stored session with its workspace, environment, machine and
 * principal, the session's launch witness, the registry's resolved target, then the provider's
 * bound grant. It returns the first failing reason code, or null when every check passes.
 * HasCurrentGrantAsync reloads the grant principal and runs two authorization checks, turning an
 * authorization exception into false. Both methods are static and share no state.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static class WorkflowVNextAgentEventAuthority
{
    public static async Task<string?> ValidateTargetAsync(
        IDbContextFactory<CellDbContext> contextFactory,
        ExecutionTargetRegistry targets,
        string accountId,
        string sessionId,
        string projectId,
        string workspaceId,
        string executionEnvironmentId,
        string targetId,
        string machineId,
        CancellationToken cancellationToken)
    {
        // The target id must equal the environment id, so a mismatch is rejected before any
        // database work.
        if (targetId != executionEnvironmentId) return "agent_event_target_mismatch";
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Loads the non-archived session for this account together with its workspace,
        // environment, machine and machine principal, without tracking because the rows are only
        // read. SingleOrDefaultAsync throws if more than one row matches.
        var session = await db.Sessions.AsNoTracking()
            .Include(row => row.Workspace)
            .Include(row => row.ExecutionEnvironment)
            .ThenInclude(environment => environment!.Machine)
            .ThenInclude(machine => machine!.Principal)
            .SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.Id == sessionId && !row.Archived,
                cancellationToken);
        // Each stored id along the chain must match the caller's arguments and account, and the
        // machine principal must be an unrevoked machine. Any missing link fails with the same
        // code.
        if (session is null || session.Kind != "code" ||
            session.ProjectId != projectId || session.WorkspaceId != workspaceId ||
            session.ExecutionEnvironmentId != executionEnvironmentId ||
            session.Workspace is null || session.Workspace.ProjectId != projectId ||
            session.Workspace.ExecutionEnvironmentId != executionEnvironmentId ||
            session.ExecutionEnvironment is null ||
            session.ExecutionEnvironment.Id != executionEnvironmentId ||
            session.ExecutionEnvironment.MachineId != machineId ||
            session.ExecutionEnvironment.Machine is null ||
            session.ExecutionEnvironment.Machine.AccountId != accountId ||
            session.ExecutionEnvironment.Machine.Principal is null ||
            session.ExecutionEnvironment.Machine.Principal.AccountId != accountId ||
            session.ExecutionEnvironment.Machine.Principal.Kind != "machine" ||
            session.ExecutionEnvironment.Machine.Principal.RevokedAt is not null)
        {
            return "agent_event_session_target_unavailable";
        }
        // The launch witness records the machine the session was launched on. When there is no
        // witness the value is null, which differs from any non-null machineId.
        var boundMachine = await db.LaunchWitnesses.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.SessionId == sessionId)
            .Select(row => row.MachineId).SingleOrDefaultAsync(cancellationToken);
        if (boundMachine != machineId) return "agent_event_launch_witness_mismatch";
        // The resolved target must echo all four identifiers before its provider is looked up by
        // kind.
        var target = await targets.TryResolveAsync(accountId, targetId, cancellationToken);
        if (target is null || target.AccountId != accountId ||
            target.TargetId != targetId ||
            target.ExecutionEnvironmentId != executionEnvironmentId ||
            target.MachineId != machineId)
        {
            return "agent_event_target_authority_unavailable";
        }
        var provider = targets.TryGet(target.Kind);
        if (provider is null) return "agent_event_target_provider_unavailable";
        // The grant the provider binds must repeat the target's kind and ids and list
        // "session.accept". Null is returned only when this last check also passes.
        var grant = provider.BindGrant(target);
        return grant.TargetId != targetId || grant.Kind != target.Kind ||
            grant.MachineId != machineId ||
            grant.ExecutionEnvironmentId != executionEnvironmentId ||
            !grant.Operations.Contains("session.accept")
            ? "agent_event_target_provider_grant_invalid"
            : null;
    }

    public static async Task<bool> HasCurrentGrantAsync(
        DeviceAuthDatabase deviceAuthDatabase,
        ApplicationAuthorizationService authorization,
        CellWorkflowVNextAgentEventSubscription subscription,
        CancellationToken cancellationToken)
    {
        // The principal is reloaded so that revocation or changes made after subscribing are seen.
        var principal = await deviceAuthDatabase.GetPrincipalClaimsAsync(
            subscription.AccountId, subscription.GrantPrincipalId, cancellationToken);
        // Only an active client principal on the subscribed device that resolves to the workflow
        // designer application keeps the grant.
        if (principal is null ||
            !deviceAuthDatabase.IsPrincipalActive(principal) ||
            principal.PrincipalKind != "client" ||
            principal.ClientDeviceId != subscription.GrantClientDeviceId ||
            principal.ResolvedApplicationId != "app.dramenex-workflow-designer")
        {
            return false;
        }

        try
        {
            // The principal needs both the subscribe permission on the session and manage
            // permission on the source workflow. An AccountAuthorizationException from either call
            // becomes false; other exceptions propagate.
            authorization.Authorize(principal, "workflow.agent-events.subscribe",
                AuthorizationResource.ForSession(
                    subscription.AccountId, subscription.SessionId,
                    subscription.ProjectId, subscription.WorkspaceId));
            authorization.Authorize(principal, "workflows.manage",
                AuthorizationResource.ForWorkflow(
                    subscription.AccountId, subscription.SourceDefinitionId,
                    subscription.ProjectId, subscription.WorkspaceId));
            return true;
        }
        catch (AccountAuthorizationException)
        {
            return false;
        }
    }
}
