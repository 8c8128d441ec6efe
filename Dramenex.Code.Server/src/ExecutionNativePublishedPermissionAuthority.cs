/*
 * Decides whether a native command step of a published workflow version may run on a host target,
 * and returns permission evidence for it or null. The request is first checked on its own: field
 * shape, argument limits, the invocation digest and the permissions digest. Then a snapshot of
 * database and coordination facts is read, the target is resolved, and facts are read again. The
 * target is resolved a second time and facts are read a third time, and every pair must agree. The
 * three entry points differ only in whether the run execution lease is enforced and whether the
 * attempt must already report an "effect-started" outcome.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;
namespace Dramenex.Code.Server;

/// <summary>
/// The only fields are the injected dependencies, and each fact read opens its own database
/// context, so calls do not share state through this instance.
/// </summary>
internal sealed class ExecutionNativePublishedPermissionAuthority
{
    /// <summary>
    /// Bounds used by HasRequestShape: a request with 257 arguments, or with one argument of 16385
    /// characters, is rejected before any I/O.
    /// </summary>
    private const int MaximumArgumentCount = 256;
    private const int MaximumArgumentLength = 16384;
    /// <summary>
    /// Value that a node's executionProfile must carry, either on the node itself or inside its
    /// config object, for HasDurableProfile to accept it.
    /// </summary>
    private const string DurableExecutionProfile = "durable-v1";
    /// <summary>
    /// Each ReadCurrentFactsAsync call creates a context from this factory, and the same factory is
    /// handed to the WorkflowVNextStore instances built there.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Source of the current writer lease for an account and project, checked against the request's
    /// fencing token.
    /// </summary>
    private readonly CellCoordinationStore _coordination;
    /// <summary>
    /// Resolved twice per request so that a change to the target between the two snapshots is
    /// detected.
    /// </summary>
    private readonly ExecutionTargetRegistry _targets;
    public ExecutionNativePublishedPermissionAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        CellCoordinationStore coordination,
        ExecutionTargetRegistry targets)
    {
        _contextFactory = contextFactory;
        _coordination = coordination;
        _targets = targets;
    }

    /// <summary>
    /// Entry point for a fresh execution: retainedEffectEvidence is false, so the run must hold a
    /// live execution lease owned by the request's original owner, and no particular attempt
    /// outcome is required.
    /// </summary>
    public async Task<ExecutionNativePublishedPermissionEvidence?> ResolveAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
    {
        return await ResolveQualifiedPermissionAsync(request, retainedEffectEvidence: false, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Re-proves the already-published permission for a retained continuation of the same
    /// attempt whose current durable phase is <c>effect-started</c>. The run execution lease
    /// is not required; the writer lease, source, permissions, first-path declaration and
    /// hosted target must still match.
    /// </summary>
    internal async Task<ExecutionNativePublishedPermissionEvidence?> ResolveRetainedContinuationAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
    {
        return await ResolveQualifiedPermissionAsync(request, retainedEffectEvidence: true, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Re-proves the already-published permission for terminal evidence under the same
    /// retained-effect rules as <see cref="ResolveRetainedContinuationAsync"/>.
    /// </summary>
    internal async Task<ExecutionNativePublishedPermissionEvidence?> ResolveTerminalEvidenceAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        CancellationToken cancellationToken)
    {
        return await ResolveQualifiedPermissionAsync(request, retainedEffectEvidence: true, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shared pipeline behind all three entry points. It throws only for a null request, for
    /// cancellation, or for exceptions outside the filtered kinds; every other failed check returns
    /// null.
    /// </summary>
    private async Task<ExecutionNativePublishedPermissionEvidence?> ResolveQualifiedPermissionAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        bool retainedEffectEvidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Checks that need no I/O run first, so a malformed request never touches the database or
        // the target registry.
        if (!HasRequestShape(request) || !HasValidInvocationDigest(request)
            || !HasValidPermissionDigest(request))
        {
            return null;
        }

        CurrentFacts? before;
        try
        {
            // First snapshot; returns null when any database, lease, or declaration check fails.
            before = await ReadCurrentFactsAsync(request, retainedEffectEvidence, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return null;
        }

        if (before is null)
        {
            return null;
        }

        ExecutionTargetDescriptor target;
        try
        {
            // "process" names the capability being asked for; MatchesTarget also requires the
            // descriptor to list that capability.
            target = await _targets.ResolveAsync(
                    request.AccountId,
                    request.TargetId,
                    "process",
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ExecutionTargetException)
        {
            return null;
        }

        if (!MatchesTarget(target, request))
        {
            return null;
        }

        CurrentFacts? after;
        try
        {
            // Second snapshot, taken after the target lookup. Because CurrentFacts is a record, !=
            // compares every member by value, so a bumped run revision, a new fencing token, or a
            // changed environment health between the reads rejects the request.
            after = await ReadCurrentFactsAsync(request, retainedEffectEvidence, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return null;
        }

        if (after is null || before != after)
        {
            return null;
        }

        ExecutionTargetDescriptor confirmedTarget;
        try
        {
            // The target is resolved again and must match the first descriptor field by field,
            // with capabilities compared as sets, so a target that changed between the two
            // snapshots is refused.
            confirmedTarget = await _targets.ResolveAsync(
                    request.AccountId,
                    request.TargetId,
                    "process",
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ExecutionTargetException)
        {
            return null;
        }

        if (!MatchesTarget(confirmedTarget, request)
            || confirmedTarget.TargetId != target.TargetId
            || confirmedTarget.Kind != target.Kind
            || confirmedTarget.AccountId != target.AccountId
            || confirmedTarget.MachineId != target.MachineId
            || confirmedTarget.ExecutionEnvironmentId != target.ExecutionEnvironmentId
            || confirmedTarget.Status != target.Status
            || confirmedTarget.TransportProtocol != target.TransportProtocol
            || !confirmedTarget.Capabilities.SetEquals(target.Capabilities)
            || confirmedTarget.Online != target.Online)
        {
            return null;
        }

        try
        {
            // Third snapshot, which must equal the second. The facts are therefore shown stable
            // across both target resolutions, not only around the first.
            var confirmedAfter = await ReadCurrentFactsAsync(request, retainedEffectEvidence, cancellationToken)
                .ConfigureAwait(false);
            if (confirmedAfter is null || after != confirmedAfter)
            {
                return null;
            }
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return null;
        }

        // The evidence echoes request values rather than database values; every echoed field has
        // been proven equal to stored state by the checks above. The granted set holds only
        // "terminal.use", compared ordinally.
        return new ExecutionNativePublishedPermissionEvidence(
            request.AccountId,
            request.RunId,
            request.AttemptId,
            request.AttemptNumber,
            request.ProjectId,
            request.WorkspaceId,
            request.MachineId,
            request.PrincipalId,
            request.DefinitionId,
            request.InstanceId,
            request.VersionId,
            request.SourceContentHash,
            request.OriginalExecutionOwner,
            request.TargetId,
            request.ExecutionEnvironmentId,
            request.WriterFencingToken,
            request.OperationKey,
            request.PublishedPermissionsDigest,
            request.InvocationDigest,
            new HashSet<string>(["terminal.use"], StringComparer.Ordinal));
    }

    /// <summary>
    /// Reads every stored fact the permission depends on and returns null on the first mismatch.
    /// The clock is read once, so the run lease and the writer lease are judged against the same
    /// instant. For example, a lease expiring at 1000 ms is rejected when observed at 1000 ms,
    /// because the checks use &lt;=.
    /// </summary>
    private async Task<CurrentFacts?> ReadCurrentFactsAsync(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request,
        bool retainedEffectEvidence,
        CancellationToken cancellationToken)
    {
        var observedAt = DateTimeOffset.UtcNow;
        var observedAtUnixMs = observedAt.ToUnixTimeMilliseconds();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var run = await context.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == request.AccountId && row.Id == request.RunId,
                cancellationToken)
            .ConfigureAwait(false);
        // && binds tighter than ||, so retained-effect evidence skips the whole lease and owner
        // group. "is not > 0L" rejects both a null and a non-positive lease expiry.
        if (run is null
            || run.State != "running" || run.FinishedAt is not null
            || !retainedEffectEvidence && (
                run.ExecutionLeaseExpiresAt is not > 0L
                || run.ExecutionLeaseExpiresAt.Value <= observedAtUnixMs
                || !string.Equals(run.ExecutionOwner, request.OriginalExecutionOwner, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(run.ExecutionOwner))
            || run.ProjectId != request.ProjectId
            || run.WorkspaceId != request.WorkspaceId
            || run.InstanceId != request.InstanceId
            || run.VersionId != request.VersionId
            || run.ExecutionSourceKind != "published-version"
            || run.ExecutionSourceId != request.VersionId
            || run.DraftExecutionSourceId is not null)
        {
            return null;
        }

        // Attempts for the node are sorted by number, highest first, so index 0 holds the latest
        // number.
        var attempts = await context.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == request.AccountId
                && row.RunId == request.RunId
                && row.NodeId == request.NodeId)
            .OrderByDescending(row => row.AttemptNumber)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (attempts.Length == 0)
        {
            return null;
        }

        var latestNumber = attempts[0].AttemptNumber;
        var current = attempts.Where(row => row.AttemptNumber == latestNumber).ToArray();
        // Exactly one row may carry the latest number. With attempt numbers 3, 3 and 2, current
        // has two rows and the request is refused. Retained-effect evidence also requires the
        // "effect-started" outcome.
        if (latestNumber != request.AttemptNumber
            || current.Length != 1
            || current[0].Id != request.AttemptId
            || current[0].State != "running"
            || retainedEffectEvidence && current[0].Outcome != "effect-started"
            || current[0].FinishedAt is not null)
        {
            return null;
        }

        WorkflowVNextExecutionSource execution;
        try
        {
            // The store is built with only the context factory and resolves the run's execution
            // source inside the current context; the parse and state exceptions it raises become
            // null.
            execution = await new WorkflowVNextStore(_contextFactory, null, null, null, null)
                .ResolveExecutionSourceAsync(context, run, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or JsonException)
        {
            return null;
        }

        // The property patterns both test the values and bind version and instance for the checks
        // that follow. The version must be immutable, the instance active, and the stored
        // permissions JSON must match the request text exactly.
        if (execution.Kind != "published-version"
            || execution.Id != request.VersionId
            || execution.DefinitionId != request.DefinitionId
            || execution.ProjectId != request.ProjectId
            || execution.WorkspaceId != request.WorkspaceId
            || execution.PublishedVersion is not { Immutable: true } version
            || execution.Instance is not { LifecycleStatus: "active" } instance
            || instance.Id != request.InstanceId
            || instance.AccountId != request.AccountId
            || instance.DefinitionId != request.DefinitionId
            || instance.VersionId != request.VersionId
            || version.AccountId != request.AccountId
            || version.DefinitionId != request.DefinitionId
            || version.ProjectId != request.ProjectId
            || version.WorkspaceId != request.WorkspaceId
            || version.ContentHash != request.SourceContentHash
            || !string.Equals(execution.PermissionsJson, request.PublishedPermissionsJson, StringComparison.Ordinal))
        {
            return null;
        }

        // The expected principal is rebuilt from the instance, run and version ids and compared
        // ordinally with the one the request claims. The permissions must also grant a command on
        // exactly this target and nothing broad.
        var principalId = $"workflow-vnext:{instance.Id}:{run.Id}:{version.Id}";
        if (!string.Equals(principalId, request.PrincipalId, StringComparison.Ordinal)
            || !HasExactPublishedCommandPermission(execution.PermissionsJson, request.TargetId))
        {
            return null;
        }

        // The published native source for this node is read by version, content hash and node id,
        // independent of the graph parse done later.
        var publishedSource = await new WorkflowVNextStore(_contextFactory, null, null, null, null)
            .ReadPublishedNativeExecutionSourceAsync(
                request.AccountId,
                request.VersionId,
                request.SourceContentHash,
                request.NodeId,
                cancellationToken)
            .ConfigureAwait(false);
        // The request carries exactly one source pin; its reference must be declared for the node,
        // with the same submodule and LFS policies. The graph's declaration for the node must also
        // match the request.
        if (publishedSource is null
            || !publishedSource.DeclarationPresent
            || publishedSource.Binding is null
            || publishedSource.AccountId != request.AccountId
            || publishedSource.DefinitionId != request.DefinitionId
            || publishedSource.VersionId != request.VersionId
            || publishedSource.ContentHash != request.SourceContentHash
            || publishedSource.NodeId != request.NodeId
            || !SameBinding(publishedSource.Binding, request.Binding)
            || request.SourcePins is not { Count: 1 }
            || !publishedSource.Declaration.SourcePins.TryGetValue(
                request.SourcePins[0].Reference,
                out var declaredPin)
            || declaredPin.SubmodulePolicy != request.SourcePins[0].SubmodulePolicy
            || declaredPin.LfsPolicy != request.SourcePins[0].LfsPolicy
            || !MatchesFirstPathDeclaration(execution.GraphJson, request))
        {
            return null;
        }

        // The workspace must sit in the requested project and use the requested working directory,
        // compared ordinally.
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == request.AccountId && row.Id == request.WorkspaceId,
                cancellationToken)
            .ConfigureAwait(false);
        // Comparing the workspace environment with both ExecutionEnvironmentId and TargetId means
        // the request is accepted only when those two ids are equal.
        if (workspace is null
            || workspace.ProjectId != request.ProjectId
            || workspace.ExecutionEnvironmentId != request.ExecutionEnvironmentId
            || workspace.ExecutionEnvironmentId != request.TargetId
            || !string.Equals(workspace.Cwd, request.WorkspaceRoot, StringComparison.Ordinal))
        {
            return null;
        }

        // The environment is loaded with its machine and the machine's principal so the whole
        // ownership chain can be checked in one read.
        var environment = await context.ExecutionEnvironments.AsNoTracking()
            .Include(row => row.Machine)
            .ThenInclude(machine => machine.Principal)
            .SingleOrDefaultAsync(
                row => row.AccountId == request.AccountId && row.Id == request.ExecutionEnvironmentId,
                cancellationToken)
            .ConfigureAwait(false);
        // The chain must be consistent within the account: the host environment belongs to the
        // requested machine, whose principal is a machine principal that is not revoked. The
        // environment's lifecycle and health must also map to online.
        if (environment is null
            || environment.Kind != "host"
            || environment.Id != request.TargetId
            || environment.AccountId != request.AccountId
            || environment.MachineId != request.MachineId
            || environment.Machine is null
            || environment.Machine.AccountId != request.AccountId
            || environment.Machine.Id != request.MachineId
            || environment.Machine.PrincipalKind != "machine"
            || environment.Machine.Principal is not { } principal
            || principal.AccountId != request.AccountId
            || principal.Kind != "machine"
            || environment.Machine.PrincipalId != principal.Id
            || principal.RevokedAt is not null
            || !ExecutionTargetMapping.IsOnline(environment.LifecycleState, environment.HealthStatus))
        {
            return null;
        }

        // The writer lease must belong to this account, project and environment, carry the exact
        // positive fencing token from the request, and be unexpired at the observed instant.
        var writer = _coordination.CurrentWriterLease(request.AccountId, request.ProjectId);
        if (writer is null
            || writer.AccountId != request.AccountId
            || writer.ProjectId != request.ProjectId
            || writer.ExecutionEnvironmentId != request.ExecutionEnvironmentId
            || writer.FencingToken != request.WriterFencingToken
            || writer.FencingToken <= 0L
            || writer.ExpiresAt <= observedAtUnixMs)
        {
            return null;
        }

        // The expected operation key is derived from the run, node, attempt number and the
        // "effect" component, so a key minted for another attempt or phase is refused.
        var effectOperationKey = WorkflowVNextReceipts.OperationKey(
            run.Id,
            request.NodeId,
            request.AttemptNumber,
            "effect");
        if (!string.Equals(effectOperationKey, request.OperationKey, StringComparison.Ordinal))
        {
            return null;
        }

        // Captures each stored value that could change between reads, so that comparing two
        // snapshots shows no relevant state moved.
        return new CurrentFacts(
            run.Revision,
            run.ExecutionOwner,
            run.ExecutionLeaseExpiresAt,
            execution.Id,
            version.ContentHash,
            instance.Id,
            instance.LifecycleStatus,
            current[0].Id,
            current[0].AttemptNumber,
            current[0].State,
            workspace.ProjectId,
            workspace.ExecutionEnvironmentId,
            workspace.Cwd,
            environment.Id,
            environment.MachineId,
            environment.Kind,
            environment.LifecycleState,
            environment.HealthStatus,
            principal.Id,
            principal.Kind,
            principal.RevokedAt,
            writer.ExecutionEnvironmentId,
            writer.FencingToken,
            writer.ExpiresAt);
    }

    /// <summary>
    /// Pure validation of the request itself, with no I/O. All listed identifiers must be
    /// non-blank, and the attempt number and fencing token must be positive.
    /// </summary>
    private static bool HasRequestShape(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AccountId)
            || string.IsNullOrWhiteSpace(request.RunId)
            || string.IsNullOrWhiteSpace(request.NodeId)
            || string.IsNullOrWhiteSpace(request.AttemptId)
            || request.AttemptNumber <= 0
            || string.IsNullOrWhiteSpace(request.ProjectId)
            || string.IsNullOrWhiteSpace(request.WorkspaceId)
            || string.IsNullOrWhiteSpace(request.TargetId)
            || string.IsNullOrWhiteSpace(request.MachineId)
            || string.IsNullOrWhiteSpace(request.PrincipalId)
            || string.IsNullOrWhiteSpace(request.DefinitionId)
            || string.IsNullOrWhiteSpace(request.InstanceId)
            || string.IsNullOrWhiteSpace(request.VersionId)
            || string.IsNullOrWhiteSpace(request.SourceContentHash)
            || request.WriterFencingToken <= 0L
            || string.IsNullOrWhiteSpace(request.OriginalExecutionOwner)
            || string.IsNullOrWhiteSpace(request.WorkspaceRoot)
            || string.IsNullOrWhiteSpace(request.ExecutionEnvironmentId)
            || string.IsNullOrWhiteSpace(request.OperationKey)
            || string.IsNullOrWhiteSpace(request.PublishedPermissionsJson)
            || string.IsNullOrWhiteSpace(request.PublishedPermissionsDigest)
            || string.IsNullOrWhiteSpace(request.InvocationDigest))
        {
            return false;
        }

        // Arguments are required; there may be at most 256, each non-null and 1 to 16384
        // characters long. The working directory must be ".", the timeout must lie between 1 and
        // 86,400,000 ms, both pin lists must hold exactly one entry, and resources must be present
        // but empty.
        if (request.Arguments is null
            || request.Arguments.Count > MaximumArgumentCount
            || !request.Arguments.All(
                argument => argument is not null
                    && argument.Length > 0
                    && argument.Length <= MaximumArgumentLength)
            || request.Binding is null
            || request.Binding.SourcePins is not { Count: 1 }
            || string.IsNullOrEmpty(request.ToolchainReference.Id)
            || string.IsNullOrEmpty(request.ToolchainReference.Version)
            || string.IsNullOrWhiteSpace(request.LogicalExecutable)
            || request.WorkingDirectoryRelative != "."
            || request.TimeoutMs <= 0
            || request.TimeoutMs > 86_400_000
            || request.SourcePins is not { Count: 1 }
            || request.Resources is not { Count: 0 })
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Recomputes the invocation digest from the arguments with two empty collections and requires
    /// an ordinal match that is also a well-formed digest. A validation exception from the policy
    /// counts as a mismatch.
    /// </summary>
    private static bool HasValidInvocationDigest(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request)
    {
        try
        {
            var computed = ExecutionInputPolicy.ComputeInvocationDigest(
                request.Arguments,
                [],
                []);
            return string.Equals(computed, request.InvocationDigest, StringComparison.Ordinal)
                && ExecutionWorkIdentityPolicy.IsDigest(computed);
        }
        catch (ExecutionInputValidationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The digest is taken over the UTF-8 bytes of the permissions JSON exactly as sent, with no
    /// canonicalisation, so reformatted whitespace yields a different digest and is rejected.
    /// </summary>
    private static bool HasValidPermissionDigest(
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request)
    {
        return ExecutionWorkIdentityPolicy.IsDigest(request.PublishedPermissionsDigest)
            && string.Equals(
                Digest(Encoding.UTF8.GetBytes(request.PublishedPermissionsJson)),
                request.PublishedPermissionsDigest,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires a JSON array with at least one "target.command" permission scoped ordinally to this
    /// target, and no broad permission or wildcard scope. For example, a list that also holds a
    /// scope of "ALL" fails, since "all" is compared ignoring case.
    /// </summary>
    private static bool HasExactPublishedCommandPermission(string permissionsJson, string targetId)
    {
        try
        {
            // JSON nested deeper than 16 levels throws JsonException here, which maps to false.
            using var document = JsonDocument.Parse(
                permissionsJson,
                new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var permissions = WorkflowVNextAgents.ReadPermissions(document.RootElement);
            return permissions.Any(
                    permission => permission.Name == "target.command"
                        && string.Equals(permission.Scope, targetId, StringComparison.Ordinal))
                && !permissions.Any(
                    permission => WorkflowVNextAgents.IsBroadPermission(permission.Name)
                        || permission.Scope == "*"
                        || string.Equals(permission.Scope, "all", StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the run graph's declaration of the node against the request: a job-profile graph, a
    /// single matching node that is a durable target command, and a declared binding and recipe
    /// that reproduce the request's executable, arguments, timeout and toolchain.
    /// </summary>
    private static bool MatchesFirstPathDeclaration(
        string graphJson,
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request)
    {
        try
        {
            using var graph = JsonDocument.Parse(graphJson, new JsonDocumentOptions { MaxDepth = 64 });
            var root = graph.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !HasString(root, "executionProfile", "job")
                || !root.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            // Node ids must be unique for this request: zero or two nodes with the id both fail.
            var candidates = nodes.EnumerateArray()
                .Where(node => node.ValueKind == JsonValueKind.Object
                    && HasString(node, "id", request.NodeId))
                .ToArray();
            if (candidates.Length != 1)
            {
                return false;
            }

            var node = candidates[0];
            // The node must run a command on the requested target with a durable profile. Input
            // bindings must be absent or an empty object, and an input schema, if present, must be
            // the empty schema.
            if (!HasString(node, "kind", "sdk-action")
                || !HasString(node, "operation", "target.command")
                || !HasString(node, "targetId", request.TargetId)
                || !HasDurableProfile(node)
                || HasNonemptyObject(node, "inputBindings")
                || (node.TryGetProperty("inputSchema", out var inputSchema)
                    && !IsEmptyInputSchema(inputSchema)))
            {
                return false;
            }

            // The declaration parser must index a binding for the node that equals the request
            // binding. The binding's single pin must be the same reference as the request's single
            // pin, and the graph interface must declare no inputs or outputs.
            var bindingParse = WorkflowNativeExecutionDeclarationParser.Parse(root);
            if (!bindingParse.IsValid
                || !bindingParse.IsDeclared
                || bindingParse.Index is null
                || !bindingParse.Index.BindingsByNodeId.TryGetValue(request.NodeId, out var indexedBinding)
                || !SameBinding(indexedBinding, request.Binding)
                || request.Binding.SourcePins.Count != 1
                || request.SourcePins is null
                || request.SourcePins.Count != 1
                || !request.Binding.SourcePins.SequenceEqual(
                    request.SourcePins.Select(pin => pin.Reference))
                || !HasEmptyGraphInterface(request.Binding.CanonicalGraphInterfaceContentJson))
            {
                return false;
            }

            // The recipe must repeat the request exactly. Argv is compared element by element and
            // ordinally, so order matters, resources must be absent or an empty array, and the
            // toolchain id and version must match.
            using var recipe = JsonDocument.Parse(
                request.Binding.CanonicalRecipeContentJson,
                new JsonDocumentOptions { MaxDepth = 16 });
            var recipeRoot = recipe.RootElement;
            if (recipeRoot.ValueKind != JsonValueKind.Object
                || !HasString(recipeRoot, "executable", request.LogicalExecutable)
                || !HasString(recipeRoot, "workingDirectory", request.WorkingDirectoryRelative)
                || !recipeRoot.TryGetProperty("timeoutMs", out var timeout)
                || !timeout.TryGetInt32(out var timeoutMs)
                || timeoutMs != request.TimeoutMs
                || !recipeRoot.TryGetProperty("argv", out var argv)
                || argv.ValueKind != JsonValueKind.Array
                || !argv.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String)
                || !argv.EnumerateArray().Select(item => item.GetString()).SequenceEqual(request.Arguments, StringComparer.Ordinal)
                || (recipeRoot.TryGetProperty("resources", out var resources)
                    && (resources.ValueKind != JsonValueKind.Array || resources.GetArrayLength() != 0))
                || !recipeRoot.TryGetProperty("toolchainRef", out var toolchain)
                || !HasString(toolchain, "id", request.ToolchainReference.Id)
                || !HasString(toolchain, "version", request.ToolchainReference.Version))
            {
                return false;
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// At least one of the two profile locations must be present, and every location present must
    /// equal "durable-v1". A top-level "durable-v1" with no config passes, neither location fails,
    /// and a config value of "other" fails even when the top level is correct.
    /// </summary>
    private static bool HasDurableProfile(JsonElement node)
    {
        var declared = false;
        if (node.TryGetProperty("executionProfile", out var topProfile))
        {
            declared = true;
            if (topProfile.ValueKind != JsonValueKind.String
                || topProfile.GetString() != DurableExecutionProfile)
            {
                return false;
            }
        }

        if (node.TryGetProperty("config", out var config)
            && config.ValueKind == JsonValueKind.Object
            && config.TryGetProperty("executionProfile", out var nestedProfile))
        {
            declared = true;
            if (nestedProfile.ValueKind != JsonValueKind.String
                || nestedProfile.GetString() != DurableExecutionProfile)
            {
                return false;
            }
        }

        return declared;
    }

    /// <summary>
    /// Any present value that is not an object counts as non-empty, so "inputBindings": null or an
    /// array rejects the node just as an object with members does.
    /// </summary>
    private static bool HasNonemptyObject(JsonElement parent, string property)
    {
        return parent.TryGetProperty(property, out var value)
            && (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Any());
    }

    /// <summary>
    /// Accepts only the keys type, properties, additionalProperties and required. For example,
    /// {"type":"object","properties":{},"additionalProperties":false} passes; a non-empty required
    /// array or additionalProperties true fails.
    /// </summary>
    private static bool IsEmptyInputSchema(JsonElement schema)
    {
        return schema.ValueKind == JsonValueKind.Object
            && schema.EnumerateObject().All(
                property => property.Name is "type" or "properties" or "additionalProperties" or "required")
            && HasString(schema, "type", "object")
            && schema.TryGetProperty("properties", out var properties)
            && properties.ValueKind == JsonValueKind.Object
            && !properties.EnumerateObject().Any()
            && schema.TryGetProperty("additionalProperties", out var additional)
            && additional.ValueKind == JsonValueKind.False
            && (!schema.TryGetProperty("required", out var required)
                || required.ValueKind == JsonValueKind.Array && required.GetArrayLength() == 0);
    }

    /// <summary>
    /// The interface must hold exactly the inputs and outputs keys, both present, and each must
    /// pass the same empty-schema test used for node input schemas.
    /// </summary>
    private static bool HasEmptyGraphInterface(string canonicalInterfaceJson)
    {
        try
        {
            using var document = JsonDocument.Parse(
                canonicalInterfaceJson,
                new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.EnumerateObject().All(property => property.Name is "inputs" or "outputs")
                && root.TryGetProperty("inputs", out var inputs)
                && IsEmptyInputSchema(inputs)
                && root.TryGetProperty("outputs", out var outputs)
                && IsEmptyInputSchema(outputs);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The target must be an online host in the requested account, environment and machine,
    /// offering the process capability over the daemon-control transport.
    /// </summary>
    private static bool MatchesTarget(
        ExecutionTargetDescriptor target,
        ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request)
    {
        return target.Online
            && target.Kind == "host"
            && target.AccountId == request.AccountId
            && target.TargetId == request.TargetId
            && target.ExecutionEnvironmentId == request.ExecutionEnvironmentId
            && target.MachineId == request.MachineId
            && target.Capabilities.Contains("process")
            && target.TransportProtocol == "daemon-control";
    }

    /// <summary>
    /// Compares every field of two bindings. Pins are compared in order and strings with ordinal
    /// ==, so reordered pins or reformatted canonical JSON count as different.
    /// </summary>
    private static bool SameBinding(
        WorkflowNativeExecutionBinding left,
        WorkflowNativeExecutionBinding right)
    {
        return left.NodeId == right.NodeId
            && left.JobRef == right.JobRef
            && left.StageRef == right.StageRef
            && left.RecipeRef == right.RecipeRef
            && left.InterfaceRef == right.InterfaceRef
            && left.SourcePins.SequenceEqual(right.SourcePins)
            && left.CanonicalRecipeContentJson == right.CanonicalRecipeContentJson
            && left.RecipeContentDigest == right.RecipeContentDigest
            && left.CanonicalGraphInterfaceContentJson == right.CanonicalGraphInterfaceContentJson
            && left.GraphInterfaceContentDigest == right.GraphInterfaceContentDigest;
    }

    /// <summary>
    /// The ValueKind guard makes non-object values return false, since TryGetProperty cannot be
    /// called on them.
    /// </summary>
    private static bool HasString(JsonElement value, string property, string expected)
    {
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(property, out var raw)
            && raw.ValueKind == JsonValueKind.String
            && string.Equals(raw.GetString(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Produces "sha256:" followed by 64 lowercase hex characters, the same form the permissions
    /// digest in the request must carry.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes)
    {
        return "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Exceptions treated as an unreadable or inconsistent store state, which the pipeline turns
    /// into a null result.
    /// </summary>
    private static bool IsUnavailable(Exception exception)
    {
        return exception is InvalidOperationException or JsonException;
    }

    /// <summary>
    /// Value equality over all members is what the before, after and confirmed snapshot comparisons
    /// rely on.
    /// </summary>
    private sealed record CurrentFacts(
        long RunRevision,
        string ExecutionOwner,
        long? RunLeaseExpiresAt,
        string SourceId,
        string SourceContentHash,
        string InstanceId,
        string InstanceLifecycleStatus,
        string AttemptId,
        long AttemptNumber,
        string AttemptState,
        string WorkspaceProjectId,
        string WorkspaceEnvironmentId,
        string WorkspaceRoot,
        string EnvironmentId,
        string MachineId,
        string EnvironmentKind,
        string EnvironmentLifecycleState,
        string EnvironmentHealthStatus,
        string MachinePrincipalId,
        string MachinePrincipalKind,
        DateTimeOffset? MachinePrincipalRevokedAt,
        string WriterEnvironmentId,
        long WriterFence,
        long WriterExpiresAt);
}
