/*
 * Decides whether one node of a published, immutable workflow version may run as native execution
 * work. If it may, it builds an ExecutionNativeWorkPlanQualification; if not, it returns null. The
 * five public entry points differ only in which runtime-evidence lookup they request, and all of
 * them run through ResolveQualifiedAsync. That method checks the request against the stored
 * version and the published source, then re-parses the graph and the declared recipe and interface
 * JSON and recomputes content and invocation digests. Next it asks the runtime-evidence authority
 * for evidence, copies that evidence into bounded collections, and cross-checks it field by field
 * against the request and the declaration. The only state is the two injected dependencies, which
 * never change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class ExecutionNativePublishedWorkPlanQualificationAuthority :
    IExecutionNativeWorkPlanQualificationAuthority,
    IExecutionNativeRetainedContinuationQualificationAuthority,
    IExecutionNativeTerminalEvidenceQualificationAuthority,
    IExecutionNativeCancellationStatusQualificationAuthority,
    IExecutionNativeCancellationCompletionQualificationAuthority
{
/// <summary>
/// Depth limit for every JsonDocument parsed here (graph, recipe and interface); a document nested
/// deeper than 32 levels makes Parse throw a JsonException.
/// </summary>
private static readonly JsonDocumentOptions JsonOptions = new() { MaxDepth = 32 };
/// <summary>
/// Upper bound on source-closure rows. It is used both when copying runtime evidence and when
/// validating the closure count.
/// </summary>
private const int MaximumEvidenceRows = 2048;
/// <summary>
/// Chooses which runtime-evidence method ResolveQualifiedAsync calls. Every value except Current
/// also needs the evidence authority to implement a matching extra interface; otherwise evidence is
/// null and qualification fails.
/// </summary>
private enum QualificationPurpose
{
    Current,
    RetainedContinuation,
    TerminalEvidence,
    CancellationPendingStatus,
    CancellationCompletion
}
/// <summary>
/// Source of the published native-execution source and the version record that every request is
/// compared against.
/// </summary>
private readonly WorkflowVNextStore workflows;
/// <summary>
/// Evidence authority. Its runtime type decides which non-current purposes can ever succeed,
/// because the purpose switch tests it against the narrower evidence interfaces.
/// </summary>
private readonly IExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority runtimeEvidence;

public ExecutionNativePublishedWorkPlanQualificationAuthority(
    WorkflowVNextStore workflows,
    IExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority runtimeEvidence)
{
    this.workflows = workflows;
    this.runtimeEvidence = runtimeEvidence;
}

/// <summary>
/// Qualifies a node for a current run. Like the other four public methods it only forwards a
/// purpose value, so all validation is shared in ResolveQualifiedAsync.
/// </summary>
public async Task<ExecutionNativeWorkPlanQualification?> ResolveAsync(
    ExecutionNativeWorkPlanQualificationRequest request,
    CancellationToken cancellationToken)
    => await ResolveQualifiedAsync(
        request,
        QualificationPurpose.Current,
        cancellationToken).ConfigureAwait(false);

/// <summary>
/// Same checks as ResolveAsync, but evidence comes from the retained-continuation interface; it
/// returns null when the evidence authority does not implement that interface.
/// </summary>
public async Task<ExecutionNativeWorkPlanQualification?>
    ResolveRetainedContinuationAsync(
        ExecutionNativeWorkPlanQualificationRequest request,
        CancellationToken cancellationToken)
    => await ResolveQualifiedAsync(
        request,
        QualificationPurpose.RetainedContinuation,
        cancellationToken).ConfigureAwait(false);

/// <summary>
/// Same checks as ResolveAsync, using terminal evidence; it returns null when the authority lacks
/// the terminal evidence interface.
/// </summary>
public async Task<ExecutionNativeWorkPlanQualification?>
    ResolveTerminalEvidenceAsync(
        ExecutionNativeWorkPlanQualificationRequest request,
        CancellationToken cancellationToken)
    => await ResolveQualifiedAsync(
        request,
        QualificationPurpose.TerminalEvidence,
        cancellationToken).ConfigureAwait(false);

/// <summary>
/// Same checks as ResolveAsync, using cancellation-pending evidence; it returns null when the
/// authority lacks the cancellation status interface.
/// </summary>
public async Task<ExecutionNativeWorkPlanQualification?>
    ResolveCancellationPendingStatusAsync(
        ExecutionNativeWorkPlanQualificationRequest request,
        CancellationToken cancellationToken)
    => await ResolveQualifiedAsync(
        request,
        QualificationPurpose.CancellationPendingStatus,
        cancellationToken).ConfigureAwait(false);

/// <summary>
/// Same checks as ResolveAsync, using cancellation-completion evidence; it returns null when the
/// authority lacks the cancellation completion interface.
/// </summary>
public async Task<ExecutionNativeWorkPlanQualification?>
    ResolveCancellationCompletionAsync(
        ExecutionNativeWorkPlanQualificationRequest request,
        CancellationToken cancellationToken)
    => await ResolveQualifiedAsync(
        request,
        QualificationPurpose.CancellationCompletion,
        cancellationToken).ConfigureAwait(false);

/// <summary>
/// Runs cheap request checks first, then store reads, version comparison, graph and declaration
/// checks, the invocation digest, and finally runtime evidence. Rejections return null rather than
/// throwing. A plan is built only after every stage agrees.
/// </summary>
private async Task<ExecutionNativeWorkPlanQualification?>
    ResolveQualifiedAsync(
        ExecutionNativeWorkPlanQualificationRequest request,
        QualificationPurpose purpose,
        CancellationToken cancellationToken)
{
    // A null request or a null evidence authority throws instead of returning null, because these
    // are caller wiring errors rather than unqualified work.
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(runtimeEvidence);
    // Rejects draft sources and incomplete requests before any store access.
    if (!HasCurrentPublishedContext(request))
        return null;
    // These are declared before the try so the store results stay in scope after the catch blocks.
    WorkflowNativeExecutionPublishedSource? published;
    WorkflowVNextVersionRecord? version;
    string permissionsJson;
    WorkflowNativeExecutionBinding binding;
    WorkflowNativeExecutionDeclarationIndex declaration;
    WorkflowNativeExecutionBinding declarationBinding;
    ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest evidenceRequest;
    try
    {
        // The lookup is keyed by account, source, content hash and node; null means no published
        // source matches that exact combination.
        published = await workflows.ReadPublishedNativeExecutionSourceAsync(
            request.AccountId,
            request.SourceId,
            request.SourceContentHash,
            request.NodeId,
            cancellationToken).ConfigureAwait(false);
        if (published is null)
            return null;
        // The version is read by SourceId. HasCurrentPublishedContext has already required
        // SourceId to equal VersionId, so this is the requested version.
        version = await workflows.GetVersionAsync(
            request.AccountId,
            request.SourceId,
            cancellationToken).ConfigureAwait(false);
    }
    catch (WorkflowVNextConflictException)
    {
        // Store conflicts, missing records, validation failures and malformed stored JSON all
        // count as "not qualified" instead of propagating to the caller.
        return null;
    }
    catch (WorkflowVNextNotFoundException)
    {
        return null;
    }
    catch (WorkflowVNextValidationException)
    {
        return null;
    }
    catch (JsonException)
    {
        return null;
    }
    // Only immutable versions qualify, and every field must match ordinally. Because the graph and
    // runtime are compared as raw JSON text, a difference in whitespace or key order in the
    // request rejects it. A version with no runtime matches only a request whose RuntimeJson is
    // null.
    if (version is null
        || !version.Immutable
        || !string.Equals(
            version.Id,
            request.VersionId,
            StringComparison.Ordinal)
        || !string.Equals(
            version.DefinitionId,
            request.DefinitionId,
            StringComparison.Ordinal)
        || !string.Equals(
            version.ContentHash,
            request.SourceContentHash,
            StringComparison.Ordinal)
        || !string.Equals(
            version.Graph.GetRawText(),
            request.GraphJson,
            StringComparison.Ordinal)
        || !string.Equals(
            version.Runtime?.GetRawText(),
            request.RuntimeJson,
            StringComparison.Ordinal))
    {
        return null;
    }
    // Missing permissions become the literal "[]", so a request must send exactly that text. The
    // same string is later hashed into the permissions digest sent with the evidence request.
    permissionsJson = version.Permissions?.GetRawText() ?? "[]";
    if (!string.Equals(
            permissionsJson,
            request.PermissionsJson,
            StringComparison.Ordinal))
    {
        return null;
    }
    // The graph is parsed from the stored text; that text was just shown to equal
    // request.GraphJson character for character.
    var graphJson = version.Graph.GetRawText();
    using var graphDocument = JsonDocument.Parse(graphJson, JsonOptions);
    // The freshly parsed declaration must be valid and declared, and the graph node must be a
    // static durable command node aimed at the requested target.
    if (WorkflowNativeExecutionDeclarationParser.Parse(graphDocument.RootElement) is not
            { IsValid: true, IsDeclared: true, Index: { } parsedDeclaration }
        || !IsStaticDurableCommandNode(
            graphDocument.RootElement,
            request.NodeId,
            request.TargetId))
        return null;
    // The null-forgiving reads are followed by explicit null checks in the next condition, which
    // are what actually gate the flow.
    binding = published.Binding!;
    declaration = published.Declaration!;
    // Three bindings must agree under SameBinding: the published one, the one in the published
    // declaration index, and the one parsed from the stored graph. The published metadata must
    // also echo the request's identity fields.
    if (!published.DeclarationPresent
        || binding is null
        || declaration is null
        || published.AccountId != request.AccountId
        || published.DefinitionId != request.DefinitionId
        || published.VersionId != request.VersionId
        || published.ContentHash != request.SourceContentHash
        || published.NodeId != request.NodeId
        || !declaration.BindingsByNodeId.TryGetValue(
            request.NodeId,
            out declarationBinding!)
        || !SameBinding(binding, declarationBinding)
        || !parsedDeclaration.BindingsByNodeId.TryGetValue(
            request.NodeId,
            out WorkflowNativeExecutionBinding? parsedBinding)
        || !SameBinding(binding, parsedBinding))
    {
        return null;
    }
    // After resolving the declared command, several conditions apply. The recipe must declare no
    // outputs, and the interface must have empty input and output schemas. The requested working
    // directory and timeout must equal the declared ones, and the timeout must not exceed
    // 86,400,000 ms (24 hours). Arguments must match in order, and there must be no parameters or
    // environment entries.
    if (!TryResolveDeclaration(
            declaration,
            binding,
            out var job,
            out var stage,
            out var recipe,
            out var graphInterface,
            out var sourcePins,
            out var toolchainReference,
            out var logicalExecutable,
            out var arguments,
            out var workingDirectoryRelative,
            out var timeoutMs,
            out var resources,
            out var outputsAreEmpty,
            out var interfaceInputsAreEmpty,
            out var interfaceOutputsAreEmpty)
        || !outputsAreEmpty
        || !interfaceInputsAreEmpty
        || !interfaceOutputsAreEmpty
        || !string.Equals(
            request.RequestedWorkingDirectory,
            workingDirectoryRelative,
            StringComparison.Ordinal)
        || request.RequestedTimeoutMs != timeoutMs
        || timeoutMs > 86_400_000
        || request.Invocation.Arguments is null
        || !arguments.SequenceEqual(
            request.Invocation.Arguments,
            StringComparer.Ordinal)
        || request.Invocation.Parameters.Count != 0
        || request.Invocation.Environment.Count != 0)
    {
        return null;
    }
    // The invocation digest is recomputed from the request's own arguments, parameters and
    // environment rather than taken on trust from the request.
    string computedInvocationDigest;
    try
    {
        computedInvocationDigest = ExecutionInputPolicy.ComputeInvocationDigest(
            request.Invocation.Arguments,
            request.Invocation.Parameters,
            request.Invocation.Environment);
    }
    catch (ExecutionInputValidationException)
    {
        // Inputs that ExecutionInputPolicy refuses to digest disqualify the work rather than
        // throwing.
        return null;
    }
    // A request whose supplied InputDigest does not describe its own invocation is rejected.
    if (!string.Equals(
            computedInvocationDigest,
            request.Invocation.InputDigest,
            StringComparison.Ordinal))
    {
        return null;
    }

    // Mostly request fields, plus values derived here: the permissions text and its sha256 digest,
    // the recomputed invocation digest, and read-only copies of the declared arguments, source
    // pins and resources. The evidence authority therefore sees the declaration this method
    // validated.
    evidenceRequest = new ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest(
        request.AccountId,
        request.RunId,
        request.NodeId,
        request.AttemptId,
        request.AttemptNumber,
        request.ProjectId,
        request.WorkspaceId,
        request.TargetId,
        request.MachineId,
        request.PrincipalId,
        request.DefinitionId,
        request.InstanceId,
        request.VersionId,
        request.SourceContentHash,
        request.WriterFencingToken,
        request.OriginalExecutionOwner,
        request.WorkspaceRoot,
        request.ExecutionEnvironmentId,
        request.OperationKey,
        permissionsJson,
        Digest(Encoding.UTF8.GetBytes(permissionsJson)),
        computedInvocationDigest,
        Array.AsReadOnly(arguments.ToArray()),
        binding,
        toolchainReference,
        logicalExecutable,
        workingDirectoryRelative,
        timeoutMs,
        Array.AsReadOnly(sourcePins.ToArray()),
        Array.AsReadOnly(resources.ToArray()));
    // Each non-current arm uses a "when" type pattern. If the evidence authority does not
    // implement the required interface, the switch falls through to null, which
    // TrySnapshotRuntimeEvidence then rejects.
    ExecutionNativePublishedWorkPlanRuntimeEvidence? evidence =
        purpose switch
        {
            QualificationPurpose.Current =>
                await runtimeEvidence.ResolveAsync(
                    evidenceRequest,
                    cancellationToken).ConfigureAwait(false),
            QualificationPurpose.RetainedContinuation when
                runtimeEvidence is IExecutionNativePublishedWorkPlanRetainedRuntimeEvidenceAuthority retained =>
                await retained.ResolveRetainedContinuationAsync(
                    evidenceRequest,
                    cancellationToken).ConfigureAwait(false),
            QualificationPurpose.TerminalEvidence when
                runtimeEvidence is IExecutionNativePublishedWorkPlanTerminalRuntimeEvidenceAuthority terminal =>
                await terminal.ResolveTerminalEvidenceAsync(
                    evidenceRequest,
                    cancellationToken).ConfigureAwait(false),
            QualificationPurpose.CancellationPendingStatus when
                runtimeEvidence is IExecutionNativePublishedWorkPlanCancellationStatusRuntimeEvidenceAuthority pending =>
                await pending.ResolveCancellationPendingStatusAsync(
                    evidenceRequest,
                    cancellationToken).ConfigureAwait(false),
            QualificationPurpose.CancellationCompletion when
                runtimeEvidence is IExecutionNativePublishedWorkPlanCancellationCompletionRuntimeEvidenceAuthority completion =>
                await completion.ResolveCancellationCompletionAsync(
                    evidenceRequest,
                    cancellationToken).ConfigureAwait(false),
            _ => null
        };
    // The evidence is copied into bounded, read-only collections before validation, so the checks
    // and the returned plan work on the same copy.
    if (!TrySnapshotRuntimeEvidence(evidence, out var runtime))
        return null;
    // Cross-checks the evidence against the request and declaration, and on success yields the
    // closure, resource demands, toolchain and allowed operations used in the plan.
    if (!HasCompleteRuntimeEvidence(
            request,
            evidenceRequest,
            runtime,
            sourcePins,
            resources,
            toolchainReference,
            logicalExecutable,
            workingDirectoryRelative,
            timeoutMs,
            out var sourceClosure,
            out var resourceDemands,
            out var toolchain,
            out var allowedOperations))
    {
        return null;
    }
    // The snapshot succeeded, so runtime is non-null; the isolation binding is still required
    // again before it is placed in the plan.
    var isolationBinding = runtime!.IsolationBinding;
    if (isolationBinding is null)
        return null;
    // HasCompleteRuntimeEvidence required this expected digest to equal the measured toolchain
    // digest, so either value could fill this slot.
    var declaredToolchainDigest = toolchain!.ExpectedToolchainDigest;
    // Most values come from the request, the resolved declaration and the checked toolchain; the
    // workspace roots come from the materialization evidence. Outputs are an empty array and the
    // last set starts empty, in line with the earlier rule that the recipe declares no outputs.
    var qualification = new ExecutionNativeWorkPlanQualification(
        true,
        true,
        true,
        true,
        true,
        true,
        request.AccountId,
        request.RunId,
        request.NodeId,
        request.AttemptId,
        request.AttemptNumber,
        request.SourceKind,
        request.SourceId,
        request.SourceContentHash,
        request.TargetId,
        request.MachineId,
        runtime.WorkspaceMaterialization!.WorkspaceRoot,
        runtime.WorkspaceMaterialization.DeclaredWorkspaceRoot,
        request.AttemptId,
        job.Reference.Id,
        stage.Reference.Id,
        recipe.Reference.Id,
        recipe.Reference.Version,
        Encoding.UTF8.GetBytes(recipe.CanonicalContentJson),
        graphInterface.Reference.Id,
        graphInterface.Reference.Version,
        graphInterface.CanonicalContentJson,
        "{}",
        toolchain.ToolchainReference.Id,
        toolchain.Executable,
        toolchain.WorkingDirectory,
        toolchain.TimeoutMs,
        Array.AsReadOnly(toolchain.ToolchainDirectories.ToArray()),
        declaredToolchainDigest,
        toolchain.MeasuredToolchainDigest,
        toolchain.MeasuredInventoryDigest,
        runtime.SourceTrust!,
        toolchain.WorkerRequirements,
        allowedOperations,
        Array.Empty<ExecutionNativeWorkOutputDeclaration>(),
        sourceClosure,
        resourceDemands,
        new HashSet<string>(StringComparer.Ordinal),
        logicalExecutable)
    {
        // The "with { }" expression gives the plan its own shallow copy of the isolation binding
        // record rather than sharing the snapshot's instance.
        IsolationBinding = isolationBinding with { },
        ContainerImageDigest = runtime.ContainerImageDigest,
        ContainerRuntimeId = runtime.ContainerRuntimeId,
        ProcessLimit = runtime.ProcessLimit,
        CpuLimitMillicores = runtime.CpuLimitMillicores,
        ProcessMemoryLimitBytes = runtime.ProcessMemoryLimitBytes
    };
    return qualification;
}

/// <summary>
/// Only SourceKind "published-version" with no draft source qualifies. Every listed identifier must
/// be non-blank. AttemptNumber and WriterFencingToken must be positive, RequestedTimeoutMs must be
/// present and positive, SourceId must equal VersionId, and an invocation must be present.
/// </summary>
private static bool HasCurrentPublishedContext(
    ExecutionNativeWorkPlanQualificationRequest request)
        => request.SourceKind == "published-version" &&
            !string.IsNullOrWhiteSpace(request.AccountId) &&
            !string.IsNullOrWhiteSpace(request.RunId) &&
            !string.IsNullOrWhiteSpace(request.NodeId) &&
            !string.IsNullOrWhiteSpace(request.AttemptId) &&
            request.AttemptNumber > 0 &&
            !string.IsNullOrWhiteSpace(request.SourceId) &&
            string.Equals(
                request.SourceId,
                request.VersionId,
                StringComparison.Ordinal) &&
            request.DraftSourceId is null &&
            !string.IsNullOrWhiteSpace(request.SourceContentHash) &&
            !string.IsNullOrWhiteSpace(request.TargetId) &&
            !string.IsNullOrWhiteSpace(request.MachineId) &&
            !string.IsNullOrWhiteSpace(request.ProjectId) &&
            !string.IsNullOrWhiteSpace(request.WorkspaceId) &&
            !string.IsNullOrWhiteSpace(request.PrincipalId) &&
            !string.IsNullOrWhiteSpace(request.DefinitionId) &&
            !string.IsNullOrWhiteSpace(request.InstanceId) &&
            !string.IsNullOrWhiteSpace(request.OriginalExecutionOwner) &&
            request.WriterFencingToken > 0 &&
            !string.IsNullOrWhiteSpace(request.WorkspaceRoot) &&
            !string.IsNullOrWhiteSpace(request.ExecutionEnvironmentId) &&
            !string.IsNullOrWhiteSpace(request.OperationKey) &&
            !string.IsNullOrWhiteSpace(request.RequestedWorkingDirectory) &&
            request.RequestedTimeoutMs is > 0 &&
            request.Invocation is not null;

/// <summary>
/// The graph must be an object with executionProfile "job" and a nodes array, and exactly one node
/// may carry the id, so duplicate ids reject. That node must be kind "sdk-action" with operation
/// "target.command" for the given target.
/// </summary>
internal static bool IsStaticDurableCommandNode(
    JsonElement graph,
    string nodeId,
    string targetId)
{
    if (graph.ValueKind != JsonValueKind.Object ||
        !graph.TryGetProperty("executionProfile", out var graphProfile) ||
        graphProfile.ValueKind != JsonValueKind.String ||
        graphProfile.GetString() != "job" ||
        !graph.TryGetProperty("nodes", out var nodes) ||
        nodes.ValueKind != JsonValueKind.Array)
    {
        return false;
    }
    var matches = nodes.EnumerateArray()
        .Where(node =>
            node.ValueKind == JsonValueKind.Object &&
            node.TryGetProperty("id", out var id) &&
            id.ValueKind == JsonValueKind.String &&
            string.Equals(id.GetString(), nodeId, StringComparison.Ordinal))
        .ToArray();
    if (matches.Length != 1)
        return false;
    var node = matches[0];
    if (!HasString(node, "kind", "sdk-action") ||
        !HasString(node, "operation", "target.command") ||
        !HasString(node, "targetId", targetId))
    {
        return false;
    }
    // An absent inputBindings is allowed, but when present it must be an empty object, so nodes
    // fed by other nodes never qualify.
    if (node.TryGetProperty("inputBindings", out var bindings) &&
        (bindings.ValueKind != JsonValueKind.Object ||
            bindings.EnumerateObject().Any()))
    {
        return false;
    }
    // An absent inputSchema is allowed; a present one must pass IsEmptyInputSchema.
    if (node.TryGetProperty("inputSchema", out var schema) &&
        !IsEmptyInputSchema(schema))
    {
        return false;
    }
    // The profile may sit on the node or under config.executionProfile. At least one must exist
    // and every present one must be "durable-v1". For example, a direct "durable-v1" with a config
    // "other" rejects, and a node with neither rejects.
    var profiles = new List<JsonElement>();
    if (node.TryGetProperty("executionProfile", out var direct))
        profiles.Add(direct);
    if (node.TryGetProperty("config", out var config) &&
        config.ValueKind == JsonValueKind.Object &&
        config.TryGetProperty("executionProfile", out var nested))
    {
        profiles.Add(nested);
    }
    return profiles.Count > 0 && profiles.All(profile =>
        profile.ValueKind == JsonValueKind.String &&
        profile.GetString() == "durable-v1");
}

/// <summary>
/// The out values are set first so every false return leaves them defined; the caller only reads
/// them on success. Resolves the binding's job, stage, recipe and interface, then reads the recipe
/// command and interface boundaries from their canonical JSON.
/// </summary>
private static bool TryResolveDeclaration(
    WorkflowNativeExecutionDeclarationIndex declaration,
    WorkflowNativeExecutionBinding binding,
    out WorkflowNativeExecutionJob job,
    out WorkflowNativeExecutionStage stage,
    out WorkflowNativeExecutionRecipe recipe,
    out WorkflowNativeExecutionGraphInterface graphInterface,
    out WorkflowNativeExecutionSourcePin[] sourcePins,
    out WorkflowNativeExecutionReference toolchainReference,
    out string logicalExecutable,
    out string[] arguments,
    out string workingDirectoryRelative,
    out int timeoutMs,
    out ExecutionNativePublishedResourceDeclaration[] resources,
    out bool outputsAreEmpty,
    out bool interfaceInputsAreEmpty,
    out bool interfaceOutputsAreEmpty)
{
    job = null!;
    stage = null!;
    recipe = null!;
    graphInterface = null!;
    sourcePins = Array.Empty<WorkflowNativeExecutionSourcePin>();
    toolchainReference = default;
    logicalExecutable = string.Empty;
    arguments = Array.Empty<string>();
    workingDirectoryRelative = string.Empty;
    timeoutMs = 0;
    resources = Array.Empty<ExecutionNativePublishedResourceDeclaration>();
    outputsAreEmpty = false;
    interfaceInputsAreEmpty = false;
    interfaceOutputsAreEmpty = false;
    // Resolves the four referenced declaration items and requires their references to agree with
    // each other and with the binding, and the source pins to match in order. The recipe and
    // interface JSON and digests must equal the binding's copies. Recomputing the sha256 of each
    // canonical JSON must also reproduce its stored digest.
    if (!declaration.Jobs.TryGetValue(binding.JobRef, out job!) ||
        job is null ||
        !declaration.Stages.TryGetValue(binding.StageRef, out stage!) ||
        stage is null ||
        !declaration.Recipes.TryGetValue(binding.RecipeRef, out recipe!) ||
        recipe is null ||
        !declaration.GraphInterfaces.TryGetValue(
            binding.InterfaceRef,
            out graphInterface!) ||
        graphInterface is null ||
        job.Reference != binding.JobRef ||
        stage.Reference != binding.StageRef ||
        stage.JobRef != job.Reference ||
        stage.RecipeRef != recipe.Reference ||
        stage.InterfaceRef != graphInterface.Reference ||
        !job.StageRefs.Contains(stage.Reference) ||
        !stage.SourcePins.SequenceEqual(binding.SourcePins) ||
        !binding.SourcePins.SequenceEqual(stage.SourcePins) ||
        !string.Equals(
            recipe.CanonicalContentJson,
            binding.CanonicalRecipeContentJson,
            StringComparison.Ordinal) ||
        !string.Equals(
            recipe.ContentDigest,
            binding.RecipeContentDigest,
            StringComparison.Ordinal) ||
        !string.Equals(
            graphInterface.CanonicalContentJson,
            binding.CanonicalGraphInterfaceContentJson,
            StringComparison.Ordinal) ||
        !string.Equals(
            graphInterface.ContentDigest,
            binding.GraphInterfaceContentDigest,
            StringComparison.Ordinal) ||
        !string.Equals(
            Digest(Encoding.UTF8.GetBytes(recipe.CanonicalContentJson)),
            recipe.ContentDigest,
            StringComparison.Ordinal) ||
        !string.Equals(
            Digest(Encoding.UTF8.GetBytes(graphInterface.CanonicalContentJson)),
            graphInterface.ContentDigest,
            StringComparison.Ordinal))
    {
        return false;
    }
    // Each pin is looked up in the declaration, must carry the same reference, and must deny both
    // submodules and LFS. Copies are kept in binding order so the caller can match them by
    // position against the closure evidence.
    sourcePins = new WorkflowNativeExecutionSourcePin[binding.SourcePins.Count];
    for (var i = 0; i < binding.SourcePins.Count; i++)
    {
        if (!declaration.SourcePins.TryGetValue(
                binding.SourcePins[i],
                out var pin) ||
            pin.Reference != binding.SourcePins[i] ||
            pin.SubmodulePolicy != "deny" ||
            pin.LfsPolicy != "deny")
        {
            return false;
        }
        sourcePins[i] = pin with { };
    }
    try
    {
        // Both documents are disposed when the try ends; every value needed later is copied out as
        // a string, array or number first.
        using var recipeDocument = JsonDocument.Parse(
            recipe.CanonicalContentJson,
            JsonOptions);
        using var interfaceDocument = JsonDocument.Parse(
            graphInterface.CanonicalContentJson,
            JsonOptions);
        var command = recipeDocument.RootElement;
        var boundaries = interfaceDocument.RootElement;
        // The recipe must be an object with a string executable, an argv array, a string
        // workingDirectory, a timeoutMs that fits Int32, a toolchainRef with a non-empty id, an
        // outputs object and a resources array. The interface must be an object with inputs and
        // outputs properties.
        if (command.ValueKind != JsonValueKind.Object ||
            boundaries.ValueKind != JsonValueKind.Object ||
            !command.TryGetProperty("executable", out var executable) ||
            executable.ValueKind != JsonValueKind.String ||
            !command.TryGetProperty("argv", out var argv) ||
            argv.ValueKind != JsonValueKind.Array ||
            !command.TryGetProperty(
                "workingDirectory",
                out var workingDirectory) ||
            workingDirectory.ValueKind != JsonValueKind.String ||
            !command.TryGetProperty("timeoutMs", out var timeout) ||
            !timeout.TryGetInt32(out timeoutMs) ||
            !command.TryGetProperty("toolchainRef", out var toolchain) ||
            !TryReadReference(toolchain, out toolchainReference) ||
            toolchainReference.Id.Length == 0 ||
            !declaration.Recipes.ContainsKey(binding.RecipeRef) ||
            !command.TryGetProperty("outputs", out var outputs) ||
            outputs.ValueKind != JsonValueKind.Object ||
            !command.TryGetProperty("resources", out var resourceNodes) ||
            resourceNodes.ValueKind != JsonValueKind.Array ||
            !boundaries.TryGetProperty("inputs", out var inputs) ||
            !boundaries.TryGetProperty("outputs", out var declaredOutputs))
        {
            return false;
        }
        logicalExecutable = executable.GetString()!;
        workingDirectoryRelative = workingDirectory.GetString()!;
        // A non-string argv entry, for example ["a", 1], throws a JsonException that the catch
        // below turns into false.
        arguments = argv.EnumerateArray()
            .Select(value =>
            {
                if (value.ValueKind != JsonValueKind.String)
                    throw new JsonException();
                return value.GetString()!;
            })
            .ToArray();
        // ReadResources throws JsonException on malformed entries, which the same catch turns into
        // false.
        resources = ReadResources(resourceNodes);
        // Emptiness is reported rather than enforced here; the caller rejects when any flag is
        // false. Interface outputs are judged with the same empty-schema rule as inputs.
        outputsAreEmpty = !outputs.EnumerateObject().Any();
        interfaceInputsAreEmpty = IsEmptyInputSchema(inputs);
        interfaceOutputsAreEmpty = IsEmptyInputSchema(declaredOutputs);
        // The timeout must be positive and at most 64 resources may be declared. The out values
        // are already filled even when this returns false.
        return timeoutMs > 0 && resources.Length <= 64;
    }
    catch (JsonException)
    {
        // Malformed argv or resource entries end here as an unqualified declaration.
        return false;
    }
    catch (InvalidOperationException)
    {
        // JsonElement accessors throw InvalidOperationException when used on the wrong value kind;
        // that also counts as a failed resolution.
        return false;
    }
}

/// <summary>
/// Each entry must be an object with string kind and id. The version is optional but must be a
/// string when present, and an absent version becomes null, so later matching needs evidence whose
/// Version is also null. Declaration order is preserved.
/// </summary>
private static ExecutionNativePublishedResourceDeclaration[] ReadResources(
    JsonElement resources)
{
    var result = new List<ExecutionNativePublishedResourceDeclaration>();
    foreach (var resource in resources.EnumerateArray())
    {
        if (resource.ValueKind != JsonValueKind.Object ||
            !resource.TryGetProperty("kind", out var kind) ||
            kind.ValueKind != JsonValueKind.String ||
            !resource.TryGetProperty("id", out var id) ||
            id.ValueKind != JsonValueKind.String)
        {
            throw new JsonException();
        }
        string? version = null;
        if (resource.TryGetProperty("version", out var versionNode))
        {
            if (versionNode.ValueKind != JsonValueKind.String)
                throw new JsonException();
            version = versionNode.GetString();
        }
        result.Add(new ExecutionNativePublishedResourceDeclaration(
            kind.GetString()!,
            id.GetString()!,
            version));
    }
    return result.ToArray();
}

/// <summary>
/// Only the keys type, properties, additionalProperties and required are allowed. The type must be
/// "object", properties an empty object, additionalProperties literally false, and required absent
/// or an empty array. {"type":"object","properties":{},"additionalProperties":false} passes; adding
/// "required":["x"] rejects.
/// </summary>
internal static bool IsEmptyInputSchema(JsonElement schema)
    => schema.ValueKind == JsonValueKind.Object &&
        !schema.EnumerateObject().Any(property =>
            property.Name is not (
                "type" or
                "properties" or
                "additionalProperties" or
                "required")) &&
        schema.TryGetProperty("type", out var schemaType) &&
        schemaType.ValueKind == JsonValueKind.String &&
        schemaType.GetString() == "object" &&
        schema.TryGetProperty("properties", out var properties) &&
        properties.ValueKind == JsonValueKind.Object &&
        !properties.EnumerateObject().Any() &&
        schema.TryGetProperty("additionalProperties", out var additional) &&
        additional.ValueKind == JsonValueKind.False &&
        (!schema.TryGetProperty("required", out var required) ||
            (required.ValueKind == JsonValueKind.Array &&
                required.GetArrayLength() == 0));

/// <summary>
/// Reads an object with string id and version into a reference; any other shape returns false with
/// a default reference.
/// </summary>
private static bool TryReadReference(
    JsonElement value,
    out WorkflowNativeExecutionReference reference)
{
    reference = default;
    if (value.ValueKind != JsonValueKind.Object ||
        !value.TryGetProperty("id", out var id) ||
        id.ValueKind != JsonValueKind.String ||
        !value.TryGetProperty("version", out var version) ||
        version.ValueKind != JsonValueKind.String)
    {
        return false;
    }
    reference = new WorkflowNativeExecutionReference(
        id.GetString()!,
        version.GetString()!);
    return true;
}

/// <summary>
/// Checks the copied evidence against the request, the evidence request and the declared command.
/// On success it returns fresh copies of the source closure and the resource demands in declared
/// order. Every failure returns false with empty or null outputs.
/// </summary>
private static bool HasCompleteRuntimeEvidence(
    ExecutionNativeWorkPlanQualificationRequest request,
    ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest evidenceRequest,
    ExecutionNativePublishedWorkPlanRuntimeEvidence? runtime,
    IReadOnlyList<WorkflowNativeExecutionSourcePin> sourcePins,
    IReadOnlyList<ExecutionNativePublishedResourceDeclaration> resources,
    WorkflowNativeExecutionReference toolchainReference,
    string logicalExecutable,
    string workingDirectoryRelative,
    int timeoutMs,
    out IReadOnlyList<ExecutionNativeWorkSourceEntry> sourceClosure,
    out IReadOnlyList<ExecutionWorkerResourceDemand> resourceDemands,
    out ExecutionNativePublishedToolchainEvidence? toolchain,
    out IReadOnlySet<string> allowedOperations)
{
    sourceClosure = Array.Empty<ExecutionNativeWorkSourceEntry>();
    resourceDemands = Array.Empty<ExecutionWorkerResourceDemand>();
    toolchain = null;
    allowedOperations = new HashSet<string>(StringComparer.Ordinal);
    // The closure must have exactly one row per declared pin and between 1 and 2048 rows, so a
    // declaration without pins can never qualify. SourceTrust must be exactly "trusted" or
    // "untrusted".
    if (runtime is null ||
        !runtime.SourceClosureQualified ||
        runtime.SourceClosure is null ||
        runtime.SourceClosure.Count != sourcePins.Count ||
        runtime.SourceClosure.Count < 1 ||
        runtime.SourceClosure.Count > MaximumEvidenceRows ||
        string.IsNullOrWhiteSpace(runtime.SourceTrust) ||
        runtime.SourceTrust is not ("trusted" or "untrusted") ||
        runtime.IsolationBinding is null)
        return false;
    // Matching is positional: closure row i must have the repository and commit of pin i and a
    // tree digest that passes IsDigest.
    for (var i = 0; i < sourcePins.Count; i++)
    {
        var expected = sourcePins[i].Reference;
        var actual = runtime.SourceClosure[i];
        if (actual is null ||
            !string.Equals(
                actual.RepositoryId,
                expected.RepositoryId,
                StringComparison.Ordinal) ||
            !string.Equals(
                actual.CommitId,
                expected.CommitSha,
                StringComparison.Ordinal) ||
            !ExecutionWorkIdentityPolicy.IsDigest(actual.TreeDigest))
        {
            return false;
        }
    }
    // Toolchain worker requirements and their capabilities must exist before the operating system
    // can be read for the isolation and path checks.
    var qualifiedToolchain = runtime.Toolchain;
    if (qualifiedToolchain?.WorkerRequirements is null ||
        qualifiedToolchain.WorkerRequirements.Capabilities is null)
        return false;
    try
    {
        // A configuration the isolation policy refuses, signalled by its exception, disqualifies
        // the plan.
        ExecutionNativeIsolationPolicy.RequirePlanConfiguration(
            runtime.IsolationBinding!,
            qualifiedToolchain.WorkerRequirements.OperatingSystem,
            runtime.ContainerImageDigest,
            runtime.ContainerRuntimeId,
            runtime.ProcessLimit,
            runtime.CpuLimitMillicores,
            runtime.ProcessMemoryLimitBytes);
    }
    catch (ExecutionNativeIsolationPolicyException)
    {
        return false;
    }
    // The isolation profile and the source trust must pair up. "trusted-host-v1" requires
    // "trusted", and the three container or sandbox profiles named here require "untrusted". A
    // profile not listed here passes this step unconstrained.
    if ((runtime.IsolationBinding.IsolationProfile == "trusted-host-v1" &&
            !string.Equals(
                runtime.SourceTrust,
                "trusted",
                StringComparison.Ordinal)) ||
        ((runtime.IsolationBinding.IsolationProfile
                is "windows-lpac-v1" or "linux-podman-v1" or
                   "linux-mxc-bwrap-v1") &&
            !string.Equals(
                runtime.SourceTrust,
                "untrusted",
                StringComparison.Ordinal)))
        return false;
    // The toolchain must have been qualified under the same isolation profile, capability digest,
    // container image and container runtime as the run.
    if (!string.Equals(
            qualifiedToolchain.IsolationProfile,
            runtime.IsolationBinding.IsolationProfile,
            StringComparison.Ordinal) ||
        !string.Equals(
            qualifiedToolchain.IsolationCapabilityDigest,
            runtime.IsolationBinding.IsolationCapabilityDigest,
            StringComparison.Ordinal) ||
        !string.Equals(
            qualifiedToolchain.ContainerImageDigest,
            runtime.ContainerImageDigest,
            StringComparison.Ordinal) ||
        !string.Equals(
            qualifiedToolchain.ContainerRuntimeId,
            runtime.ContainerRuntimeId,
            StringComparison.Ordinal))
        return false;
    // The materialized workspace must declare the requested root, and its actual root must be a
    // canonical absolute path for the worker's operating system.
    var materialization = runtime.WorkspaceMaterialization;
    if (materialization is null ||
        !string.Equals(
            materialization.DeclaredWorkspaceRoot,
            request.WorkspaceRoot,
            StringComparison.Ordinal) ||
        !IsCanonicalTargetPath(
            materialization.WorkspaceRoot,
            qualifiedToolchain.WorkerRequirements.OperatingSystem))
    {
        return false;
    }
    // The declared relative directory is resolved under the actual materialized root; null means
    // it could not be resolved inside that root.
    var resolvedWorkingDirectory = ResolveDeclaredWorkingDirectory(
        materialization.WorkspaceRoot,
        workingDirectoryRelative,
        qualifiedToolchain.WorkerRequirements.OperatingSystem);
    // The toolchain evidence must match the declared toolchain, executable, relative directory,
    // resolved directory and timeout. It needs 1 to 64 canonical toolchain directories, unique
    // under the OS comparer, with the executable inside one of them. Architecture and capabilities
    // must be tokens and must include "process". The expected and measured toolchain digests must
    // be equal, as must the requirements' toolchain digest and the measured inventory digest.
    if (qualifiedToolchain.ToolchainReference != toolchainReference ||
        !string.Equals(
            qualifiedToolchain.LogicalExecutable,
            logicalExecutable,
            StringComparison.Ordinal) ||
        !string.Equals(
            qualifiedToolchain.WorkingDirectoryRelative,
            workingDirectoryRelative,
            StringComparison.Ordinal) ||
        resolvedWorkingDirectory is null ||
        !string.Equals(
            qualifiedToolchain.WorkingDirectory,
            resolvedWorkingDirectory,
            StringComparison.Ordinal) ||
        qualifiedToolchain.TimeoutMs != timeoutMs ||
        string.IsNullOrWhiteSpace(
            qualifiedToolchain.ToolchainReference.Id) ||
        !string.Equals(
            qualifiedToolchain.ToolchainReference.Id,
            toolchainReference.Id,
            StringComparison.Ordinal) ||
        string.IsNullOrWhiteSpace(qualifiedToolchain.Executable) ||
        !IsCanonicalTargetPath(
            qualifiedToolchain.Executable,
            qualifiedToolchain.WorkerRequirements.OperatingSystem) ||
        qualifiedToolchain.ToolchainDirectories is null ||
        qualifiedToolchain.ToolchainDirectories.Count is < 1 or > 64 ||
        qualifiedToolchain.ToolchainDirectories.Any(directory =>
            string.IsNullOrWhiteSpace(directory) ||
            !IsCanonicalTargetPath(
                directory,
                qualifiedToolchain.WorkerRequirements.OperatingSystem)) ||
        !HasUniqueTargetPaths(
            qualifiedToolchain.ToolchainDirectories,
            qualifiedToolchain.WorkerRequirements.OperatingSystem) ||
        !ExecutionNativeRemotePaths.IsWithinAny(
            qualifiedToolchain.Executable,
            qualifiedToolchain.ToolchainDirectories,
            qualifiedToolchain.WorkerRequirements.OperatingSystem) ||
        !IsRequirementToken(qualifiedToolchain.WorkerRequirements.Architecture) ||
        !ExecutionWorkIdentityPolicy.IsDigest(
            qualifiedToolchain.WorkerRequirements.ToolchainDigest) ||
        qualifiedToolchain.WorkerRequirements.Capabilities.Count == 0 ||
        !qualifiedToolchain.WorkerRequirements.Capabilities.Contains("process") ||
        qualifiedToolchain.WorkerRequirements.Capabilities.Any(capability =>
            !IsRequirementToken(capability)) ||
        !ExecutionWorkIdentityPolicy.IsDigest(
            qualifiedToolchain.ExpectedToolchainDigest) ||
        !ExecutionWorkIdentityPolicy.IsDigest(
            qualifiedToolchain.MeasuredToolchainDigest) ||
        !ExecutionWorkIdentityPolicy.IsDigest(
            qualifiedToolchain.MeasuredInventoryDigest) ||
        !string.Equals(
            qualifiedToolchain.ExpectedToolchainDigest,
            qualifiedToolchain.MeasuredToolchainDigest,
            StringComparison.Ordinal) ||
        !string.Equals(
            qualifiedToolchain.WorkerRequirements.ToolchainDigest,
            qualifiedToolchain.MeasuredInventoryDigest,
            StringComparison.Ordinal))
    {
        return false;
    }
    // The permission evidence must echo every identity field, the fencing token and both digests
    // from the evidence request, so evidence issued for another attempt or for different
    // permissions text rejects. Operations must include "terminal.use" and may otherwise contain
    // only "files.read".
    var permissions = runtime.Permissions;
    if (permissions is null ||
        permissions.AccountId != request.AccountId ||
        permissions.RunId != request.RunId ||
        permissions.AttemptId != request.AttemptId ||
        permissions.AttemptNumber != request.AttemptNumber ||
        permissions.ProjectId != request.ProjectId ||
        permissions.WorkspaceId != request.WorkspaceId ||
        permissions.MachineId != request.MachineId ||
        permissions.PrincipalId != request.PrincipalId ||
        permissions.DefinitionId != request.DefinitionId ||
        permissions.InstanceId != request.InstanceId ||
        permissions.VersionId != request.VersionId ||
        permissions.SourceContentHash != request.SourceContentHash ||
        permissions.OriginalExecutionOwner != request.OriginalExecutionOwner ||
        permissions.TargetId != request.TargetId ||
        permissions.ExecutionEnvironmentId != request.ExecutionEnvironmentId ||
        permissions.WriterFencingToken != request.WriterFencingToken ||
        permissions.OperationKey != request.OperationKey ||
        permissions.PermissionsDigest !=
            evidenceRequest.PublishedPermissionsDigest ||
        permissions.InvocationDigest != evidenceRequest.InvocationDigest ||
        permissions.AllowedNativeOperations is null ||
        !permissions.AllowedNativeOperations.Contains("terminal.use") ||
        permissions.AllowedNativeOperations.Any(operation =>
            operation is not ("terminal.use" or "files.read")))
    {
        return false;
    }
    // The set count must equal the list count, so repeated entries reject:
    // ["terminal.use","terminal.use"] gives a set of 1 against 2 entries.
    allowedOperations = new HashSet<string>(
        permissions.AllowedNativeOperations,
        StringComparer.Ordinal);
    if (allowedOperations.Count != permissions.AllowedNativeOperations.Count)
        return false;
    // The evidence must supply exactly one binding row per declared resource, with no more than 64
    // rows.
    if (!runtime.ResourceDemandsQualified ||
        runtime.ResourceBindings is null ||
        runtime.ResourceBindings.Count != resources.Count ||
        runtime.ResourceBindings.Count > 64)
    {
        return false;
    }
    // The workspace materialization must echo the request's identity fields and root, and must
    // carry a closure equal element by element to the runtime closure.
    var workspaceSource = runtime.WorkspaceMaterialization;
    if (workspaceSource is null ||
        workspaceSource.AccountId != request.AccountId ||
        workspaceSource.RunId != request.RunId ||
        workspaceSource.NodeId != request.NodeId ||
        workspaceSource.AttemptId != request.AttemptId ||
        workspaceSource.AttemptNumber != request.AttemptNumber ||
        workspaceSource.SourceId != request.SourceId ||
        workspaceSource.SourceContentHash != request.SourceContentHash ||
        workspaceSource.ProjectId != request.ProjectId ||
        workspaceSource.WorkspaceId != request.WorkspaceId ||
        workspaceSource.TargetId != request.TargetId ||
        workspaceSource.MachineId != request.MachineId ||
        workspaceSource.ExecutionEnvironmentId !=
            request.ExecutionEnvironmentId ||
        workspaceSource.DeclaredWorkspaceRoot !=
            request.WorkspaceRoot ||
        workspaceSource.SourceClosure is null ||
        workspaceSource.SourceClosure.Count != runtime.SourceClosure.Count ||
        !workspaceSource.SourceClosure.SequenceEqual(
            runtime.SourceClosure))
    {
        return false;
    }
    // Each declared resource must match exactly one unused binding row by kind, id and version.
    // For declared [A, B] with rows [B', A'], A takes row 1 and B takes row 0, and demands follow
    // declared order. Two rows matching A, or A declared twice, both reject.
    var demands = new List<ExecutionWorkerResourceDemand>(resources.Count);
    var consumed = new bool[runtime.ResourceBindings.Count];
    foreach (var required in resources)
    {
        var indexes = new List<int>();
        for (var i = 0; i < runtime.ResourceBindings.Count; i++)
        {
            var evidence = runtime.ResourceBindings[i];
            if (evidence is not null &&
                evidence.Kind == required.Kind &&
                evidence.Id == required.Id &&
                evidence.Version == required.Version)
            {
                indexes.Add(i);
            }
        }
        if (indexes.Count != 1 || consumed[indexes[0]])
            return false;
        var evidenceRow = runtime.ResourceBindings[indexes[0]];
        // A matched row needs a non-blank resource reference id and between 1 and 256 units;
        // anything else disqualifies the whole plan.
        if (string.IsNullOrWhiteSpace(
                evidenceRow.ResourceReferenceId) ||
            evidenceRow.Units is < 1 or > 256)
        {
            return false;
        }
        consumed[indexes[0]] = true;
        demands.Add(new ExecutionWorkerResourceDemand(
            evidenceRow.ResourceReferenceId,
            evidenceRow.Units));
    }
    // As a final sweep, no closure row may be null and no toolchain directory or operation may be
    // blank.
    if (runtime.SourceClosure.Any(item => item is null) ||
        qualifiedToolchain.ToolchainDirectories.Any(string.IsNullOrWhiteSpace) ||
        permissions.AllowedNativeOperations.Any(
            string.IsNullOrWhiteSpace))
    {
        return false;
    }
    // Closure rows are copied with "with { }" so the plan does not share row instances with the
    // evidence; the demands are likewise wrapped read-only.
    sourceClosure = Array.AsReadOnly(runtime.SourceClosure
        .Select(item => item with { })
        .ToArray());
    resourceDemands = Array.AsReadOnly(demands.ToArray());
    toolchain = qualifiedToolchain;
    return true;
}

/// <summary>
/// Requires every part of the evidence to be present, runs the isolation policy and keeps the
/// binding it returns, and copies each collection under its bound: 2048 closure rows, 64
/// directories, 128 capabilities, 2 operations and 64 resources. The evidence is rebuilt with
/// "with" expressions, so later checks read collections owned here instead of the authority's.
/// </summary>
private static bool TrySnapshotRuntimeEvidence(
    ExecutionNativePublishedWorkPlanRuntimeEvidence? evidence,
    out ExecutionNativePublishedWorkPlanRuntimeEvidence? snapshot)
{
    snapshot = null;
    var sourceMaterialization = evidence?.WorkspaceMaterialization;
    if (evidence is null ||
        !evidence.SourceClosureQualified ||
        !evidence.ResourceDemandsQualified ||
        evidence.SourceClosure is null ||
        evidence.Toolchain is null ||
        evidence.Permissions is null ||
        evidence.IsolationBinding is null ||
        evidence.ResourceBindings is null ||
        sourceMaterialization?.SourceClosure is null ||
        evidence.Toolchain.ToolchainDirectories is null ||
        evidence.Toolchain.WorkerRequirements is null ||
        evidence.Toolchain.WorkerRequirements.Capabilities is null ||
        evidence.Permissions.AllowedNativeOperations is null)
    {
        return false;
    }
    Dramenex.Contracts.Execution.ExecutionNativeIsolationBinding isolation;
    try
    {
        // The binding returned by the policy, not the one the authority supplied, goes into the
        // snapshot.
        isolation = Dramenex.Contracts.Execution.ExecutionNativeIsolationPolicy
            .RequirePlanConfiguration(
                evidence.IsolationBinding,
                evidence.Toolchain.WorkerRequirements.OperatingSystem,
                evidence.ContainerImageDigest,
                evidence.ContainerRuntimeId,
                evidence.ProcessLimit,
                evidence.CpuLimitMillicores,
                evidence.ProcessMemoryLimitBytes);
    }
    catch (ExecutionNativeIsolationPolicyException)
    {
        return false;
    }
    // A null from SnapshotBounded means a collection was missing or over its limit; the combined
    // check below rejects both cases.
    var closure = SnapshotBounded(
        evidence.SourceClosure,
        MaximumEvidenceRows);
    var toolchainDirectories = SnapshotBounded(
        evidence.Toolchain.ToolchainDirectories,
        maximum: 64);
    var capabilities = SnapshotBounded(
        evidence.Toolchain.WorkerRequirements.Capabilities,
        maximum: 128);
    var operations = SnapshotBounded(
        evidence.Permissions.AllowedNativeOperations,
        maximum: 2);
    var resources = SnapshotBounded(
        evidence.ResourceBindings,
        maximum: 64);
    var workspaceClosure = SnapshotBounded(
        sourceMaterialization.SourceClosure,
        MaximumEvidenceRows);
    if (closure is null ||
        toolchainDirectories is null ||
        capabilities is null ||
        operations is null ||
        resources is null ||
        workspaceClosure is null)
    {
        return false;
    }
    // Duplicate operations reject here. Capabilities are put into a set without a count check, so
    // duplicate capabilities are collapsed instead of rejected.
    var operationSet = new HashSet<string>(operations, StringComparer.Ordinal);
    if (operationSet.Count != operations.Length)
        return false;
    var requirements = evidence.Toolchain.WorkerRequirements with
    {
        Capabilities = new HashSet<string>(
            capabilities,
            StringComparer.Ordinal)
    };
    snapshot = evidence with
    {
        SourceClosure = Array.AsReadOnly(closure),
        Toolchain = evidence.Toolchain with
        {
            ToolchainDirectories = Array.AsReadOnly(toolchainDirectories),
            WorkerRequirements = requirements
        },
        Permissions = evidence.Permissions with
        {
            AllowedNativeOperations = operationSet
        },
        ResourceBindings = Array.AsReadOnly(resources),
        IsolationBinding = isolation with { },
        WorkspaceMaterialization = sourceMaterialization with
        {
            SourceClosure = Array.AsReadOnly(workspaceClosure)
        }
    };
    return true;
}

/// <summary>
/// Returns null for null input, and also as soon as an item beyond the maximum appears. With a
/// maximum of 2, two operations pass and three return null. The input is enumerated once, and the
/// starting capacity is capped at 16 so large bounds such as 2048 are not preallocated.
/// </summary>
private static T[]? SnapshotBounded<T>(
    IEnumerable<T>? values,
    int maximum)
{
    if (values is null)
        return null;
    var result = new List<T>(Math.Min(maximum, 16));
    foreach (var value in values)
    {
        if (result.Count == maximum)
            return null;
        result.Add(value);
    }
    return result.ToArray();
}

/// <summary>
/// Rejects an unsupported OS, blank input or a NUL character. The root must canonicalize and
/// already be canonical. Backslashes become slashes, and a leading slash or any colon rejects. "."
/// means the root itself, while empty, "." or ".." segments reject, so "a//b", "./a" and "a/.." all
/// fail. The joined path must canonicalize and stay within the root.
/// </summary>
private static string? ResolveDeclaredWorkingDirectory(
    string workspaceRoot,
    string? relative,
    string operatingSystem)
{
    if (!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem) ||
        string.IsNullOrWhiteSpace(workspaceRoot) ||
        string.IsNullOrWhiteSpace(relative) ||
        relative.Contains('\0'))
        return null;
    var contractOperatingSystem = operatingSystem;
    if (!ExecutionNativeRemotePaths.TryCanonicalizeAbsolute(
            workspaceRoot,
            contractOperatingSystem,
            out var root) ||
        !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
            workspaceRoot,
            contractOperatingSystem))
    {
        return null;
    }
    // Normalizing first lets Windows-style and POSIX-style relative paths pass through the same
    // segment checks.
    var normalized = relative.Replace('\\', '/');
    if (normalized.StartsWith("/", StringComparison.Ordinal) ||
        normalized.IndexOf(':') >= 0)
        return null;
    var segments = normalized == "."
        ? Array.Empty<string>()
        : normalized.Split('/');
    if (segments.Any(segment =>
            segment.Length == 0 ||
            segment is "." or ".."))
        return null;
    // The relative path "." reaches here with no segments and resolves to the canonical root.
    if (segments.Length == 0)
        return root;
    // "windows" joins segments with a backslash; any other supported OS uses a forward slash. For
    // example, segments ["src","app"] under root "/w" give "/w/src/app" before canonicalization.
    var separator = contractOperatingSystem == "windows" ? '\\' : '/';
    var relativePath = string.Join(separator, segments);
    // Avoids doubling the separator when the root already ends with one: root "C:\" plus "src"
    // gives "C:\src".
    var combined = root.EndsWith(separator)
        ? root + relativePath
        : root + separator + relativePath;
    if (!ExecutionNativeRemotePaths.TryCanonicalizeAbsolute(
            combined,
            contractOperatingSystem,
            out var resolved) ||
        !ExecutionNativeRemotePaths.IsWithin(
            resolved,
            root,
            contractOperatingSystem))
    {
        return null;
    }
    return resolved;
}

/// <summary>
/// The path must be canonical and absolute for a supported operating system; an unsupported OS
/// always fails.
/// </summary>
private static bool IsCanonicalTargetPath(string value, string operatingSystem)
    => ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem) &&
        ExecutionNativeRemotePaths.IsCanonicalAbsolute(value, operatingSystem);

/// <summary>
/// A token is 1 to 128 ASCII letters, digits, '-', '.' or '_'. "x86_64" passes, while "arm 64" and
/// an empty string fail.
/// </summary>
private static bool IsRequirementToken(string? value)
    => value is { Length: > 0 and <= 128 } &&
        value.All(character =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');

/// <summary>
/// Windows compares case-insensitively, so "C:\Tools" and "c:\tools" count as duplicates; other
/// systems compare ordinally.
/// </summary>
private static bool HasUniqueTargetPaths(
    IReadOnlyList<string> paths,
    string operatingSystem)
{
    if (paths is null ||
        !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem))
        return false;
    var comparer = operatingSystem == "windows"
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    return new HashSet<string>(paths, comparer).Count == paths.Count;
}

/// <summary>
/// Compares every binding field, including both canonical JSON texts and digests; source pins must
/// match in the same order.
/// </summary>
private static bool SameBinding(
    WorkflowNativeExecutionBinding left,
    WorkflowNativeExecutionBinding right)
        => left.NodeId == right.NodeId &&
            left.JobRef == right.JobRef &&
            left.StageRef == right.StageRef &&
            left.RecipeRef == right.RecipeRef &&
            left.InterfaceRef == right.InterfaceRef &&
            left.SourcePins.SequenceEqual(right.SourcePins) &&
            left.CanonicalRecipeContentJson ==
                right.CanonicalRecipeContentJson &&
            left.RecipeContentDigest == right.RecipeContentDigest &&
            left.CanonicalGraphInterfaceContentJson ==
                right.CanonicalGraphInterfaceContentJson &&
            left.GraphInterfaceContentDigest ==
                right.GraphInterfaceContentDigest;

/// <summary>
/// True only when the property exists, is a JSON string, and equals the expected text ordinally.
/// </summary>
private static bool HasString(
    JsonElement value,
    string property,
    string expected)
        => value.TryGetProperty(property, out var item) &&
            item.ValueKind == JsonValueKind.String &&
            string.Equals(item.GetString(), expected, StringComparison.Ordinal);

/// <summary>
/// Produces "sha256:" followed by 64 lowercase hex characters. Comparisons with it are ordinal, so
/// a stored digest written in uppercase hex would not match.
/// </summary>
private static string Digest(ReadOnlySpan<byte> bytes)
    => "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
