/*
 * Turns one running workflow node attempt into a durable native-execution submit plus a
 * serialized, digested work plan that are tied to each other. PrepareAsync first checks its
 * arguments and builds the invocation candidate. LoadCurrentAsync then re-reads the run, attempt,
 * source, workspace, writer lease and target from the database and coordination store, and accepts
 * them only if they all agree with the invocation. The submit is hashed, the qualification
 * authority fixes the executable and working directory, and the process descriptor carries that
 * hash. The plan built from these is returned with its JSON, digest, identity and boundary
 * binding.
 */
using System.Text.Json.Nodes;
using System.Text;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
///     Binds one accepted workflow attempt to one exact native-execution command and its deterministic plan.
/// </summary>
internal sealed class ExecutionNativeWorkflowCommandPlanner
{
    /// <summary>
    /// Sent as the Command of every submit built here, and checked again before the plan is built,
    /// so native-work submits carry one fixed marker instead of a shell command line.
    /// </summary>
    internal const string CommandMarker = "dramenex-native-work-v1";
    /// <summary>
    /// Each database read creates and disposes its own short-lived context. Loading the current
    /// workflow and resolving the previous attempt therefore use separate contexts.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Supplies the project's current writer lease, whose fencing token is copied into the
    /// qualification request.
    /// </summary>
    private readonly CellCoordinationStore _coordination;
    private readonly ExecutionTargetRegistry _targets;
    /// <summary>
    /// Decides the executable, working directory, timeout and toolchain directories for a request.
    /// A null answer stops preparation.
    /// </summary>
    private readonly IExecutionNativeWorkPlanQualificationAuthority _qualificationAuthority;

    public ExecutionNativeWorkflowCommandPlanner(
        IDbContextFactory<CellDbContext> contextFactory,
        CellCoordinationStore coordination,
        ExecutionTargetRegistry targets,
        IExecutionNativeWorkPlanQualificationAuthority qualificationAuthority)
    {
        _contextFactory = contextFactory;
        _coordination = coordination;
        _targets = targets;
        _qualificationAuthority = qualificationAuthority;
    }

    /// <summary>
    /// Precondition failures throw ExecutionNativeWorkPlanException with a short code such as
    /// timeout_invalid. Nothing is written here; every database read uses AsNoTracking.
    /// </summary>
    public async Task<PreparedExecutionNativeWorkflowCommand> PrepareAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string accountId,
        string principalId,
        string workspaceId,
        string selectedTargetId,
        string reservedExecutionId,
        IReadOnlyList<string> normalizedArguments,
        IReadOnlyList<ExecutionParameter> parameters,
        IReadOnlyList<ExecutionEnvironmentEntry> environment,
        string cwd,
        int timeoutMs,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(principalId);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(selectedTargetId);
        RequireReservedExecutionId(reservedExecutionId);
        ArgumentNullException.ThrowIfNull(normalizedArguments);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(environment);
        RequireRelativeCwd(cwd);
        // 86_400_000 ms is 24 hours, so the accepted timeout range is 1 ms to one day inclusive.
        if (timeoutMs <= 0 || timeoutMs > 86_400_000) throw Invalid("timeout_invalid");
        // The candidate is built before any database access, so malformed arguments or environment
        // entries fail without loading workflow state.
        var candidate = ExecutionNativeWorkInvocationCandidate.Create(normalizedArguments, parameters, environment);
        // The key comes from the invocation's run, node and attempt number. LoadCurrentAsync
        // recomputes it from the stored attempt row and rejects any difference.
        var operationKey = WorkflowVNextReceipts.OperationKey(
            invocation.RunId, invocation.NodeId, invocation.AttemptNumber, "effect");
        var current = await LoadCurrentAsync(invocation, accountId, principalId, workspaceId, selectedTargetId,
                operationKey, cancellationToken)
            .ConfigureAwait(false);
        // Runs after LoadCurrentAsync, so the attempt number it reads comes from the validated
        // attempt row.
        var previousAttemptId = await ResolvePreviousAttemptIdAsync(current, cancellationToken).ConfigureAwait(false);
        var submit = new DurableExecutionSubmit(
            accountId,
            current.Target.MachineId,
            current.Target.TargetId,
            operationKey,
            CommandMarker,
            cwd,
            timeoutMs,
            null,
            principalId,
            Array.AsReadOnly(candidate.Arguments.ToArray()),
            null,
            reservedExecutionId,
            "durable-v1");
        // The submit is hashed before qualification runs. The hash goes into the process
        // descriptor, which ties the descriptor to this exact submit payload.
        var payloadHash = DurableExecutionStore.HashPayload(submit);
        // The cast is checked, so an attempt number beyond int range throws OverflowException
        // instead of wrapping.
        var request = new ExecutionNativeWorkPlanQualificationRequest(
            current.Run.AccountId,
            current.Run.Id,
            current.Attempt.NodeId,
            current.Attempt.Id,
            checked((int)current.Attempt.AttemptNumber),
            current.Source.Kind,
            current.Source.Id,
            SourceContentHash(current.Source),
            current.Run.ProjectId,
            current.Run.WorkspaceId,
            current.Target.TargetId,
            current.Target.MachineId,
            current.WriterFencingToken,
            current.Run.ExecutionOwner,
            current.Source.GraphJson,
            current.Source.RuntimeJson,
            current.Source.PermissionsJson,
            current.Source.InstanceInputSchemaJson,
            current.Source.RunInputSchemaJson,
            current.Run.InstanceInputsSnapshotJson,
            current.Run.InputSnapshotJson,
            current.ExpectedPrincipal,
            current.Source.DefinitionId,
            current.Run.InstanceId,
            current.Run.VersionId,
            current.Run.DraftExecutionSourceId,
            current.Workspace.Cwd,
            current.Workspace.ExecutionEnvironmentId,
            operationKey,
            candidate,
            cwd,
            timeoutMs);
        var qualification = await _qualificationAuthority.ResolveAsync(request, cancellationToken)
            .ConfigureAwait(false)
                            ?? throw Invalid("work_plan_authority_unavailable");
        // Executable, working directory, timeout and toolchain come from qualification. Arguments
        // and environment come from the caller's candidate. Value entries fill the second binding
        // slot and handle entries the third, so exactly one of them is set for each binding.
        var profile = new DurableNativeExecutionProcessDescriptor(
            payloadHash,
            qualification.Executable,
            Array.AsReadOnly(candidate.Arguments.ToArray()),
            qualification.WorkingDirectory,
            qualification.TimeoutMs,
            qualification.ToolchainDirectories is null
                ? Array.Empty<string>()
                : Array.AsReadOnly(qualification.ToolchainDirectories.ToArray()),
            Array.AsReadOnly(candidate.Environment
                .Select(entry => entry.Kind == ExecutionEnvironmentEntryKind.Value
                    ? new DurableNativeExecutionEnvironmentBinding(entry.Name, entry.ValueOrHandle, null)
                    : new DurableNativeExecutionEnvironmentBinding(entry.Name, null, entry.ValueOrHandle))
                .ToArray()));
        // Qualification must not substitute a different command for this reservation.
        if (!string.Equals(submit.IdempotencyKey, operationKey, StringComparison.Ordinal)
            || !string.Equals(submit.MachineId, current.Target.MachineId, StringComparison.Ordinal)
            || !string.Equals(submit.TargetId, current.Target.TargetId, StringComparison.Ordinal)
            || !string.Equals(submit.PrincipalId, current.ExpectedPrincipal, StringComparison.Ordinal)
            || submit.SessionId is not null
            || submit.Argv is null
            || !submit.Argv.SequenceEqual(candidate.Arguments, StringComparer.Ordinal)
            || !string.Equals(submit.Command, CommandMarker, StringComparison.Ordinal)
            || submit.TimeoutMs != qualification.TimeoutMs)
        {
            // Raised when the submit disagrees with the loaded target, expected principal or
            // candidate arguments, or when qualification returns a timeout other than the
            // requested one.
            throw Invalid("native_submit_binding_invalid");
        }
        var plan = ExecutionNativeWorkPlanner.Build(
            request,
            qualification,
            candidate,
            profile,
            reservedExecutionId,
            operationKey,
            previousAttemptId,
            current.Run.ExecutionOwner);
        // The JSON string and the digest both come from the same serialized bytes, so the returned
        // planJson always matches the returned digest.
        var planBytes = ExecutionNativeWorkPlanner.Serialize(plan);
        var planJson = Encoding.UTF8.GetString(planBytes);
        var plannerIdentity = ExecutionNativeWorkPlanPlannerIdentity(plan);
        // The boundary input is read back from the plan's own invocation snapshot, filtered by the
        // plan's allowed environment names. The returned binding therefore reflects the plan
        // rather than the raw caller arguments.
        var boundaryInput = ExecutionInvocationSnapshot.Deserialize(
            plan.InvocationSnapshotJson,
            new HashSet<string>(plan.AllowedEnvironmentNames, StringComparer.Ordinal));
        var boundaryBinding = ExecutionNativeWorkPlanner.SerializeInvocationBinding(boundaryInput, profile);
        return new PreparedExecutionNativeWorkflowCommand(
            submit,
            plan,
            planJson,
            ExecutionNativeWorkPlanner.ComputePlanDigest(planBytes),
            ExecutionNativeWorkPlanner.SerializeWorkIdentity(
                ExecutionNativeWorkPlanner.ValidateIdentity(plannerIdentity)),
            boundaryBinding,
            boundaryInput,
            profile);
    }

    /// <summary>
    /// The checks run in a fixed order: invocation binding, run lease, single running attempt,
    /// source, graph node, workspace, principal, writer lease, target, operation key. The first
    /// failure stops the load with its own code.
    /// </summary>
    private async Task<CurrentWorkflow> LoadCurrentAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string accountId,
        string principalId,
        string workspaceId,
        string selectedTargetId,
        string operationKey,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(invocation.AccountId, accountId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(invocation.RunId)
            || string.IsNullOrWhiteSpace(invocation.NodeId)
            || invocation.AttemptNumber < 1)
            throw Invalid("workflow_action_binding_invalid");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp is read once and used for both the run lease and the writer lease, so both
        // are judged at the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var run = await context.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == invocation.RunId, cancellationToken)
            .ConfigureAwait(false)
                ?? throw Invalid("workflow_run_unavailable");
        // The run must be running, its execution lease must still be unexpired, and it must be
        // owned by the invoking owner. A blank owner is refused even when both sides are equal.
        if (run.State != "running"
            || !run.ExecutionLeaseExpiresAt.HasValue
            || run.ExecutionLeaseExpiresAt <= now
            || !string.Equals(run.ExecutionOwner, invocation.ExecutionOwner, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(run.ExecutionOwner))
            throw Invalid("workflow_run_not_current");
        var attempts = await context.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId
                          && row.RunId == run.Id
                          && row.NodeId == invocation.NodeId
                          && row.AttemptNumber == invocation.AttemptNumber
                          && row.State == "running")
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Both zero and several matching running rows are rejected, so the attempt must be unique.
        if (attempts.Length != 1) throw Invalid("workflow_attempt_not_current");
        var attempt = attempts[0];
        WorkflowVNextExecutionSource source;
        try
        {
            source = await new WorkflowVNextStore(_contextFactory).ResolveExecutionSourceAsync(
                context,
                run,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WorkflowVNextNotFoundException
                                          or InvalidOperationException)
        {
            // Only not-found and invalid-operation failures are mapped to a code. Any other
            // exception from source resolution propagates unchanged.
            throw Invalid("workflow_source_unavailable", exception);
        }
        // A draft invocation carries its source id directly. A published one may leave it null and
        // use the version id instead.
        var expectedSourceId = invocation.ExecutionSourceId ?? invocation.VersionId;
        // Because && binds tighter than ||, each kind-specific clause applies only to its own
        // kind. A published version must be immutable and be the active instance's version. A
        // draft must come from the designer application and carry no version id.
        if (!string.Equals(source.Kind, invocation.ExecutionSourceKind, StringComparison.Ordinal)
            || !string.Equals(source.Id, expectedSourceId, StringComparison.Ordinal)
            || !string.Equals(run.ExecutionSourceKind, source.Kind, StringComparison.Ordinal)
            || !string.Equals(run.ExecutionSourceId, source.Id, StringComparison.Ordinal)
            || source.ProjectId != run.ProjectId
            || source.WorkspaceId != run.WorkspaceId
            || source.Kind == "published-version"
            && (source.PublishedVersion is not { Immutable: true }
                || source.Instance is not { LifecycleStatus: "active" } active
                || active.VersionId != source.PublishedVersion.Id
                || run.InstanceId != active.Id
                || run.VersionId != source.PublishedVersion.Id
                || invocation.VersionId != source.PublishedVersion.Id)
            || source.Kind == "draft-snapshot"
            && (source.DraftSource is not { CreatedByApplicationId: "app.dramenex-workflow-designer" }
                || invocation.VersionId is not null))
            throw Invalid("workflow_source_mismatch");
        // The node in the invocation must equal the stored graph node exactly, not just share its
        // id.
        if (!HasExactInvocationNode(source.GraphJson, invocation.NodeId, invocation.Node))
            throw Invalid("workflow_node_mismatch");
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workspaceId, cancellationToken)
            .ConfigureAwait(false);
        if (workspace is null
            || workspace.Id != run.WorkspaceId
            || workspace.ProjectId != run.ProjectId
            || workspace.ExecutionEnvironmentId != selectedTargetId)
            throw Invalid("workflow_workspace_mismatch");
        // A published version without an instance, and any other source kind, get no usable
        // principal. The non-blank principalId check in PrepareAsync then guarantees a mismatch
        // below.
        var expectedPrincipal = source.Kind switch
        {
            "published-version" when source.Instance is not null =>
                $"workflow-vnext:{source.Instance.Id}:{run.Id}:{source.Id}",
            "draft-snapshot" =>
                $"workflow-vnext:draft:{run.Id}:{source.Id}",
            _ => string.Empty
        };
        if (!string.Equals(principalId, expectedPrincipal, StringComparison.Ordinal))
            throw Invalid("workflow_principal_mismatch");
        var writer = _coordination.CurrentWriterLease(accountId, run.ProjectId);
        // The writer lease must be unexpired, carry a positive fencing token, and sit on the
        // workspace's execution environment.
        if (writer is null
            || writer.ExpiresAt <= now
            || writer.FencingToken <= 0
            || writer.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId)
            throw Invalid("workflow_writer_fence_unavailable");
        ExecutionTargetDescriptor target;
        try
        {
            target = await _targets.ResolveAsync(accountId, selectedTargetId, "process", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ExecutionTargetException exception)
        {
            throw Invalid("workflow_target_unavailable", exception);
        }
        // Workspace, writer lease and target must all name one execution environment. The target
        // must be online and report a machine id.
        if (!target.Online
            || target.AccountId != accountId
            || target.TargetId != selectedTargetId
            || target.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId
            || target.ExecutionEnvironmentId != writer.ExecutionEnvironmentId
            || string.IsNullOrWhiteSpace(target.MachineId))
            throw Invalid("workflow_target_mismatch");
        var expectedOperationKey = WorkflowVNextReceipts.OperationKey(
            run.Id, attempt.NodeId, checked((int)attempt.AttemptNumber), "effect");
        if (!string.Equals(operationKey, expectedOperationKey, StringComparison.Ordinal))
            throw Invalid("workflow_operation_mismatch");
        return new CurrentWorkflow(run, attempt, source, workspace, target, writer.FencingToken, expectedPrincipal);
    }

    /// <summary>
    /// Attempt 1 has no predecessor. For attempt 3, the code looks for exactly one row for attempt
    /// 2 of the same run and node in any state, and throws if none or several exist.
    /// </summary>
    private async Task<string?> ResolvePreviousAttemptIdAsync(CurrentWorkflow current, CancellationToken cancellationToken)
    {
        if (current.Attempt.AttemptNumber == 1) return null;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var ids = await context.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == current.Attempt.AccountId
                          && row.RunId == current.Attempt.RunId
                          && row.NodeId == current.Attempt.NodeId
                          && row.AttemptNumber == current.Attempt.AttemptNumber - 1)
            .Select(row => row.Id)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        if (ids.Length != 1) throw Invalid("previous_attempt_unavailable");
        return ids[0];
    }

    /// <summary>
    /// Returns false rather than throwing when the graph JSON is malformed, deeper than 64 levels,
    /// lacks a nodes array, has no node with the id, or has two nodes with it.
    /// </summary>
    private static bool HasExactInvocationNode(string graphJson, string nodeId, System.Text.Json.JsonElement requestedNode)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(graphJson,
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 64 });
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !document.RootElement.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != System.Text.Json.JsonValueKind.Array)
                return false;
            System.Text.Json.JsonElement? match = null;
            foreach (var candidate in nodes.EnumerateArray())
            {
                if (candidate.ValueKind == System.Text.Json.JsonValueKind.Object
                    && candidate.TryGetProperty("id", out var id)
                    && id.ValueKind == System.Text.Json.JsonValueKind.String
                    && id.GetString() == nodeId)
                {
                    // A duplicated id makes the match ambiguous, so it fails at once.
                    if (match is not null) return false;
                    // The element is cloned because the parsed document is disposed when the
                    // method returns.
                    match = candidate.Clone();
                }
            }
            if (match is null || requestedNode.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
            var graphNode = JsonNode.Parse(match.Value.GetRawText());
            var invocation = JsonNode.Parse(requestedNode.GetRawText());
            // The graph node and the requested node are compared structurally after re-parsing
            // both, so the whole node must match and not only its id.
            return JsonNode.DeepEquals(graphNode, invocation);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The hash comes from the immutable published version or from the draft source. Any other case
    /// throws immutable_source_hash_unavailable.
    /// </summary>
    private static string SourceContentHash(WorkflowVNextExecutionSource source) =>
        source.Kind switch
        {
            "published-version" when source.PublishedVersion is { Immutable: true } version
                => version.ContentHash,
            "draft-snapshot" when source.DraftSource is { } draft => draft.ContentHash,
            _ => throw Invalid("immutable_source_hash_unavailable")
        };

    private static void RequireReservedExecutionId(string value)
    {
        // The id must be the exec_ prefix followed by 32 lowercase hex characters, 37 characters
        // in all. Uppercase hex or any other length is rejected.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length != 37
            || !value.StartsWith("exec_", StringComparison.Ordinal)
            || value.Skip(5).Any(character => !((character >= '0' && character <= '9') ||
                                                (character >= 'a' && character <= 'f'))))
            throw Invalid("reserved_execution_id_invalid");
    }

    private static void RequireRelativeCwd(string value)
    {
        // A lone dot is the only dot segment allowed. For example, "src/app" passes, while
        // "./src", "a/../b" and "/abs" throw cwd_invalid.
        if (value == ".") return;
        if (string.IsNullOrWhiteSpace(value)
            || Path.IsPathRooted(value)
            || value.Contains('\0')
            || value.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => segment is "." or ".."))
            throw Invalid("cwd_invalid");
    }

    private static ExecutionWorkIdentity ExecutionNativeWorkPlanPlannerIdentity(
        ExecutionNativeWorkPlanDocument plan) => plan.Identity;

    /// <summary>
    /// When an inner exception is given, its message becomes the message and the code still
    /// identifies the failure. Otherwise the code is used as the message too.
    /// </summary>
    private static ExecutionNativeWorkPlanException Invalid(string code, Exception? inner = null) =>
        new(code, inner?.Message ?? code);

    /// <summary>
    /// Holds the validated rows and lease values from LoadCurrentAsync, so later steps read one
    /// consistent snapshot instead of querying again.
    /// </summary>
    private sealed record CurrentWorkflow(
        CellWorkflowVNextRun Run,
        CellWorkflowVNextNodeAttempt Attempt,
        WorkflowVNextExecutionSource Source,
        CellWorkspace Workspace,
        ExecutionTargetDescriptor Target,
        long WriterFencingToken,
        string ExpectedPrincipal);
}
