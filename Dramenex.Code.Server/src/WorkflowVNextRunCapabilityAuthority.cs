/*
 * Decides whether a workflow runtime caller may hold a capability binding for one session
 * operation inside a workflow run. It rebuilds that binding from the run and attempt rows, the
 * published version's graph and permissions, the workspace, the session store, the writer lease
 * and the execution target. Issuing, replaying and re-checking all go through ResolveCurrentAsync,
 * which returns null at the first failed check rather than throwing. Issuing and replaying then
 * also demand the caller's rights on the resolved resources. Issuing needs a session still in its
 * reserved state, while the other two paths also accept one already dispatching.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds no per-call state beyond its four injected stores, so each resolution reads fresh data
/// from them.
/// </summary>
internal sealed class WorkflowVNextRunCapabilityAuthority : IWorkflowRunCapabilityAuthority
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly BundledLocalDataStore _sessions;
    private readonly CellCoordinationStore _coordination;
    private readonly ExecutionTargetRegistry _targets;

    public WorkflowVNextRunCapabilityAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        BundledLocalDataStore sessions,
        CellCoordinationStore coordination,
        ExecutionTargetRegistry targets)
    {
        _contextFactory = contextFactory;
        _sessions = sessions;
        _coordination = coordination;
        _targets = targets;
    }

    /// <summary>
    /// Resolves a binding for a new capability from a workflow caller's request, passing true so
    /// the session must still carry the reserved tag.
    /// </summary>
    public async Task<WorkflowRunCapabilityBinding?> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowRunCapabilityIssueRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);
        ArgumentNullException.ThrowIfNull(request);
        // Only workflow-runtime principals of this application with a non-empty account qualify;
        // anything else gets null, not an exception.
        if (!workflowCaller.IsWorkflow ||
            workflowCaller.ApplicationId != "app.dramenex-workflow-runtime" ||
            workflowCaller.AccountId.Length == 0)
        {
            return null;
        }

        var resolved = await ResolveCurrentAsync(
            workflowCaller.AccountId,
            workflowCaller.PrincipalId,
            request.RunId,
            request.NodeId,
            request.AttemptNumber,
            request.SessionId,
            request.MachineId,
            request.ExecutionEnvironmentId,
            request.WriterFencingToken,
            expectedExecutionOwner: request.ExecutionOwner,
            true,
            cancellationToken).ConfigureAwait(false);
        // Authorization is checked against ids read back from storage, not the ids in the request,
        // so a request cannot name resources the caller lacks rights to.
        return resolved is not null && CallerCanUseBinding(workflowCaller, resolved) ? resolved : null;
    }

    /// <summary>
    /// Rebuilds a binding from every field of a persisted one and reports whether the result equals
    /// it. A change in any stored value, such as the workspace Cwd or an advanced fencing token,
    /// makes it false. No caller rights are demanded here.
    /// </summary>
    public async Task<bool> IsCurrentAsync(
        WorkflowRunCapabilityBinding persistedBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(persistedBinding);
        var current = await ResolveCurrentAsync(
            persistedBinding.AccountId,
            persistedBinding.WorkflowPrincipalId,
            persistedBinding.RunId,
            persistedBinding.NodeId,
            persistedBinding.AttemptNumber,
            persistedBinding.SessionId,
            persistedBinding.MachineId,
            persistedBinding.ExecutionEnvironmentId,
            persistedBinding.WriterFencingToken,
            persistedBinding.ExecutionOwner,
            false,
            cancellationToken).ConfigureAwait(false);
        // Compared with the binding type's equality operator, so every field the resolver fills
        // must still match.
        return current is not null && current == persistedBinding;
    }

    /// <summary>
    /// Like ResolveForIssueAsync but passes false, so a session already tagged as dispatching is
    /// also accepted. It checks neither argument for null, and an empty account id is rejected
    /// later by ResolveCurrentAsync.
    /// </summary>
    internal async Task<WorkflowRunCapabilityBinding?> ResolveForReplayAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowRunCapabilityIssueRequest request,
        CancellationToken cancellationToken)
    {
        if (!workflowCaller.IsWorkflow ||
            workflowCaller.ApplicationId != "app.dramenex-workflow-runtime")
        {
            return null;
        }

        var binding = await ResolveCurrentAsync(
            workflowCaller.AccountId,
            workflowCaller.PrincipalId,
            request.RunId,
            request.NodeId,
            request.AttemptNumber,
            request.SessionId,
            request.MachineId,
            request.ExecutionEnvironmentId,
            request.WriterFencingToken,
            expectedExecutionOwner: request.ExecutionOwner,
            false,
            cancellationToken).ConfigureAwait(false);
        return binding is not null && CallerCanUseBinding(workflowCaller, binding) ? binding : null;
    }

    /// <summary>
    /// A denial from any Demand call surfaces as AccountAuthorizationException and becomes false.
    /// Any other exception propagates to the caller.
    /// </summary>
    private static bool CallerCanUseBinding(AuthorizedAccountContext caller, WorkflowRunCapabilityBinding binding)
    {
        try
        {
            caller.Demand("sessions.execute");
            caller.DemandResource(AuthorizationResource.ForProject(binding.AccountId, binding.ProjectId));
            caller.DemandResource(AuthorizationResource.ForWorkspace(binding.AccountId, binding.WorkspaceId, binding.ProjectId));
            caller.DemandResource(AuthorizationResource.ForTarget(binding.AccountId, binding.ExecutionEnvironmentId));
            caller.DemandResource(AuthorizationResource.ForWorkflow(
                binding.AccountId, binding.WorkflowId, binding.ProjectId, binding.WorkspaceId));
            return true;
        }
        catch (AccountAuthorizationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs its checks from the cheapest to the most expensive, database reads before the session
    /// store, writer lease and target registry. Every mismatch returns null.
    /// </summary>
    private async Task<WorkflowRunCapabilityBinding?> ResolveCurrentAsync(
        string accountId,
        string workflowPrincipalId,
        string runId,
        string nodeId,
        int attemptNumber,
        string sessionId,
        string machineId,
        string executionEnvironmentId,
        long writerFencingToken,
        string? expectedExecutionOwner,
        bool requireReservedSession,
        CancellationToken cancellationToken)
    {
        // Attempt numbers and fencing tokens start at 1, so zero or negative values are rejected
        // before any database access.
        if (string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(workflowPrincipalId) ||
            string.IsNullOrWhiteSpace(runId) ||
            string.IsNullOrWhiteSpace(nodeId) ||
            attemptNumber < 1 ||
            string.IsNullOrWhiteSpace(sessionId) ||
            string.IsNullOrWhiteSpace(machineId) ||
            string.IsNullOrWhiteSpace(executionEnvironmentId) ||
            writerFencingToken < 1)
        {
            return null;
        }

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        CellWorkflowVNextRun? run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            .ConfigureAwait(false);
        // The run must be running, owned and under an unexpired lease, all times in Unix
        // milliseconds. A lease expiring exactly now counts as expired. A null expected owner
        // accepts any owner.
        if (run is null ||
            run.State != "running" ||
            string.IsNullOrWhiteSpace(run.ExecutionOwner) ||
            run.ExecutionLeaseExpiresAt is not { } runExpiresAt ||
            (expectedExecutionOwner is not null && run.ExecutionOwner != expectedExecutionOwner) ||
            runExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            return null;
        }
        // The node attempt must exist in the running state, so finished or failed attempts cannot
        // obtain or keep a binding.
        bool liveAttempt = await db.WorkflowVNextNodeAttempts.AsNoTracking().AnyAsync(row =>
            row.AccountId == accountId && row.RunId == runId && row.NodeId == nodeId &&
            row.AttemptNumber == attemptNumber && row.State == "running", cancellationToken)
            .ConfigureAwait(false);
        if (!liveAttempt)
        {
            return null;
        }

        WorkflowVNextExecutionSource source;
        try
        {
            source = await new WorkflowVNextStore(_contextFactory, null!, null!, null!, null!).ResolveExecutionSourceAsync(db, run, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WorkflowVNextNotFoundException or InvalidOperationException)
        {
            return null;
        }
        // Only a published version attached to an active instance is accepted, and the run,
        // instance, version and source ids must all agree with one another.
        if (source.Kind != "published-version" ||
            source.Instance is null ||
            source.PublishedVersion is null ||
            source.Instance.LifecycleStatus != "active" ||
            source.Instance.VersionId != source.PublishedVersion.Id ||
            run.InstanceId != source.Instance.Id ||
            run.VersionId != source.PublishedVersion.Id ||
            run.ExecutionSourceKind != source.Kind ||
            run.ExecutionSourceId != source.Id ||
            source.ProjectId != run.ProjectId ||
            source.WorkspaceId != run.WorkspaceId ||
            source.DefinitionId != source.Instance.DefinitionId ||
            source.Id != source.PublishedVersion.Id)
        {
            return null;
        }
        string? expectedSessionPurpose;
        string sessionOperation;
        // The graph must contain exactly one node with this id, either a session.spawn action,
        // which expects a session with a null purpose, or a session.run action whose purpose the
        // turn policy maps to the expected session purpose.
        if (HasExactSessionSpawnNode(source.PublishedVersion.GraphJson, nodeId))
        {
            sessionOperation = "session.spawn";
            expectedSessionPurpose = null;
        }
        else if (TryGetExactSessionRunPurpose(source.PublishedVersion.GraphJson, nodeId, out var sessionPurpose))
        {
            sessionOperation = "session.run";
            expectedSessionPurpose = WorkflowVNextSessionTurnPolicy.SessionPurpose(sessionPurpose);
        }
        else
        {
            return null;
        }
        CellWorkspace? workspace = await db.Workspaces.AsNoTracking().SingleOrDefaultAsync(row =>
            row.AccountId == accountId && row.Id == run.WorkspaceId, cancellationToken).ConfigureAwait(false);
        // The workspace must belong to the run's project, sit on the requested execution
        // environment and have a working directory, which is copied into the binding.
        if (workspace is null ||
            workspace.ProjectId != run.ProjectId ||
            workspace.ExecutionEnvironmentId != executionEnvironmentId ||
            string.IsNullOrWhiteSpace(workspace.Cwd))
        {
            return null;
        }
        // The caller's principal id must equal, by ordinal comparison, the id built from instance,
        // run and source, tying the principal to this exact run.
        var workflowPrincipal = $"workflow-vnext:{source.Instance.Id}:{run.Id}:{source.Id}";
        if (!string.Equals(workflowPrincipalId, workflowPrincipal, StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            // The permissions JSON must grant the chosen operation, session.spawn or session.run,
            // scoped to the run's project. Malformed JSON or a read failure yields null.
            using var definition = JsonDocument.Parse(source.PermissionsJson);
            var permissions = WorkflowVNextAgents.ReadPermissions(definition.RootElement);
            bool canSpawn = permissions.Any(permission =>
                permission.Name == sessionOperation &&
                string.Equals(permission.Scope, run.ProjectId, StringComparison.Ordinal));
            if (!canSpawn)
            {
                return null;
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return null;
        }
        CellSessionRow? session = _sessions.FindSession(accountId, sessionId);
        // String.Equals treats two nulls as equal, so a spawn node matches only a session whose
        // purpose is null.
        if (session is null ||
            session.WorkspaceId != workspace.Id ||
            session.ProjectId != run.ProjectId ||
            session.ExecutionEnvironmentId != executionEnvironmentId ||
            session.Kind != "code" ||
            !string.Equals(session.SessionPurpose, expectedSessionPurpose, StringComparison.Ordinal))
        {
            return null;
        }
        // The tag prefix comes from the attempt's effect operation key, so a session reserved for
        // another node or attempt does not match. Issuing also needs the session archived with
        // empty metadata.
        if (requireReservedSession)
        {
            string operationTagPrefix = BundledLocalDataStore.WorkflowSessionOperationTagPrefixFor(
                WorkflowVNextReceipts.OperationKey(run.Id, nodeId, attemptNumber, "effect"));
            bool reserved = session.Archived &&
                string.IsNullOrWhiteSpace(session.Metadata) &&
                session.Tag == operationTagPrefix + "reserved";
            if (!reserved)
            {
                return null;
            }
        }
        else
        {
            // Replay and currency checks accept the same prefix with either the dispatching or the
            // reserved suffix.
            string operationTagPrefix = BundledLocalDataStore.WorkflowSessionOperationTagPrefixFor(
                WorkflowVNextReceipts.OperationKey(run.Id, nodeId, attemptNumber, "effect"));
            if (session.Tag != operationTagPrefix + "dispatching" &&
                session.Tag != operationTagPrefix + "reserved")
            {
                return null;
            }
        }
        CellCoordinationStore.WriterLease? lease = _coordination.CurrentWriterLease(accountId, run.ProjectId);
        // The project's current writer lease must be unexpired, on the same environment and carry
        // the caller's fencing token. After a new lease with a higher token, older bindings stop
        // resolving.
        if (lease is null ||
            lease.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ||
            lease.ExecutionEnvironmentId != executionEnvironmentId ||
            lease.FencingToken != writerFencingToken)
        {
            return null;
        }
        ExecutionTargetDescriptor target;
        try
        {
            // The target is resolved as a process target. A resolution failure is treated as no
            // binding.
            target = await _targets.ResolveAsync(accountId, executionEnvironmentId, "process", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ExecutionTargetException)
        {
            return null;
        }
        // The target must be online and report the same environment and the requested machine id.
        if (!target.Online ||
            target.TargetId != executionEnvironmentId ||
            target.ExecutionEnvironmentId != executionEnvironmentId ||
            target.MachineId != machineId)
        {
            return null;
        }
        // The operation key is recomputed here with the same inputs used for the session tag, so
        // the binding and the reservation refer to the same effect.
        return new WorkflowRunCapabilityBinding(
            accountId,
            workflowPrincipal,
            source.DefinitionId,
            run.Id,
            source.Instance.Id,
            source.Kind,
            source.Id,
            source.PublishedVersion.Id,
            run.ProjectId,
            workspace.Id,
            machineId,
            executionEnvironmentId,
            sessionId,
            nodeId,
            attemptNumber,
            WorkflowVNextReceipts.OperationKey(run.Id, nodeId, attemptNumber, "effect"),
            run.ExecutionOwner,
            workspace.Cwd,
            writerFencingToken);
    }

    /// <summary>
    /// True only when exactly one node has this id and it is a session.spawn action. Two nodes
    /// sharing the id give a count of 2 and false. Missing nodes or malformed JSON also give false.
    /// </summary>
    internal static bool HasExactSessionSpawnNode(string graphJson, string nodeId)
    {
        try
        {
            using var document = JsonDocument.Parse(graphJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("nodes", out JsonElement nodes) ||
                nodes.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            int count = 0;
            bool exact = false;
            foreach (JsonElement node in nodes.EnumerateArray())
            {
                if (WorkflowVNextAgents.StringProp(node, "id") != nodeId)
                {
                    continue;
                }
                count++;
                exact = WorkflowVNextAgents.StringProp(node, "kind") == "sdk-action" &&
                    WorkflowVNextAgents.StringProp(node, "operation") == "session.spawn";
            }
            return count == 1 && exact;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same exact-match rule as HasExactSessionSpawnNode for a session.run action, after which the
    /// turn policy reads the node's purpose. Purpose starts as default and stays so on every early
    /// failure.
    /// </summary>
    internal static bool TryGetExactSessionRunPurpose(
        string graphJson,
        string nodeId,
        out WorkflowVNextSessionPurpose purpose)
    {
        purpose = default;
        try
        {
            using var document = JsonDocument.Parse(graphJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("nodes", out JsonElement nodes) ||
                nodes.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            int count = 0;
            // A default JsonElement has ValueKind Undefined, so when the single matching node is
            // not a session.run action the object check on the return fails.
            JsonElement exactNode = default;
            foreach (JsonElement node in nodes.EnumerateArray())
            {
                if (WorkflowVNextAgents.StringProp(node, "id") != nodeId)
                {
                    continue;
                }
                count++;
                if (WorkflowVNextAgents.StringProp(node, "kind") == "sdk-action" &&
                    WorkflowVNextAgents.StringProp(node, "operation") ==
                        "session.run")
                {
                    exactNode = node;
                }
            }
            return count == 1 &&
                exactNode.ValueKind == JsonValueKind.Object &&
                WorkflowVNextSessionTurnPolicy.TryGetSessionRunPurpose(exactNode, out purpose);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
