/*
 * Decides whether a persisted command execution, or one workflow node action, is still bound to
 * current database state, and reports the result as a readiness record of reason codes.
 * InspectWorkflowActionAsync runs an ordered chain of checks: run owner and lease, the running
 * attempt, the immutable workflow source, workspace, principal and graph node, writer lease, and
 * registered target. The first check that fails returns its reason code. Every readiness result
 * also carries the fixed list of unavailable prerequisites. The native-authorization and
 * worker-authority members load and compare state but return false or null on every path.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionFoundationWorkflowAuthority(
    IDbContextFactory<CellDbContext> contextFactory,
    CellCoordinationStore coordination,
    ExecutionTargetRegistry targets) : IExecutionWorkPreflightAuthority, IDurableNativeExecutionAuthority
{
    /// <summary>
    /// Readiness appends these eight codes to every result, so even a fully current result still
    /// reports them. A specific failure reason, when present, goes in front of them.
    /// </summary>
    private static readonly string[] UnavailablePrerequisites =
    [
        "immutable_full_work_identity_unavailable",
        "command_original_owner_binding_unavailable",
        "source_closure_proof_unavailable",
        "recipe_proof_unavailable",
        "toolchain_proof_unavailable",
        "evaluated_input_digest_unavailable",
        "exact_worker_grant_unavailable",
        "target_isolation_and_privileged_host_policy_unavailable"
    ];

    /// <summary>
    /// Throws ArgumentException for a null or whitespace account or execution id. A command row
    /// that cannot be found reports execution_not_found. Otherwise `current` depends only on
    /// whether ResolveCurrentWorkflowAsync returns a binding.
    /// </summary>
    public async Task<ExecutionFoundationWorkflowReadiness> InspectCommandAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        var persisted = await LoadCommandAsync(accountId, executionId, cancellationToken).ConfigureAwait(false);
        if (persisted is null)
        {
            return Readiness(executionId, false, "execution_not_found");
        }

        // The unauthenticated request shape intentionally cannot choose a workflow;
        // it can only restate persisted current truth. The remaining proof
        // categories stay typed-unavailable and never return execution material.
        var current = await ResolveCurrentWorkflowAsync(persisted, cancellationToken).ConfigureAwait(false);
        return current is null
            ? Readiness(executionId, false, "current_workflow_binding_unavailable")
            : Readiness(executionId, true);
    }

    /// <summary>
    /// Checks run from cheapest to dearest: argument shape, then database reads, then the
    /// coordination store, then the target registry. Each check returns at its first mismatch, so
    /// the reason code names the earliest binding that failed. The result is true only if all
    /// checks pass.
    /// </summary>
    internal async Task<ExecutionFoundationWorkflowReadiness> InspectWorkflowActionAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string accountId,
        string principalId,
        string workspaceId,
        string machineId,
        string targetId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // The command id is the receipt operation key for the "effect" step of this run, node and
        // attempt. An attempt number of zero or less, or a blank run or node id, yields an empty
        // string. The check below then rejects it, and the readiness carries that empty id.
        var commandId = invocation.AttemptNumber > 0
            && !string.IsNullOrWhiteSpace(invocation.RunId)
            && !string.IsNullOrWhiteSpace(invocation.NodeId)
            ? WorkflowVNextReceipts.OperationKey(invocation.RunId, invocation.NodeId, invocation.AttemptNumber, "effect")
            : string.Empty;
        // The invocation's own AccountId must equal the caller's account exactly, with an ordinal,
        // case-sensitive match. This keeps a payload from one account from being inspected under
        // another.
        if (commandId.Length == 0
            || string.IsNullOrWhiteSpace(accountId)
            || string.IsNullOrWhiteSpace(principalId)
            || string.IsNullOrWhiteSpace(workspaceId)
            || string.IsNullOrWhiteSpace(machineId)
            || string.IsNullOrWhiteSpace(targetId)
            || !StringComparer.Ordinal.Equals(invocation.AccountId, accountId))
        {
            return Readiness(commandId, false, "workflow_action_binding_invalid");
        }

        // One context serves the run, attempt, source and workspace reads. The current time is
        // captured once, so the run lease and the writer lease are judged against the same
        // instant.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The run is looked up by account and id together, so a run id that belongs to a different
        // account reads as not found.
        var run = await context.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == invocation.RunId, cancellationToken).ConfigureAwait(false);
        // The run must be in the "running" state, have the invocation's execution owner, and hold
        // a lease strictly in the future. With now = 1000, a lease expiring at 1000 is already
        // rejected because of `<=`.
        if (run is null || run.State != "running"
            || !StringComparer.Ordinal.Equals(run.ExecutionOwner, invocation.ExecutionOwner)
            || run.ExecutionLeaseExpiresAt is not { } expiresAt || expiresAt <= nowUnixMs)
        {
            return Readiness(commandId, false, "current_workflow_owner_or_lease_unavailable");
        }

        // The matching attempts are read into a list rather than through SingleOrDefault. Zero
        // rows and duplicate running rows then both produce the attempt reason code instead of an
        // exception.
        var currentAttempts = await context.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.RunId == run.Id
                && row.NodeId == invocation.NodeId
                && row.AttemptNumber == invocation.AttemptNumber
                && row.State == "running")
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (currentAttempts.Count != 1)
        {
            return Readiness(commandId, false, "current_workflow_attempt_unavailable");
        }

        WorkflowVNextExecutionSource versionSource;
        try
        {
            // The store is given the already-open context and the tracked run row. Only not-found
            // and InvalidOperationException are turned into a reason code; any other exception
            // propagates to the caller.
            versionSource = await new WorkflowVNextStore(contextFactory)
                .ResolveExecutionSourceAsync(context, run, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WorkflowVNextNotFoundException or InvalidOperationException)
        {
            return Readiness(commandId, false, "immutable_workflow_source_unavailable");
        }

        // When the invocation names no explicit execution source id, its VersionId stands in as
        // the expected source id.
        var expectedSourceId = invocation.ExecutionSourceId ?? invocation.VersionId;
        // The resolved source must agree on kind and id with both the invocation and the run, and
        // must belong to the run's project and workspace. A published version also needs an active
        // instance pinned to that same version, and the run and invocation must name it too. A
        // draft snapshot must come with no VersionId and must have been created by the designer
        // application. Any other kind passes this block but is rejected at the actor check below.
        if (!StringComparer.Ordinal.Equals(versionSource.Kind, invocation.ExecutionSourceKind)
            || !StringComparer.Ordinal.Equals(versionSource.Id, expectedSourceId)
            || !StringComparer.Ordinal.Equals(run.ExecutionSourceKind, versionSource.Kind)
            || !StringComparer.Ordinal.Equals(run.ExecutionSourceId, versionSource.Id)
            || !StringComparer.Ordinal.Equals(versionSource.ProjectId, run.ProjectId)
            || !StringComparer.Ordinal.Equals(versionSource.WorkspaceId, run.WorkspaceId)
            || (versionSource.Kind == "published-version" && (
                versionSource.Instance?.LifecycleStatus != "active" ||
                versionSource.PublishedVersion is null ||
                versionSource.Instance.VersionId != versionSource.PublishedVersion.Id ||
                invocation.VersionId != versionSource.PublishedVersion.Id ||
                run.InstanceId != versionSource.Instance.Id ||
                run.VersionId != versionSource.PublishedVersion.Id)) ||
            (versionSource.Kind == "draft-snapshot"
                && (invocation.VersionId is not null
                    || versionSource.DraftSource?.CreatedByApplicationId != "app.dramenex-workflow-designer")))
        {
            return Readiness(commandId, false, "immutable_workflow_source_mismatch");
        }

        // The workspace named by the caller must be the run's own workspace in the same project.
        // Its execution environment must be the requested target.
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workspaceId, cancellationToken).ConfigureAwait(false);
        if (workspace is null || workspace.Id != run.WorkspaceId || workspace.ProjectId != run.ProjectId
            || workspace.ExecutionEnvironmentId != targetId)
        {
            return Readiness(commandId, false, "current_workflow_workspace_unavailable");
        }

        // Worked examples: instance "i1", run "r1", source "v3" gives "workflow-vnext:i1:r1:v3"; a
        // draft source "s9" gives "workflow-vnext:draft:r1:s9". Any other source kind gives null,
        // which fails the next check.
        var expectedActor = versionSource.Kind == "published-version" && versionSource.Instance is not null
            ? $"workflow-vnext:{versionSource.Instance.Id}:{run.Id}:{versionSource.Id}"
            : versionSource.Kind == "draft-snapshot"
                ? $"workflow-vnext:draft:{run.Id}:{versionSource.Id}"
                : null;
        // The principal must equal the derived actor string exactly. The invocation's node JSON
        // must also appear exactly once, with identical raw text, in the source graph.
        if (expectedActor is null || !StringComparer.Ordinal.Equals(principalId, expectedActor)
            || !HasExactInvocationNode(versionSource.GraphJson, invocation.NodeId, invocation.Node))
        {
            return Readiness(commandId, false, "workflow_action_principal_or_node_mismatch");
        }

        // The writer lease is looked up per account and project. It must be unexpired against the
        // same captured time and carry a positive fencing token. Its environment must be the
        // workspace's environment.
        var writer = coordination.CurrentWriterLease(invocation.AccountId, run.ProjectId);
        if (writer is null || writer.ExpiresAt <= nowUnixMs || writer.FencingToken <= 0
            || writer.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId)
        {
            return Readiness(commandId, false, "current_workflow_writer_fence_unavailable");
        }

        try
        {
            // The target is resolved with kind "process". It must be online and agree with the
            // account, target id, machine id, and the environment of both the workspace and the
            // writer lease. Only ExecutionTargetException is mapped to a reason; other failures
            // propagate.
            var target = await targets.ResolveAsync(invocation.AccountId, targetId, "process", cancellationToken).ConfigureAwait(false);
            if (!target.Online || target.AccountId != invocation.AccountId || target.TargetId != targetId
                || target.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId || target.MachineId != machineId
                || target.ExecutionEnvironmentId != writer.ExecutionEnvironmentId)
            {
                return Readiness(commandId, false, "registered_workflow_target_mismatch");
            }
        }
        catch (ExecutionTargetException)
        {
            return Readiness(commandId, false, "registered_workflow_target_unavailable");
        }

        // Reaching this point means every binding above matched. The result is current, but the
        // eight unavailable prerequisites are still attached.
        return Readiness(commandId, true);
    }

    /// <summary>
    /// Returns null when an id is blank, the command is not persisted, or any supplied field
    /// differs from the stored row. When every check passes it still returns null, so callers
    /// receive null on every path.
    /// </summary>
    public async Task<CanonicalExecutionWorkPreflight?> ResolveAsync(
        DurableExecutionCommandFacts command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (string.IsNullOrWhiteSpace(command.AccountId) || string.IsNullOrWhiteSpace(command.ExecutionId))
        {
            return null;
        }

        var persisted = await LoadCommandAsync(command.AccountId, command.ExecutionId, cancellationToken).ConfigureAwait(false);
        // The caller's facts must equal the stored row on all twelve fields, so a stale or altered
        // command is turned away before any workflow lookup.
        if (persisted is null || !SameCommand(command, persisted.Command))
        {
            return null;
        }

        // The authenticated full-identity adapter remains disabled: the current
        // workflow binding is resolved, but no preflight is derived from it.
        _ = await ResolveCurrentWorkflowAsync(persisted, cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// A cancelled token throws before any work is done. An undefined operation value or any blank
    /// identity field returns false without touching the database. The comparison result below is
    /// discarded, and the method returns false on every path.
    /// </summary>
    public async ValueTask<bool> IsAuthorizedAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(operation) || !HasValidIdentity(identity))
        {
            return false;
        }

        var command = await LoadCommandAsync(identity.AccountId, identity.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        if (command is null)
        {
            return false;
        }

        var workflow = await ResolveCurrentWorkflowAsync(command, cancellationToken).ConfigureAwait(false);
        // Because `&&` short-circuits, MatchesNativeIdentity runs only when a current workflow
        // binding resolved.
        _ = workflow is not null && MatchesNativeIdentity(identity, command.Command, workflow);
        return false;
    }

    /// <summary>
    /// Follows the same path as IsAuthorizedAsync. The process descriptor is checked only for null
    /// and is otherwise never read, and the result is always false.
    /// </summary>
    public async ValueTask<bool> IsProcessAuthorizedAsync(
        DurableNativeExecutionIdentity identity,
        DurableNativeExecutionProcessDescriptor process,
        DurableNativeExecutionOperation operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(process);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(operation) || !HasValidIdentity(identity))
        {
            return false;
        }

        var command = await LoadCommandAsync(identity.AccountId, identity.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        if (command is null)
        {
            return false;
        }

        var workflow = await ResolveCurrentWorkflowAsync(command, cancellationToken).ConfigureAwait(false);
        // Process descriptors carry attacker-controlled OS command material.
        // Never compare, log, or persist them as Cell-owned authority.
        _ = workflow is not null && MatchesNativeIdentity(identity, command.Command, workflow);
        return false;
    }

    /// <summary>
    /// Validates the identity argument and the token, then completes with null without any lookup.
    /// The invocation digest is not examined.
    /// </summary>
    internal Task<ExecutionWorkerWorkIdentityAuthoritySnapshot?> ResolveCurrentWorkIdentityAuthorityAsync(
        ValidatedExecutionWorkIdentitySnapshot identity,
        string invocationDigest,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ExecutionWorkerWorkIdentityAuthoritySnapshot?>(null);
    }

    /// <summary>
    /// Validates the binding argument and the token, then completes with null without consulting
    /// the target registry.
    /// </summary>
    internal Task<ExecutionWorkerTargetAuthoritySnapshot?> ResolveWorkerTargetAsync(
        WorkflowRunCapabilityBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ExecutionWorkerTargetAuthoritySnapshot?>(null);
    }

    /// <summary>
    /// Validates the grant argument and the token, then reports false for any grant and operation.
    /// </summary>
    internal Task<bool> IsWorkflowGrantCurrentAsync(
        WorkflowRunExecutionGrantContext grant,
        string operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(grant);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(false);
    }

    /// <summary>
    /// Each call opens and disposes its own no-tracking context. SingleOrDefaultAsync throws if
    /// more than one row shares the account and id. The principal id is kept beside the facts
    /// because ToFacts does not copy it.
    /// </summary>
    private async Task<PersistedCommandFacts?> LoadCommandAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(candidate => candidate.AccountId == accountId && candidate.Id == executionId, cancellationToken)
            .ConfigureAwait(false);
        return row is null ? null : new PersistedCommandFacts(ToFacts(row), row.PrincipalId);
    }

    private static DurableExecutionCommandFacts ToFacts(CellCommandExecution row)
    {
        // The values are passed by position, so this order must follow the constructor of
        // DurableExecutionCommandFacts field for field.
        return new DurableExecutionCommandFacts(
            row.Id,
            row.AccountId,
            row.MachineId,
            row.TargetId,
            row.SessionId,
            row.IdempotencyKey,
            row.PayloadHash,
            row.Command,
            row.Cwd,
            row.TimeoutMs,
            row.State,
            row.StartedAt);
    }

    private static bool SameCommand(DurableExecutionCommandFacts provided, DurableExecutionCommandFacts persisted)
    {
        // All comparisons are ordinal and case-sensitive, and two nulls compare equal. A single
        // difference, such as TimeoutMs 30000 against 30001, makes the commands differ.
        return string.Equals(provided.ExecutionId, persisted.ExecutionId, StringComparison.Ordinal)
            && string.Equals(provided.AccountId, persisted.AccountId, StringComparison.Ordinal)
            && string.Equals(provided.MachineId, persisted.MachineId, StringComparison.Ordinal)
            && string.Equals(provided.TargetId, persisted.TargetId, StringComparison.Ordinal)
            && string.Equals(provided.SessionId, persisted.SessionId, StringComparison.Ordinal)
            && string.Equals(provided.IdempotencyKey, persisted.IdempotencyKey, StringComparison.Ordinal)
            && string.Equals(provided.PayloadHash, persisted.PayloadHash, StringComparison.Ordinal)
            && string.Equals(provided.Command, persisted.Command, StringComparison.Ordinal)
            && string.Equals(provided.Cwd, persisted.Cwd, StringComparison.Ordinal)
            && provided.TimeoutMs == persisted.TimeoutMs
            && string.Equals(provided.State, persisted.State, StringComparison.Ordinal)
            && provided.StartedAt == persisted.StartedAt;
    }

    private static bool MatchesNativeIdentity(
        DurableNativeExecutionIdentity identity,
        DurableExecutionCommandFacts command,
        CurrentWorkflowCommand workflow)
    {
        // The identity's OperationId is matched against the command's idempotency key. The Fence
        // is matched against the writer token written with invariant culture: a token of 42
        // matches "42", but not "042" or "+42".
        return string.Equals(identity.AccountId, command.AccountId, StringComparison.Ordinal)
            && string.Equals(identity.ExecutionId, command.ExecutionId, StringComparison.Ordinal)
            && string.Equals(identity.MachineId, command.MachineId, StringComparison.Ordinal)
            && string.Equals(identity.TargetId, command.TargetId, StringComparison.Ordinal)
            && string.Equals(identity.RunId, workflow.Run.Id, StringComparison.Ordinal)
            && string.Equals(identity.AttemptId, workflow.Attempt.Id, StringComparison.Ordinal)
            && string.Equals(identity.OperationId, command.IdempotencyKey, StringComparison.Ordinal)
            && string.Equals(
                identity.Fence,
                workflow.WriterFencingToken.ToString(System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
    }

    private static bool HasValidIdentity(DurableNativeExecutionIdentity identity)
    {
        // All eight identity fields must be non-blank. The callers check this before any database
        // read.
        return !string.IsNullOrWhiteSpace(identity.AccountId)
            && !string.IsNullOrWhiteSpace(identity.MachineId)
            && !string.IsNullOrWhiteSpace(identity.TargetId)
            && !string.IsNullOrWhiteSpace(identity.RunId)
            && !string.IsNullOrWhiteSpace(identity.AttemptId)
            && !string.IsNullOrWhiteSpace(identity.OperationId)
            && !string.IsNullOrWhiteSpace(identity.ExecutionId)
            && !string.IsNullOrWhiteSpace(identity.Fence);
    }

    private static bool IsSha256Hex(string? value)
    {
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private static bool HasExactNode(string graphJson, string nodeId)
    {
        try
        {
            using var document = JsonDocument.Parse(graphJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("nodes", out var nodes)
                && nodes.ValueKind == JsonValueKind.Array
                && nodes.EnumerateArray().Count(node =>
                        node.ValueKind == JsonValueKind.Object
                        && node.TryGetProperty("id", out var id)
                        && id.ValueKind == JsonValueKind.String
                        && StringComparer.Ordinal.Equals(id.GetString(), nodeId)) == 1;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool HasExactInvocationNode(string graphJson, string nodeId, JsonElement invocationNode)
    {
        // The unauthenticated shell cannot make `node` a control input. A current
        // immutable workflow source must contain exactly one object with the
        // authenticated node ID and it must be byte-equivalent to the shell node.
        // Duplicates and incomplete parsing fail closed before target resolution.
        try
        {
            // Malformed JSON returns false through the JsonException handler. A root that is not
            // an object, or that lacks a "nodes" array, returns false before any node is examined.
            using var document = JsonDocument.Parse(graphJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            // All matches are collected rather than stopping at the first one, so a graph with a
            // duplicate id yields two matches and is rejected below.
            var matches = nodes.EnumerateArray().Where(node =>
                node.ValueKind == JsonValueKind.Object
                && node.TryGetProperty("id", out var id)
                && id.ValueKind == JsonValueKind.String
                && StringComparer.Ordinal.Equals(id.GetString(), nodeId)).ToArray();
            // The comparison is on raw JSON text, so the same node written with different property
            // order or whitespace does not match. For example, {"id":"a","x":1} differs from
            // {"x":1,"id":"a"}.
            return matches.Length == 1
                && StringComparer.Ordinal.Equals(matches[0].GetRawText(), invocationNode.GetRawText());
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null reason wraps the shared static array in a read-only view. A reason such as
    /// "execution_not_found" builds a new array of nine entries with the reason first.
    /// </summary>
    private static ExecutionFoundationWorkflowReadiness Readiness(
        string executionId,
        bool current,
        string? currentReason = null)
    {
        var prerequisites = currentReason is null
            ? UnavailablePrerequisites
            : [currentReason, ..UnavailablePrerequisites];
        return new ExecutionFoundationWorkflowReadiness(
            executionId,
            current,
            Array.AsReadOnly(prerequisites));
    }

    /// <summary>
    /// Holds a resolved current binding. MatchesNativeIdentity reads only the run id, the attempt
    /// id and the writer fencing token from it.
    /// </summary>
    private sealed record CurrentWorkflowCommand(
        CellWorkflowVNextRun Run,
        CellWorkflowVNextNodeAttempt Attempt,
        WorkflowVNextExecutionSource Source,
        CellWorkspace Workspace,
        long WriterFencingToken);

    /// <summary>
    /// Pairs the command facts rebuilt from the row with the principal id stored on that same row.
    /// </summary>
    private sealed record PersistedCommandFacts(DurableExecutionCommandFacts Command, string PrincipalId);
}
