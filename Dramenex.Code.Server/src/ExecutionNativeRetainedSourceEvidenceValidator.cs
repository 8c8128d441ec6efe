/*
 * Validates, against the database, the evidence that a native work plan's source was prepared from
 * a published workflow version, and returns that evidence as a record. ResolveAsync checks in a
 * fixed order: the plan's identity fields, the command and attempt rows and whether the attempt
 * still holds writer authority, the source preparation receipt and its digest, the published
 * version and its graph declaration, the expected scope, and finally the source repository and
 * closure rows. Each failed check throws ExecutionNativeReplayBlockedException, and the reason it
 * carries tells which stage failed. The private helpers return false instead of throwing, and they
 * parse JSON with fixed depth limits. Receipts are hashed through the shared ReceiptJson options,
 * so digests depend on those settings.
 */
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
/// Validated evidence returned by ResolveAsync. Scope is the expected scope, which the checks have
/// shown equal to the receipt's scope. The credential version, URL, tree and closure digests and
/// fencing token are copied from the receipt.
/// </summary>
internal sealed record ExecutionNativeRetainedSourceEvidence(
    ExecutionNativeSourcePreparationScope Scope,
    ExecutionNativeSourcePreparationReceipt Receipt,
    string ReceiptDigest,
    long ValidatedAtUnixMilliseconds,
    int MachineCredentialVersion,
    string RepositoryUrl,
    string PinnedTreeDigest,
    string SourceClosureDigest,
    long WriterFencingToken);

/// <summary>
/// Every rejection in ResolveAsync is an ExecutionNativeReplayBlockedException. The helpers here
/// return false on bad input rather than throwing.
/// </summary>
internal static class ExecutionNativeRetainedSourceEvidenceValidator
{
    /// <summary>
    /// Succeeds only when every stored row and the receipt agree with the plan, checked against
    /// nowUnixMilliseconds. purpose is accepted but not read in the body shown here.
    /// </summary>
    internal static async Task<ExecutionNativeRetainedSourceEvidence> ResolveAsync(
        CellDbContext context,
        ExecutionNativeWorkPlanDocument plan,
        ExecutionNativeWorkPlanUse purpose,
        long nowUnixMilliseconds,
        CancellationToken cancellationToken = default)
    {
        var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
        var workflow = plan.Workflow;
        // The plan must bind the owner to the attempt id, the fencing token to the attempt number
        // and the lease deadline to the identity's deadline, which must also equal its expiry. Any
        // difference means the stored plan is not self-consistent.
        if (plan.OriginalExecutionOwner != identity.AttemptId || plan.WriterFencingToken != identity.AttemptNumber ||
            plan.LeaseOrHeartbeatDeadlineUnixMs != identity.LeaseDeadlineUnixMs ||
            identity.ExpiresAtUnixMs != identity.LeaseDeadlineUnixMs)
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.InvalidStoredDocument); }
        // The command row is keyed by target as well as account, run, node and attempt.
        // SingleOrDefaultAsync throws if more than one row matches.
        var command = await context.CellCommandExecutions
            .SingleOrDefaultAsync(row => row.AccountId == identity.AccountId && row.ExecutionId == identity.RunId &&
                row.NodeId == identity.NodeId && row.AttemptId == identity.AttemptId && row.TargetId == identity.WorkerTargetId,
                cancellationToken).ConfigureAwait(false);
        var attempt = await context.Set<CellWorkflowVNextNodeAttempt>()
            .SingleOrDefaultAsync(row => row.AccountId == identity.AccountId && row.ExecutionId == identity.RunId &&
                row.NodeId == identity.NodeId && row.AttemptId == identity.AttemptId,
                cancellationToken).ConfigureAwait(false);
        var assignmentJson = command?.AssignmentSnapshotJson;
        var request = attempt?.AssignmentJson;
        // Both rows must exist and carry the same assignment JSON, compared ordinally, so a single
        // differing byte or whitespace change blocks replay.
        if (command == null || attempt == null || !string.Equals(request, assignmentJson, StringComparison.Ordinal))
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.InvalidStoredDocument); }
        // Reads the newest attempt for the node: highest attempt number, then latest AssignedAt,
        // then lowest AttemptId as a tie-break. The resolved attempt must be that row.
        var latest = await context.Set<CellWorkflowVNextNodeAttempt>().AsNoTracking()
            .Where(row => row.AccountId == identity.AccountId && row.ExecutionId == identity.RunId && row.NodeId == identity.NodeId)
            .OrderByDescending(row => row.AttemptNumber).ThenByDescending(row => row.AssignedAt)
            .ThenBy(row => row.AttemptId).Select(row => new { row.AttemptId, row.AttemptNumber })
            .Take(1).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Authority is lost if the admission check fails or the command has ended as cancelled,
        // superseded, preempted or expired. That check covers status, lease, digest of the
        // assignment and whether this attempt is the latest. Status is stored as a byte, hence the
        // casts.
        if (!ExecutionNativeAttemptFactAdmission.MatchesLatest(
                attempt.Status, attempt.AttemptNumber, attempt.LeaseExpiresAt, attempt.ResourceLeases,
                assignmentJson, request, identity.AttemptId, identity.AttemptNumber,
                identity.LeaseDeadlineUnixMs, Digest(Encoding.UTF8.GetBytes(assignmentJson!)),
                latest.Length == 1 && latest[0].AttemptId == identity.AttemptId &&
                latest[0].AttemptNumber == identity.AttemptNumber, nowUnixMilliseconds) ||
            command.Status is (byte)CellCommandExecutionStatus.Cancelled or
                (byte)CellCommandExecutionStatus.Superseded or
                (byte)CellCommandExecutionStatus.Preempted or
                (byte)CellCommandExecutionStatus.ExpiredLease)
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.WriterAuthorityLost); }
        // The receipt comes from the plan itself, so its digest is what ties it to a stored proof.
        var receipt = plan.Toolchain.SourcePreparationReceipt;
        var receiptDigest = plan.Toolchain.SourcePreparationReceiptDigest;
        // The receipt is re-serialized with ReceiptJson and hashed. The result must equal the
        // stored digest exactly, and Digest always emits lowercase hex.
        if (receipt == null || string.IsNullOrWhiteSpace(receiptDigest) ||
            !MatchesReceiptToPlan(receipt, plan, identity) ||
            !Digest(JsonSerializer.SerializeToUtf8Bytes(receipt, ReceiptJson)).Equals(receiptDigest, StringComparison.Ordinal))
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.ToolchainProofMismatch); }
        var scope = receipt.Scope;
        var versionId = workflow.VersionId;
        // The published version is looked up by account, definition, instance and version id.
        // Every field checked below must then match the plan's workflow and identity.
        var version = await context.Set<CellWorkflowVNextPublishedVersion>()
            .SingleOrDefaultAsync(row => row.AccountId == identity.AccountId && row.DefinitionId == workflow.DefinitionId &&
                row.InstanceId == workflow.InstanceId && row.VersionId == versionId, cancellationToken).ConfigureAwait(false);
        // ContentHash must equal the identity's recipe digest. The graph JSON must also pass the
        // declaration check against the receipt's scope.
        if (version == null || version.PrincipalId != workflow.PrincipalId ||
            version.ProjectId != workflow.ProjectId || version.WorkspaceId != workflow.WorkspaceId ||
            version.SourceHash != plan.SourceContentHash || version.ContentHash != identity.RecipeDigest ||
            version.ExecutionEnvironmentId != workflow.ExecutionEnvironmentId ||
            version.WorkflowExecutionId != identity.RunId ||
            version.WorkflowExecutionNodeId != identity.NodeId || !MatchesCurrentDeclaration(version.WorkflowGraphJson, scope, plan, identity))
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.InvalidStoredDocument); }
        // The canonical payload must be present, typed application/json, and hash to ContentHash.
        // Any occurrence of the text "draftSourceId" in the graph JSON rejects it, including
        // inside a value.
        if (version.CanonicalContentPayload == null || version.CanonicalContentMimeType != "application/json" ||
            Digest(version.CanonicalContentPayload) != version.ContentHash ||
            version.WorkflowGraphJson.Contains("draftSourceId", StringComparison.Ordinal))
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.InvalidStoredDocument); }
        // Rebuilds the scope the receipt should carry from the plan and identity, with the working
        // directory fixed to ".".
        var expectedScope = new ExecutionNativeSourcePreparationScope(
            identity.AccountId,
            identity.RunId,
            identity.NodeId,
            identity.AttemptId,
            identity.AttemptNumber,
            workflow.ProjectId,
            workflow.WorkspaceId,
            identity.WorkerTargetId,
            identity.WorkerMachineId,
            workflow.ExecutionEnvironmentId,
            workflow.PrincipalId,
            workflow.DefinitionId,
            workflow.InstanceId,
            workflow.VersionId,
            plan.SourceContentHash,
            plan.WriterFencingToken,
            plan.OriginalExecutionOwner,
            identity.OperationKey,
            workflow.DeclaredWorkspaceRoot,
            plan.Process.LogicalExecutable,
            plan.Process.TimeoutMs,
            plan.InvocationDigest,
            identity.ToolchainId,
            plan.Toolchain.VersionId,
            ".");
        // The receipt's scope must be of the published-version kind and compare equal to the
        // rebuilt scope.
        if (scope == null || scope.Kind != ExecutionNativeRetainedSourceKindValues.PublishedVersion ||
            !scope.Equals(expectedScope))
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.ToolchainProofMismatch); }
        // The repository row is found by the account and repository id from the receipt's scope.
        // It is read without tracking.
        var repository = await context.Set<CellExecutionSourceRepository>().AsNoTracking().SingleOrDefaultAsync(row =>
            row.AccountId == receipt.Scope.AccountId && row.RepositoryId == receipt.Scope.RepositoryId,
            cancellationToken).ConfigureAwait(false);
        if (repository == null)
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.ScopeMismatch); }
        // URL, active credential version, closure and tree digests must match the repository row.
        // The repository's minimum rebind token and rebind owner must equal the receipt's fencing
        // token and owner.
        if (!string.Equals(receipt.RepositoryUrl, repository.RuntimeRepositoryUrl, StringComparison.Ordinal) ||
            receipt.MachineCredentialVersion != repository.ActiveMachineCredentialVersion ||
            receipt.SourceClosureDigest != repository.ClosureDigest ||
            receipt.PinnedTreeDigest != repository.PinnedTreeDigest ||
            repository.MinimumRebindFencingToken != receipt.Scope.WriterFencingToken ||
            !string.Equals(repository.RebindOwnerId, receipt.Scope.OriginalExecutionOwner, StringComparison.Ordinal))
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.ScopeMismatch); }
        // The closure row may be null here; VerifyRepositoryRows receives it as found.
        var closure = await context.Set<CellExecutionSourceClosure>().AsNoTracking().SingleOrDefaultAsync(row =>
            row.AccountId == receipt.Scope.AccountId && row.ClosureDigest == repository.ClosureDigest, cancellationToken).ConfigureAwait(false);
        // The repository must also use the managed-file backend, be verified, and have no
        // fail-closed reason. Its pinned tree digest must equal its closure digest, so by the
        // checks above the receipt's two digests are equal too.
        if (!ExecutionNativeRetainedSourceMaterializer.VerifyRepositoryRows(repository, closure) ||
            repository.Backend != "managed-file" || repository.VerificationStatus != "verified" ||
            repository.FailClosedReason != null || repository.PinnedTreeDigest != repository.ClosureDigest)
        { throw new ExecutionNativeReplayBlockedException(ExecutionNativeReplayBlockingReason.InvalidStoredDocument); }
        return new ExecutionNativeRetainedSourceEvidence(expectedScope, receipt, receiptDigest, receipt.ValidatedAtUnixMilliseconds,
            receipt.MachineCredentialVersion, receipt.RepositoryUrl, receipt.PinnedTreeDigest, receipt.SourceClosureDigest,
            receipt.Scope.WriterFencingToken);
    }

    /// <summary>
    /// Returns true only if the scope matches the plan field by field. The plan must be version 4,
    /// have a native operation id, and not come from a draft source. An ArgumentException from
    /// identity validation becomes false.
    /// </summary>
    internal static bool MatchesScopeToPlan(
        ExecutionNativeWorkPlanDocument plan,
        ExecutionNativeSourcePreparationScope scope)
    {
        if (plan.Version != 4 || plan.NativeOperationId == null || plan.Workflow.DraftSourceId != null)
        { return false; }
        try
        {
            var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
            var workflow = plan.Workflow;
            return scope.AccountId == identity.AccountId &&
                scope.RunId == identity.RunId &&
                scope.NodeId == identity.NodeId &&
                scope.AttemptId == identity.AttemptId &&
                scope.AttemptNumber == identity.AttemptNumber &&
                scope.ProjectId == workflow.ProjectId &&
                scope.WorkspaceId == workflow.WorkspaceId &&
                scope.TargetId == identity.WorkerTargetId &&
                scope.MachineId == identity.WorkerMachineId &&
                scope.ExecutionEnvironmentId == workflow.ExecutionEnvironmentId &&
                workflow.ExecutionEnvironmentId == identity.WorkerTargetId &&
                scope.PrincipalId == workflow.PrincipalId &&
                scope.DefinitionId == workflow.DefinitionId &&
                scope.InstanceId == workflow.InstanceId &&
                scope.VersionId == workflow.VersionId &&
                scope.SourceContentHash == plan.SourceContentHash &&
                scope.WriterFencingToken == plan.WriterFencingToken &&
                scope.OriginalExecutionOwner == plan.OriginalExecutionOwner &&
                scope.OperationKey == identity.OperationKey &&
                scope.DeclaredWorkspaceRoot == workflow.DeclaredWorkspaceRoot &&
                scope.LogicalExecutable == plan.Process.LogicalExecutable &&
                scope.TimeoutMs == plan.Process.TimeoutMs &&
                scope.InvocationDigest == plan.InvocationDigest &&
                scope.ToolchainId == plan.ToolchainId &&
                plan.ToolchainId == identity.ToolchainId &&
                scope.WorkingDirectoryRelative == "." &&
                plan.SourceKind == "published-version" &&
                plan.SourceId == workflow.VersionId &&
                plan.Workflow.OriginalExecutionOwner == plan.OriginalExecutionOwner &&
                plan.Workflow.WriterFencingToken == plan.WriterFencingToken;
        }
        catch (ArgumentException)
        { return false; }
    }

    /// <summary>
    /// Returns the receipt's scope only if the JSON is canonical. Input must be 1 to 131072 UTF-8
    /// bytes. Re-serializing the parsed receipt must reproduce the string exactly, so reordered
    /// properties or extra whitespace give null. Unknown properties throw under ReceiptJson and
    /// also give null.
    /// </summary>
    private static ExecutionNativeSourcePreparationScope? ReadCanonicalScope(string json)
    {
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            if (bytes.Length > 131072 || bytes.Length == 0)
            { return null; }
            var receipt = JsonSerializer.Deserialize<ExecutionNativeSourcePreparationReceipt>(bytes, ReceiptJson);
            return receipt?.Scope == null || !string.Equals(
                JsonSerializer.Serialize(receipt, ReceiptJson), json, StringComparison.Ordinal)
                ? null
                : receipt.Scope;
        }
        catch (JsonException)
        { return null; }
    }

    /// <summary>
    /// Parses the published graph (depth 64) and resolves this node's binding. The binding's job,
    /// stage, recipe and interface references must all resolve and agree with each other and with
    /// the identity and plan. Parse or lookup failures of the three caught kinds give false.
    /// </summary>
    private static bool MatchesCurrentDeclaration(
        string graphJson,
        ExecutionNativeSourcePreparationScope scope,
        ExecutionNativeWorkPlanDocument plan,
        ValidatedExecutionWorkIdentitySnapshot identity)
    {
        try
        {
            var workflow = plan.Workflow;
            using var document = JsonDocument.Parse(graphJson, new JsonDocumentOptions { MaxDepth = 64 });
            var parsed = WorkflowNativeExecutionDeclarationParser.Parse(document.RootElement);
            if (!parsed.IsValid || !parsed.IsDeclared || parsed.Index is not { } index ||
                !ExecutionNativePublishedWorkPlanQualificationAuthority.IsStaticDurableCommandNode(
                    document.RootElement,
                    workflow.NodeId,
                    identity.WorkerTargetId) ||
                !index.BindingsByNodeId.TryGetValue(workflow.NodeId, out var binding) ||
                binding.SourcePins is not { Count: 1 } || !index.SourcePins.TryGetValue(
                    binding.SourcePins[0], out var pin) ||
                !index.Jobs.TryGetValue(binding.JobRef, out var job) ||
                !index.Stages.TryGetValue(binding.StageRef, out var stage) ||
                !index.Recipes.TryGetValue(binding.RecipeRef, out var recipe) ||
                !index.GraphInterfaces.TryGetValue(binding.InterfaceRef, out var graphInterface) ||
                binding.JobRef.Id != identity.JobId || binding.StageRef.Id != identity.StageId ||
                binding.RecipeRef.Id != identity.RecipeId ||
                binding.RecipeRef.Version != identity.RecipeVersion ||
                binding.InterfaceRef.Id != identity.GraphInterfaceId ||
                binding.InterfaceRef.Version != identity.GraphInterfaceVersion ||
                job.Reference != binding.JobRef || !job.StageRefs.Contains(binding.StageRef) ||
                stage.Reference != binding.StageRef || stage.JobRef != binding.JobRef ||
                stage.RecipeRef != binding.RecipeRef || stage.InterfaceRef != binding.InterfaceRef ||
                recipe.Reference != binding.RecipeRef || graphInterface.Reference != binding.InterfaceRef ||
                binding.RecipeContentDigest != identity.RecipeDigest ||
                binding.RecipeContentDigest != plan.RecipeContentDigest ||
                binding.GraphInterfaceContentDigest != identity.GraphInterfaceDigest ||
                binding.GraphInterfaceContentDigest != plan.GraphInterfaceDigest ||
                pin.Reference != binding.SourcePins[0] ||
                pin.Reference.RepositoryId != scope.RepositoryId ||
                pin.Reference.CommitSha.ToLowerInvariant() != scope.CommitSha ||
                pin.SubmodulePolicy != "deny" || pin.LfsPolicy != "deny")
            { return false; }
            return MatchesRecipeReferences(index, binding, recipe, scope, identity, plan);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException)
        { return false; }
    }

    /// <summary>
    /// Checks the recipe's canonical content against the scope and plan. The content must be a JSON
    /// object (depth 16) with toolchainRef id and version, executable, workingDirectory, an Int32
    /// timeoutMs and an argv array.
    /// </summary>
    private static bool MatchesRecipeReferences(
        WorkflowNativeExecutionDeclarationIndex index,
        WorkflowNativeExecutionBinding binding,
        WorkflowNativeExecutionRecipe recipe,
        ExecutionNativeSourcePreparationScope scope,
        ValidatedExecutionWorkIdentitySnapshot identity,
        ExecutionNativeWorkPlanDocument plan)
    {
        try
        {
            using var content = JsonDocument.Parse(recipe.CanonicalContentJson, new JsonDocumentOptions { MaxDepth = 16 });
            var root = content.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("toolchainRef", out var toolchain) ||
                !TryString(toolchain, "id", out var toolchainId) ||
                !TryString(toolchain, "version", out var toolchainVersion) ||
                !root.TryGetProperty("executable", out var executable) ||
                executable.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("workingDirectory", out var workingDirectory) ||
                workingDirectory.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("timeoutMs", out var timeout) ||
                !timeout.TryGetInt32(out var timeoutMs) || !root.TryGetProperty("argv", out var argv) ||
                argv.ValueKind != JsonValueKind.Array) { return false; }
            // Each argv element becomes its string or null. A single non-string element, such as
            // the number 3, rejects the whole recipe.
            var argument = argv.EnumerateArray().Select(value =>
                value.ValueKind == JsonValueKind.String ? value.GetString() : null).ToArray();
            if (argument.Any(value => value == null)) { return false; }
            // The digest is computed from argv alone, with no parameters or environment entries.
            // It must equal both the scope's and the plan's invocation digest.
            var invocationDigest = ExecutionInputPolicy.ComputeInvocationDigest(
                argument.Select(value => value!).ToArray(),
                Array.Empty<ExecutionParameter>(),
                Array.Empty<ExecutionEnvironmentEntry>());
            return toolchainId == scope.ToolchainId && toolchainVersion == scope.ToolchainVersion &&
                executable.GetString() == scope.LogicalExecutable &&
                workingDirectory.GetString() == scope.WorkingDirectoryRelative &&
                timeoutMs == scope.TimeoutMs && timeoutMs == plan.Process.TimeoutMs &&
                invocationDigest == scope.InvocationDigest && invocationDigest == plan.InvocationDigest &&
                Digest(Encoding.UTF8.GetBytes(recipe.CanonicalContentJson)) == identity.RecipeDigest &&
                recipe.ContentDigest == identity.RecipeDigest &&
                index.Recipes.TryGetValue(binding.RecipeRef, out var exact) && exact == recipe;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException)
        { return false; }
    }

    /// <summary>
    /// Compares the receipt's toolchain proof and paths with the plan's worker requirements and
    /// process. The operating system must be supported and identical across requirements, scope and
    /// proof.
    /// </summary>
    private static bool MatchesReceiptToPlan(
        ExecutionNativeSourcePreparationReceipt receipt,
        ExecutionNativeWorkPlanDocument plan,
        ValidatedExecutionWorkIdentitySnapshot identity)
    {
        var proof = receipt.Toolchain;
        var requirements = plan.WorkerRequirements;
        var operatingSystem = requirements?.OperatingSystem;
        if (requirements == null || operatingSystem == null ||
            !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem) ||
            receipt.Scope == null || receipt.Scope.TargetOperatingSystem != operatingSystem ||
            proof == null || proof.OperatingSystem != operatingSystem)
        { return false; }
        // Both trust values must be exactly "untrusted". The source root must equal the plan's
        // workspace root and the process working directory. Both roots must be canonical absolute
        // paths related by IsWithin for that operating system.
        return receipt.SourceTrust == "untrusted" && plan.SourceTrust == receipt.SourceTrust &&
            receipt.SourceRoot == plan.Workflow.WorkspaceRoot &&
            ExecutionNativeRemotePaths.IsCanonicalAbsolute(receipt.SourceRoot, operatingSystem) &&
            ExecutionNativeRemotePaths.IsCanonicalAbsolute(receipt.MaterializedWorkspaceRoot, operatingSystem) &&
            ExecutionNativeRemotePaths.IsWithin(receipt.SourceRoot, receipt.MaterializedWorkspaceRoot, operatingSystem) &&
            plan.Process.WorkingDirectory == receipt.SourceRoot &&
            proof.Id == receipt.Scope.ToolchainId && proof.Version == receipt.Scope.ToolchainVersion &&
            proof.LogicalExecutable == receipt.Scope.LogicalExecutable &&
            proof.ExpectedContentDigest == plan.ToolchainDigest &&
            proof.MeasuredContentDigest == plan.ToolchainDigest &&
            proof.ExpectedContentDigest == identity.ToolchainDigest &&
            proof.Executable == plan.Process.Executable &&
            plan.Process.ToolchainDirectories.Length == 1 &&
            plan.Process.ToolchainDirectories[0] == proof.ToolchainDirectory &&
            requirements.OperatingSystem == proof.OperatingSystem &&
            requirements.Architecture == proof.Architecture &&
            requirements.ToolchainDigest == proof.InventoryDigest &&
            requirements.Capabilities.Contains("process") &&
            ExecutionWorkIdentityPolicy.IsDigest(proof.InventoryDigest) &&
            ExecutionWorkIdentityPolicy.IsDigest(receipt.PinnedTreeDigest) &&
            ExecutionWorkIdentityPolicy.IsDigest(receipt.SourceClosureDigest) &&
            receipt.TreeSha40.Length == 40;
    }

    /// <summary>
    /// On false, value is left as the empty string. Whitespace-only strings count as missing.
    /// </summary>
    private static bool TryString(JsonElement parent, string property, out string value)
    {
        value = string.Empty;
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(property, out var child) ||
            child.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(child.GetString()))
        { return false; }
        value = child.GetString()!;
        return true;
    }

    /// <summary>
    /// Produces "sha256:" followed by 64 lowercase hex characters, 71 characters in all.
    /// Comparisons against stored digests are case-sensitive, so stored values must use the same
    /// form.
    /// </summary>
    private static string Digest(ReadOnlySpan<byte> bytes)
        => "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Web defaults give camelCase names, but matching is case-sensitive and unknown members throw
    /// JsonException. Receipt digests are computed through these options, so changing them changes
    /// every digest.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJson = new(JsonSerializerDefaults.Web)
    { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
      MaxDepth = 24 };
}
