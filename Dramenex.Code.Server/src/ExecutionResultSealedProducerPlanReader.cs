/*
 * Decides whether a finished durable command execution has a sealed producer plan that can serve
 * as evidence, and builds that evidence when it does. Resolve runs a fixed chain of gates: the
 * row's terminal state, the published workflow source, the node binding in the source graph, the
 * required row fields, the plan digest, the plan's shape, identity and field equality, and then
 * the platform and isolation rules. Each helper answers one gate with a bool, and any failed gate
 * ends in null. The class keeps no state, so calls are independent.
 */
namespace Dramenex.Code.Server;

using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Sessions.Isolation;

internal static class ExecutionResultSealedProducerPlanReader
{
    internal static ExecutionResultSealedProducerPlanEvidence? Resolve(
        CellCommandExecution row,
        CellWorkflowVNextRun run,
        WorkflowVNextExecutionSource source,
        WorkflowNativeExecutionBinding staticBinding,
        ValidatedExecutionWorkIdentitySnapshot expected)
    {
        // These checks sit outside the try on purpose: ArgumentNullException derives from
        // ArgumentException, so inside the try the filter would catch it and turn a missing
        // argument into a null result.
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(staticBinding);
        ArgumentNullException.ThrowIfNull(expected);
        try
        {
            // Row, source and binding gates come before the work plan is touched.
            // IsExactPublishedBinding parses the graph JSON, and a malformed graph surfaces here
            // as a JsonException that the filter below maps to null.
            if (!IsSuccessfulTerminalRow(row)
                || !IsExactPublishedSource(run, source)
                || !IsExactPublishedBinding(source, row.TargetId, staticBinding))
            {
                return null;
            }
            var canonical = row.CanonicalWorkPlanJson;
            var expectedDigest = row.CanonicalWorkPlanDigest;
            // Each row field read later must be present. IsKnownTrust allows "trusted" or
            // "untrusted", but a later gate needs the plan to say "untrusted" and the row to match
            // it, so a "trusted" row still ends in null.
            if (string.IsNullOrEmpty(canonical)
                || string.IsNullOrEmpty(expectedDigest)
                || string.IsNullOrEmpty(row.WorkIdentityJson)
                || string.IsNullOrEmpty(row.CanonicalInvocationJson)
                || string.IsNullOrEmpty(row.InvocationDigest)
                || string.IsNullOrEmpty(row.ExecutionResultId)
                || string.IsNullOrEmpty(row.SourceTrust)
                || string.IsNullOrEmpty(row.OriginalExecutionOwner)
                || !IsKnownTrust(row.SourceTrust))
            {
                return null;
            }
            // The digest is recomputed over the UTF-8 bytes of the stored string and compared
            // ordinally. Any change to the stored JSON text, even whitespace or key order, fails
            // this check before anything is deserialized.
            var canonicalBytes = Encoding.UTF8.GetBytes(canonical);
            if (!string.Equals(
                    expectedDigest,
                    ExecutionNativeWorkPlanner.ComputePlanDigest(canonicalBytes),
                    StringComparison.Ordinal))
            {
                return null;
            }
            // Sections checked below are dereferenced without further guards later in this method
            // and in the helpers, so a plan missing any of them is rejected here instead of
            // failing deep inside a comparison.
            var plan = ExecutionNativeWorkPlanner.Deserialize(canonical);
            if (plan.Workflow is null
                || plan.Process is null
                || plan.WorkerRequirements is null
                || plan.AllowedNativeOperations is null
                || plan.AllowedEnvironmentNames is null
                || plan.Outputs is null
                || plan.Workflow.AllowedNativeOperations is null)
            {
                return null;
            }
            var operation = plan.NativeOperationId;
            // Only version 4 plans pass. The plan's operation id must be the execution row's own
            // Id. The process section must carry the same isolation binding as the plan. The
            // pattern binds the row's cleanup pin to cleanupDigest, which is passed into the
            // evidence unchanged.
            if (plan.Version != 4
                || string.IsNullOrWhiteSpace(operation)
                || !string.Equals(operation, row.Id, StringComparison.Ordinal)
                || plan.IsolationBinding is null
                || plan.Process.IsolationBinding != plan.IsolationBinding
                || !string.Equals(plan.SourceTrust, "untrusted", StringComparison.Ordinal)
                || row.AtStartCleanupPinDigest is not { } cleanupDigest
                || !ExecutionWorkIdentityPolicy.IsDigest(cleanupDigest))
            {
                return null;
            }
            // ValidateIdentity turns the plan's identity into the snapshot form. That snapshot
            // must equal the caller's expected identity, and its serialization must equal the
            // row's stored WorkIdentityJson character for character. It must also agree with the
            // binding's recipe, interface, job and stage references and with the plan's toolchain.
            var actual = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
            if (!ExecutionNativeWorkPlanner.SameIdentity(actual, expected)
                || !string.Equals(
                    row.WorkIdentityJson,
                    ExecutionNativeWorkPlanner.SerializeWorkIdentity(actual),
                    StringComparison.Ordinal)
                || !string.Equals(row.ExecutionResultId, actual.ResultId, StringComparison.Ordinal)
                || !string.Equals(row.InvocationDigest, plan.InvocationDigest, StringComparison.Ordinal)
                || !string.Equals(row.SourceTrust, plan.SourceTrust, StringComparison.Ordinal)
                || !string.Equals(row.OriginalExecutionOwner, plan.OriginalExecutionOwner, StringComparison.Ordinal)
                || !string.Equals(plan.SourceKind, source.Kind, StringComparison.Ordinal)
                || !string.Equals(plan.SourceId, source.Id, StringComparison.Ordinal)
                || !string.Equals(
                    plan.SourceContentHash,
                    source.PublishedVersion.ContentHash,
                    StringComparison.Ordinal)
                || !string.Equals(actual.RecipeId, staticBinding.RecipeRef.Id, StringComparison.Ordinal)
                || !string.Equals(actual.RecipeVersion, staticBinding.RecipeRef.Version, StringComparison.Ordinal)
                || !string.Equals(actual.RecipeDigest, staticBinding.RecipeContentDigest, StringComparison.Ordinal)
                || !string.Equals(
                    plan.RecipeContentDigest,
                    staticBinding.RecipeContentDigest,
                    StringComparison.Ordinal)
                || !string.Equals(
                    actual.GraphInterfaceId,
                    staticBinding.InterfaceRef.Id,
                    StringComparison.Ordinal)
                || !string.Equals(
                    actual.GraphInterfaceVersion,
                    staticBinding.InterfaceRef.Version,
                    StringComparison.Ordinal)
                || !string.Equals(
                    actual.GraphInterfaceDigest,
                    staticBinding.GraphInterfaceContentDigest,
                    StringComparison.Ordinal)
                || !string.Equals(
                    plan.GraphInterfaceDigest,
                    staticBinding.GraphInterfaceContentDigest,
                    StringComparison.Ordinal)
                || !string.Equals(actual.JobId, staticBinding.JobRef.Id, StringComparison.Ordinal)
                || !string.Equals(actual.StageId, staticBinding.StageRef.Id, StringComparison.Ordinal)
                || !string.Equals(actual.ToolchainId, plan.ToolchainId, StringComparison.Ordinal)
                || !string.Equals(
                    actual.ToolchainDigest,
                    plan.ToolchainDigest,
                    StringComparison.Ordinal)
                || !PlanWorkflowMatches(row, run, source, actual, plan)
                || !PlanInvocationMatches(row, plan, actual)
                || !IsCanonicalProcess(plan))
            {
                return null;
            }
            // After field equality, the worker platform must be a supported operating system with
            // a plain architecture name, and the version-4 isolation binding must qualify for
            // untrusted work on that system.
            var operatingSystem = plan.WorkerRequirements.OperatingSystem;
            if (!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem)
                || !IsSafeArchitecture(plan.WorkerRequirements.Architecture)
                || !ExecutionNativeIsolationPolicy.IsQualifiedUntrustedV4(
                    plan.Version,
                    plan.IsolationBinding,
                    operatingSystem))
            {
                return null;
            }
            // RequirePlanConfiguration reads the plan's container and resource limits for the
            // binding and OS, and its result goes into the evidence beside the raw limit values it
            // was given.
            var pinnedIsolation = ExecutionNativeIsolationPolicy.RequirePlanConfiguration(
                plan.IsolationBinding,
                operatingSystem,
                plan.ContainerImageDigest,
                plan.ContainerRuntimeId,
                plan.ProcessLimit,
                plan.CpuLimitMillicores,
                plan.ProcessMemoryLimitBytes);
            // Allowed operations are sorted ordinally, so the evidence does not depend on their
            // order in the plan; for example ["run","build"] is stored as ["build","run"]. Outputs
            // are copied into a new array before being wrapped as read-only.
            return new ExecutionResultSealedProducerPlanEvidence(
                actual,
                plan.InvocationDigest,
                plan.SourceTrust,
                plan.Version,
                operation,
                pinnedIsolation,
                plan.ContainerImageDigest,
                plan.ContainerRuntimeId,
                plan.ProcessLimit,
                plan.CpuLimitMillicores,
                plan.ProcessMemoryLimitBytes,
                cleanupDigest,
                operatingSystem,
                plan.WorkerRequirements.Architecture,
                plan.SourceContentHash,
                plan.WriterFencingToken,
                source.Kind,
                source.Id,
                source.DefinitionId,
                source.Instance.Id,
                source.PublishedVersion.Id,
                source.ProjectId,
                source.WorkspaceId,
                staticBinding,
                expectedDigest,
                plan.Workflow.PrincipalId,
                plan.Workflow.ExecutionEnvironmentId,
                plan.Workflow.WorkspaceRoot,
                Array.AsReadOnly(plan.Workflow.AllowedNativeOperations
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray()),
                Array.AsReadOnly(plan.Outputs.ToArray()));
        }
        catch (Exception exception) when (exception is ArgumentException
                                              or InvalidOperationException
                                              or JsonException
                                              or InvalidDataException
                                              or NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>
    /// A row qualifies only as a finished "durable-v1" run in state "succeeded". Its start and
    /// finish times must be positive, with the finish not before the start. It needs exit code 0,
    /// no cancel request, no truncated output, no error code and no session. Every identifier it
    /// carries must be non-blank, and its payload hash must be exactly 64 characters, each accepted
    /// by Uri.IsHexDigit (upper- or lower-case hex).
    /// </summary>
    private static bool IsSuccessfulTerminalRow(CellCommandExecution row)
    {
        return row.ExecutionProfile is "durable-v1"
               && row.State is "succeeded"
               && row.FinishedAt is > 0
               && row.StartedAt is > 0
               && row.FinishedAt >= row.StartedAt
               && row.ExitCode == 0
               && !row.CancelRequested
               && !row.OutputTruncated
               && row.ErrorCode is null
               && row.SessionId is null
               && !string.IsNullOrWhiteSpace(row.AccountId)
               && !string.IsNullOrWhiteSpace(row.Id)
               && !string.IsNullOrWhiteSpace(row.TargetId)
               && !string.IsNullOrWhiteSpace(row.MachineId)
               && !string.IsNullOrWhiteSpace(row.PrincipalId)
               && !string.IsNullOrWhiteSpace(row.IdempotencyKey)
               && row.PayloadHash is { Length: 64 } payloadHash
               && payloadHash.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// The source must be the immutable published version the run was started from. Its instance
    /// must be active, must point at that same version, and must share the run's account, project
    /// and workspace. The version's content hash must be 64 hex characters.
    /// </summary>
    private static bool IsExactPublishedSource(
        CellWorkflowVNextRun run,
        WorkflowVNextExecutionSource source)
    {
        if (source.Kind is not "published-version"
            || source.PublishedVersion is not { Immutable: true } published
            || source.Instance is not { LifecycleStatus: "active" } instance
            || run.ExecutionSourceKind != "published-version"
            || run.ExecutionSourceId != published.Id
            || run.VersionId != published.Id
            || run.InstanceId != instance.Id
            || instance.VersionId != published.Id
            || source.Id != published.Id
            || source.DefinitionId != published.DefinitionId
            || source.ProjectId != published.ProjectId
            || source.WorkspaceId != published.WorkspaceId
            || published.AccountId != run.AccountId
            || published.ProjectId != run.ProjectId
            || published.WorkspaceId != run.WorkspaceId
            || instance.AccountId != run.AccountId
            || instance.ProjectId != run.ProjectId
            || instance.WorkspaceId != run.WorkspaceId
            || instance.DefinitionId != published.DefinitionId
            || published.ContentHash.Length != 64
            || !published.ContentHash.All(Uri.IsHexDigit))
        {
            return false;
        }

        // Schema and graph JSON are compared as exact strings rather than as parsed JSON. A null
        // PermissionsJson on the published version is treated as "[]", so a source carrying "[]"
        // matches it.
        return source.GraphJson == published.GraphJson
               && source.RuntimeJson == published.RuntimeJson
               && source.PermissionsJson == (published.PermissionsJson ?? "[]")
               && source.InstanceInputSchemaJson == published.InstanceInputSchemaJson
               && source.RunInputSchemaJson == published.RunInputSchemaJson
               && source.OutputSchemaJson == published.OutputSchemaJson
               && source.StateSchemaJson == published.StateSchemaJson;
    }

    /// <summary>
    /// Re-derives the node's binding from the source graph and requires it to match the expected
    /// binding field for field. The node must also be a static durable command node for this
    /// target, and each job, stage, recipe and interface it references must exist in the graph
    /// index. The stage's own references and source pins must agree with the binding, and the job
    /// must list the stage.
    /// </summary>
    private static bool IsExactPublishedBinding(
        WorkflowVNextExecutionSource source,
        string targetId,
        WorkflowNativeExecutionBinding expectedBinding)
    {
        // MaxDepth 64 caps nesting; a deeper graph makes Parse throw JsonException, which Resolve
        // maps to null. The document is disposed at the end of this method, so RootElement is only
        // used within it.
        using var document = JsonDocument.Parse(
            source.GraphJson,
            new JsonDocumentOptions
            {
                MaxDepth = 64,
            });
        var parseResult = WorkflowNativeExecutionDeclarationParser.Parse(document.RootElement);
        if (!parseResult.IsValid
            || !parseResult.IsDeclared
            || parseResult.Index is not { } index
            || !index.BindingsByNodeId.TryGetValue(expectedBinding.NodeId, out var actualBinding)
            || !SameBinding(expectedBinding, actualBinding)
            || !ExecutionNativePublishedWorkPlanQualificationAuthority.IsStaticDurableCommandNode(
                document.RootElement,
                expectedBinding.NodeId,
                targetId)
            || !index.Jobs.TryGetValue(actualBinding.JobRef, out var job)
            || !index.Stages.TryGetValue(actualBinding.StageRef, out var stage)
            || !index.Recipes.TryGetValue(actualBinding.RecipeRef, out _)
            || !index.GraphInterfaces.TryGetValue(actualBinding.InterfaceRef, out _)
            || stage.JobRef != actualBinding.JobRef
            || stage.RecipeRef != actualBinding.RecipeRef
            || stage.InterfaceRef != actualBinding.InterfaceRef
            || !stage.SourcePins.SequenceEqual(actualBinding.SourcePins)
            || !job.StageRefs.Contains(actualBinding.StageRef))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Cross-checks the plan's workflow section, the validated identity, the row and the run
    /// against one another, so none of them alone can change the account, run, node, attempt,
    /// operation key, worker or scope. DraftSourceId must be null, which keeps plans from draft
    /// sources out. The writer fencing token must be positive and the same in the workflow section
    /// and the plan. Allowed operations must match in the same order, compared ordinally, before
    /// Resolve sorts them for the evidence.
    /// </summary>
    private static bool PlanWorkflowMatches(
        CellCommandExecution row,
        CellWorkflowVNextRun run,
        WorkflowVNextExecutionSource source,
        ValidatedExecutionWorkIdentitySnapshot identity,
        ExecutionNativeWorkPlanDocument plan)
    {
        var workflow = plan.Workflow;
        return row.AccountId == run.AccountId
               && identity.AccountId == row.AccountId
               && identity.RunId == run.Id
               && identity.NodeId == workflow.NodeId
               && identity.AttemptId == workflow.AttemptId
               && identity.AttemptNumber == workflow.AttemptNumber
               && identity.OperationKey == row.IdempotencyKey
               && workflow.OperationKey == row.IdempotencyKey
               && identity.WorkerTargetId == row.TargetId
               && identity.WorkerMachineId == row.MachineId
               && workflow.PrincipalId == row.PrincipalId
               && workflow.DefinitionId == source.DefinitionId
               && workflow.InstanceId == run.InstanceId
               && workflow.VersionId == run.VersionId
               && workflow.DraftSourceId is null
               && workflow.ProjectId == run.ProjectId
               && workflow.WorkspaceId == run.WorkspaceId
               && workflow.ExecutionEnvironmentId.Length > 0
               && workflow.NodeId == identity.NodeId
               && workflow.AttemptId == identity.AttemptId
               && workflow.AttemptNumber == identity.AttemptNumber
               && workflow.OriginalExecutionOwner == row.OriginalExecutionOwner
               && workflow.WriterFencingToken > 0
               && workflow.WriterFencingToken == plan.WriterFencingToken
               && workflow.AllowedNativeOperations is not null
               && plan.AllowedNativeOperations is not null
               && workflow.AllowedNativeOperations.SequenceEqual(
                   plan.AllowedNativeOperations,
                   StringComparer.Ordinal)
               && plan.WriterFencingToken > 0;
    }

    /// <summary>
    /// Checks that the recorded invocation reproduces this exact row. It rebuilds the process
    /// descriptor and the submit payload from the row's fields and the snapshot's arguments, then
    /// requires both the recomputed payload hash and the descriptor's hash to equal
    /// row.PayloadHash. The invocation binding serialized from those values must then equal the
    /// row's stored CanonicalInvocationJson.
    /// </summary>
    private static bool PlanInvocationMatches(
        CellCommandExecution row,
        ExecutionNativeWorkPlanDocument plan,
        ValidatedExecutionWorkIdentitySnapshot identity)
    {
        // The snapshot is read against the plan's allowed environment names, held in an ordinal
        // set, so names differ by case.
        var invocation = ExecutionInvocationSnapshot.Deserialize(
            plan.InvocationSnapshotJson,
            new HashSet<string>(plan.AllowedEnvironmentNames, StringComparer.Ordinal));
        if (!ExecutionNativeWorkPlanner.SameIdentity(invocation.Identity, identity)
            || invocation.InvocationDigest != plan.InvocationDigest
            || invocation.Arguments is null
            || plan.Process is null
            || plan.Process.ToolchainDirectories is null
            || plan.Process.LogicalExecutable is null
            || plan.Process.TimeoutMs != row.TimeoutMs)
        {
            return false;
        }
        var expectedProcess = ExecutionNativeWorkPlanner.ToProcessDescriptor(
            plan,
            invocation,
            row.PayloadHash);
        var payload = new DurableExecutionSubmit(
            row.AccountId,
            row.MachineId,
            row.TargetId,
            row.IdempotencyKey,
            row.Command,
            row.Cwd,
            row.TimeoutMs,
            row.SessionId,
            row.PrincipalId,
            invocation.Arguments,
            null,
            row.Id,
            row.ExecutionProfile);
        var payloadHash = DurableExecutionStore.HashPayload(payload);
        if (payloadHash != row.PayloadHash
            || expectedProcess.PayloadHash != row.PayloadHash)
        {
            return false;
        }
        var expectedBinding = ExecutionNativeWorkPlanner.SerializeInvocationBinding(
            invocation,
            expectedProcess);
        return string.Equals(row.CanonicalInvocationJson, expectedBinding, StringComparison.Ordinal);
    }

    /// <summary>
    /// All paths must be canonical absolute paths for the worker's operating system. The working
    /// directory must lie within the workspace root. At least one toolchain directory is required,
    /// and the executable must lie within one of them. For example, an executable under the
    /// workspace but outside every toolchain directory fails.
    /// </summary>
    private static bool IsCanonicalProcess(ExecutionNativeWorkPlanDocument plan)
    {
        var operatingSystem = plan.WorkerRequirements.OperatingSystem;
        if (operatingSystem is null
            || !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem)
            || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
                plan.Workflow.WorkspaceRoot,
                operatingSystem)
            || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(plan.Process.Executable, operatingSystem)
            || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
                plan.Process.WorkingDirectory,
                operatingSystem)
            || !ExecutionNativeRemotePaths.IsWithin(
                plan.Process.WorkingDirectory,
                plan.Workflow.WorkspaceRoot,
                operatingSystem)
            || plan.Process.ToolchainDirectories is not { Length: > 0 }
            || plan.Process.ToolchainDirectories.Any(directory =>
                !ExecutionNativeRemotePaths.IsCanonicalAbsolute(directory, operatingSystem))
            || !ExecutionNativeRemotePaths.IsWithinAny(
                plan.Process.Executable,
                plan.Process.ToolchainDirectories,
                operatingSystem))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares every binding field, including canonical recipe and interface JSON and their
    /// digests; SequenceEqual makes source pin order significant.
    /// </summary>
    private static bool SameBinding(WorkflowNativeExecutionBinding left, WorkflowNativeExecutionBinding right)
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

    private static bool IsKnownTrust(string value) => value is "trusted" or "untrusted";

    /// <summary>
    /// Accepts only non-blank names of at most 128 characters made of ASCII letters, digits, '-',
    /// '.' or '_'. For example "x86_64" passes, while "arm 64" fails on the space.
    /// </summary>
    private static bool IsSafeArchitecture(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 128
        && value.All(character => char.IsAsciiLetterOrDigit(character)
                                  || character is '-' or '.' or '_');
}
