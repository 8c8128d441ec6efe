/*
 * Builds, serializes and checks the versioned plan document that ties one native process run to a
 * validated work identity. Build copies the caller's mutable inputs and checks that the
 * qualification is complete and agrees with the request. It then hashes the recipe, graph
 * interface, source closure and evaluated inputs, and runs the candidate invocation and process
 * descriptor through the input, identity and protocol policies before it assembles the plan.
 * Serialize and Deserialize enforce the plan version, the size cap and the isolation settings, and
 * Deserialize accepts only JSON that Serialize reproduces byte for byte. The remaining helpers
 * compare, convert and re-serialize identities and process descriptors for callers that already
 * hold a plan.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server;

/// <summary>具体构建器、plan_digest 与执行身份校验。</summary>
internal static class ExecutionNativeWorkPlanner
{
    /// <summary>
    /// Build writes this version into every plan, and Serialize rejects any plan whose Version
    /// differs. Because Deserialize goes through Serialize, a plan of another version also cannot
    /// be read back.
    /// </summary>
    internal const int CurrentPlanVersion = 4;
    /// <summary>
    /// Upper bound in UTF-8 bytes for a serialized plan and for the invocation binding JSON: 2 *
    /// 1024 * 1024 = 2,097,152 bytes.
    /// </summary>
    internal const int MaximumPlanBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Build rejects registered recipe content that is empty or larger than 1,048,576 bytes before
    /// it hashes the content.
    /// </summary>
    const int MaximumRecipeBytes = 1 * 1024 * 1024;
    /// <summary>
    /// A source closure must hold from 1 to 2,048 entries. Both the completeness check in Build and
    /// ComputeSourceClosureDigest enforce this range.
    /// </summary>
    const int MaximumClosureEntries = 2_048;
    /// <summary>
    /// Byte caps, 262,144 each, for the graph interface JSON and the evaluated public inputs JSON
    /// that are passed to CanonicalJsonBytes.
    /// </summary>
    const int MaximumGraphInterfaceBytes = 256 * 1024;
    const int MaximumEvaluatedInputsBytes = 256 * 1024;
    /// <summary>
    /// Shared by plan serialization and argument serialization. Web defaults give camelCase names,
    /// and MaxDepth 32 limits nesting. Disallow makes deserialization throw JsonException on any
    /// property that maps to no member, and Deserialize reports that as work_plan_invalid.
    /// Deserialize's round-trip comparison only holds because the same options drive both
    /// directions.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 32,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Returns a plan only after every check passes, and any failure throws
    /// ExecutionNativeWorkPlanException carrying a short code. The checks run in this order: input
    /// snapshots, qualification completeness, request and qualification agreement, field shapes and
    /// digests, environment and native operation allowlists, worker requirements, isolation policy,
    /// identity construction, invocation validation against the candidate's own digest, process
    /// descriptor match and protocol shape. Resource demands and outputs are then normalized and
    /// sorted so that equal inputs yield equal plans.
    /// </summary>
    internal static ExecutionNativeWorkPlanDocument Build(
        ExecutionNativeWorkPlanQualificationRequest request,
        ExecutionNativeWorkPlanQualification qualification,
        ExecutionNativeWorkInvocationCandidate untrustedInvocation,
        DurableNativeExecutionProcessDescriptor process,
        string executionId,
        string operationKey,
        string? previousAttemptId,
        string? originalExecutionOwner)
    {
        // A null argument fails at once with ArgumentNullException rather than with a plan error
        // code.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(qualification);
        ArgumentNullException.ThrowIfNull(untrustedInvocation);
        ArgumentNullException.ThrowIfNull(process);
        // The execution id must be non-blank, at most 200 characters and free of control
        // characters. It becomes NativeOperationId, and Serialize repeats these same three checks
        // under the same code.
        if (string.IsNullOrWhiteSpace(executionId) || executionId.Length > 200 ||
            executionId.Any(char.IsControl))
            throw Invalid("unsupported_plan_version");
        // The collections are read into locals before the with expression, which then replaces
        // them with fresh arrays, ordinal sets and shallow record copies. Later changes to the
        // caller's own lists and sets therefore do not reach the checks below or the plan.
        var requestWorkerRequirements = qualification.WorkerRequirements;
        var requestCapabilities = requestWorkerRequirements?.Capabilities;
        var requestNativeOperations = qualification.AllowedNativeOperations;
        var requestOutputs = qualification.Outputs;
        var requestSourceClosure = qualification.SourceClosure;
        var requestResourceDemands = qualification.ResourceDemands;
        var requestAllowedEnvironmentNames = qualification.AllowedEnvironmentNames;
        qualification = qualification with
        {
            RegisteredRecipeContent = qualification.RegisteredRecipeContent.ToArray(),
            ToolchainDirectories = qualification.ToolchainDirectories?.ToArray(),
            WorkerRequirements = requestWorkerRequirements is null
                ? null
                : requestWorkerRequirements with
                {
                    Capabilities = requestCapabilities is null
                        ? null
                        : new HashSet<string>(requestCapabilities, StringComparer.Ordinal)
                },
            AllowedNativeOperations = requestNativeOperations is null
                ? null
                : new HashSet<string>(requestNativeOperations, StringComparer.Ordinal),
            Outputs = requestOutputs is null
                ? null
                : requestOutputs.Select(item => item is null ? null : item with { }).ToArray(),
            SourceClosure = requestSourceClosure is null
                ? null
                : requestSourceClosure.Select(item => item is null ? null : item with { }).ToArray(),
            ResourceDemands = requestResourceDemands is null
                ? null
                : requestResourceDemands.Select(item => item is null ? null : item with { }).ToArray(),
            AllowedEnvironmentNames = requestAllowedEnvironmentNames is null
                ? null
                : new HashSet<string>(requestAllowedEnvironmentNames, StringComparer.Ordinal),
            IsolationBinding = qualification.IsolationBinding is null
                ? null
                : qualification.IsolationBinding with { }
        };
        // The descriptor must carry argument, toolchain-directory and environment-binding lists,
        // with no null binding, before the copy below dereferences each binding.
        if (process.Arguments is null || process.ToolchainDirectories is null ||
            process.EnvironmentBindings is null ||
            process.EnvironmentBindings.Any(item => item is null))
            throw Invalid("process_descriptor_invalid");
        // Replaces the descriptor's lists with read-only copies, with each binding record
        // shallow-copied. RequireProcessMatches and ValidateNativeProtocolShape therefore inspect
        // one fixed snapshot.
        process = process with
        {
            Arguments = Array.AsReadOnly(process.Arguments.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(process.ToolchainDirectories.ToArray()),
            EnvironmentBindings = Array.AsReadOnly(process.EnvironmentBindings
                .Select(item => item with { })
                .ToArray())
        };

        // The qualification must report every category as qualified and must carry each collection
        // the plan uses. A source closure of 0 or more than 2,048 entries also fails here, under
        // the same code.
        if (!qualification.Complete || !qualification.SourceClosureComplete ||
            !qualification.ResourceDemandsQualified || !qualification.OutputsQualified ||
            !qualification.WorkerRequirementsQualified ||
            !qualification.NativePermissionsQualified ||
            qualification.SourceClosure is null || qualification.SourceClosure.Count is < 1
                or > MaximumClosureEntries ||
            qualification.ResourceDemands is null || qualification.Outputs is null ||
            qualification.AllowedEnvironmentNames is null ||
            qualification.WorkerRequirements is null || qualification.AllowedNativeOperations is null)
            throw Invalid("work_plan_qualification_incomplete");
        // The qualification and the request must name the same account, run, node, attempt,
        // source, target, machine and workspace root.
        RequireSameCurrentContext(request, qualification);
        // Length caps per field: 200 for owners, principals and environment ids, 128 for workflow
        // ids, 4,096 for paths and 268 for the operation key. A blank or overlong value, or one
        // holding a control character, fails with the code given.
        RequireNonEmpty(originalExecutionOwner, 200, "original_execution_owner_unavailable");
        RequireNonEmpty(request.PrincipalId, 200, "workflow_principal_unavailable");
        RequireNonEmpty(request.DefinitionId, 128, "workflow_definition_unavailable");
        RequireNonEmpty(request.ProjectId, 128, "workflow_project_unavailable");
        RequireNonEmpty(request.WorkspaceId, 128, "workflow_workspace_unavailable");
        RequireNonEmpty(request.WorkspaceRoot, 4096, "workflow_workspace_root_unavailable");
        RequireNonEmpty(qualification.MaterializedWorkspaceRoot, 4096,
            "materialized_workspace_root_unavailable");
        RequireNonEmpty(qualification.DeclaredWorkspaceRoot, 4096,
            "declared_workspace_root_unavailable");
        RequireNonEmpty(request.ExecutionEnvironmentId, 200,
            "workflow_target_environment_unavailable");
        RequireNonEmpty(request.OperationKey, 268, "workflow_operation_unavailable");
        // The operationKey passed in must equal the request's key exactly, so a plan cannot be
        // built for an operation other than the one the request names.
        if (!string.Equals(operationKey, request.OperationKey, StringComparison.Ordinal))
            throw Invalid("workflow_operation_mismatch");
        // Instance, version and draft source ids are optional. Null is accepted, but a value that
        // is present must meet the same 128-character rule.
        if (request.InstanceId is not null)
            RequireNonEmpty(request.InstanceId, 128, "workflow_instance_invalid");
        if (request.VersionId is not null)
            RequireNonEmpty(request.VersionId, 128, "workflow_version_invalid");
        if (request.DraftSourceId is not null)
            RequireNonEmpty(request.DraftSourceId, 128, "workflow_draft_source_invalid");
        // SourceContentHash must be a bare 64-character hex string, while the toolchain and
        // inventory values must pass ExecutionWorkIdentityPolicy.IsDigest. A value in Digest's
        // prefixed 71-character form therefore fails this check.
        RequireHexDigest(qualification.SourceContentHash, "source_content_hash_invalid");
        RequireDigest(qualification.ExpectedToolchainDigest, "expected_toolchain_digest_invalid");
        RequireDigest(qualification.MeasuredToolchainDigest, "measured_toolchain_digest_invalid");
        RequireDigest(qualification.MeasuredInventoryDigest, "measured_inventory_digest_invalid");
        // The expected toolchain digest must equal the measured one exactly, so a plan always
        // names the toolchain that was actually measured.
        if (!string.Equals(qualification.ExpectedToolchainDigest,
            qualification.MeasuredToolchainDigest, StringComparison.Ordinal))
            throw Invalid("measured_toolchain_mismatch");
        // The worker requirement's ToolchainDigest is compared with the measured inventory digest,
        // not with the toolchain digest above. This ties worker selection to the inventory that
        // was measured.
        if (!string.Equals(qualification.WorkerRequirements.ToolchainDigest,
            qualification.MeasuredInventoryDigest, StringComparison.Ordinal))
            throw Invalid("worker_inventory_requirement_mismatch");
        // The recipe content must be non-empty and at most 1 MiB. Its SHA-256 becomes RecipeDigest
        // in both the identity and the plan.
        if (qualification.RegisteredRecipeContent.IsEmpty ||
            qualification.RegisteredRecipeContent.Length > MaximumRecipeBytes)
            throw Invalid("registered_recipe_content_unavailable");
        // Trust must be exactly "trusted" or "untrusted", because the value later decides which
        // isolation profiles pass.
        if (!IsSafeTrust(qualification.SourceTrust)) throw Invalid("source_trust_unavailable");
        RequireNonEmpty(qualification.WorkId, 128, "work_id_unavailable");
        RequireNonEmpty(qualification.JobId, 128, "job_id_unavailable");
        RequireNonEmpty(qualification.StageId, 128, "stage_id_unavailable");
        RequireNonEmpty(qualification.RecipeId, 128, "recipe_id_unavailable");
        RequireNonEmpty(qualification.RecipeVersion, 128, "recipe_version_unavailable");
        RequireNonEmpty(qualification.GraphInterfaceId, 128, "graph_interface_id_unavailable");
        RequireNonEmpty(qualification.GraphInterfaceVersion, 128,
            "graph_interface_version_unavailable");
        RequireNonEmpty(qualification.ToolchainId, 128, "toolchain_id_unavailable");
        RequireHexDigest(qualification.SourceContentHash, "source_content_hash_invalid");
        // The timeout must lie in 1..86,400,000 ms, which is at most 24 hours.
        // RequireProcessMatches then demands that the descriptor carry this same timeout.
        if (qualification.ToolchainDirectories is null ||
            qualification.TimeoutMs is <= 0 or > 86_400_000)
            throw Invalid("qualified_process_descriptor_invalid");
        // Every path check uses the worker's operating system. All three workspace roots must be
        // canonical absolute paths, and the working directory must lie within the materialized
        // root.
        var operatingSystem = qualification.WorkerRequirements.OperatingSystem;
        if (!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem) ||
            !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
                qualification.MaterializedWorkspaceRoot, operatingSystem) ||
            !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
                qualification.DeclaredWorkspaceRoot, operatingSystem) ||
            !ExecutionNativeRemotePaths.IsCanonicalAbsolute(
                request.WorkspaceRoot, operatingSystem) ||
            !ExecutionNativeRemotePaths.IsWithin(qualification.WorkingDirectory,
                qualification.MaterializedWorkspaceRoot, operatingSystem))
            throw Invalid("materialized_workspace_binding_invalid");
        // The fencing token must be positive, and the principal id must carry no leading or
        // trailing whitespace. RequireNonEmpty above rejects only blank values, so " p1" passes
        // there but fails here.
        if (request.WriterFencingToken <= 0 || !string.Equals(request.PrincipalId,
                request.PrincipalId.Trim(), StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(request.WorkspaceRoot) ||
            string.IsNullOrWhiteSpace(request.ExecutionEnvironmentId) ||
            string.IsNullOrWhiteSpace(request.OperationKey))
            throw Invalid("workflow_capability_context_invalid");

        // The recipe bytes are hashed once, and that digest is used both in the identity and in
        // the plan document.
        var recipeBytes = qualification.RegisteredRecipeContent.ToArray();
        var recipeDigest = Digest(recipeBytes);
        // Both JSON inputs must already be canonical. CanonicalJsonBytes returns the caller's own
        // bytes, and it is those bytes that get hashed.
        var graphBytes = CanonicalJsonBytes(qualification.CanonicalGraphInterfaceJson,
            MaximumGraphInterfaceBytes, "graph_interface_definition_invalid");
        var evaluatedInputBytes = CanonicalJsonBytes(qualification.EvaluatedPublicInputsCanonicalJson,
            MaximumEvaluatedInputsBytes, "evaluated_public_inputs_invalid");
        // The closure digest is computed over a sorted, validated projection of the entries, so
        // the order of the input entries does not affect it.
        var sourceClosureDigest = ComputeSourceClosureDigest(qualification.SourceClosure);
        // The set count must equal the list count, so no name may repeat. There may be at most 128
        // names, and no two may differ only in case, so FOO and Foo together fail. Each name must
        // be an identifier and must not be reserved by ExecutionInputPolicy.
        var allowed = new HashSet<string>(qualification.AllowedEnvironmentNames,
            StringComparer.Ordinal);
        if (allowed.Count != qualification.AllowedEnvironmentNames.Count ||
            allowed.Count > 128 ||
            allowed.Distinct(StringComparer.OrdinalIgnoreCase).Count() != allowed.Count ||
            allowed.Any(name => !IsEnvironmentIdentifier(name) ||
                ExecutionInputPolicy.IsReservedEnvironmentName(name)))
            throw Invalid("environment_allowlist_invalid");
        // Every environment name the candidate requests must appear in the recipe allowlist. Names
        // collapse into a set, so this check concerns membership only.
        var requestedEnvironment = untrustedInvocation.Environment.Select(item => item.Name)
            .ToHashSet(StringComparer.Ordinal);
        if (!requestedEnvironment.IsSubsetOf(allowed))
            throw Invalid("environment_not_authorized_by_recipe");
        // Operations must be distinct, must include terminal.use and may contain nothing besides
        // terminal.use and files.read. The only sets accepted are therefore {terminal.use} and
        // {terminal.use, files.read}.
        var allowedNativeOperations = new HashSet<string>(
            qualification.AllowedNativeOperations, StringComparer.Ordinal);
        if (allowedNativeOperations.Count != qualification.AllowedNativeOperations.Count ||
            !allowedNativeOperations.Contains("terminal.use") ||
            allowedNativeOperations.Any(operation =>
                operation is not ("terminal.use" or "files.read")))
            throw Invalid("native_permission_projection_invalid");
        // Capabilities are copied into a fresh ordinal set. Each capability, and the operating
        // system and architecture when present, must be a requirement token.
        var sourceCapabilities = qualification.WorkerRequirements.Capabilities;
        if (sourceCapabilities is null) throw Invalid("worker_requirements_invalid");
        var workerRequirements = qualification.WorkerRequirements with
        {
            Capabilities = new HashSet<string>(sourceCapabilities, StringComparer.Ordinal)
        };
        if (workerRequirements.Capabilities is null ||
            workerRequirements.Capabilities.Any(string.IsNullOrWhiteSpace) ||
            workerRequirements.Capabilities.Count != sourceCapabilities.Count ||
            workerRequirements.OperatingSystem is not null &&
            !IsRequirementToken(workerRequirements.OperatingSystem) ||
            workerRequirements.Architecture is not null &&
            !IsRequirementToken(workerRequirements.Architecture) ||
            workerRequirements.Capabilities.Any(capability =>
                !IsRequirementToken(capability)))
            throw Invalid("worker_requirements_invalid");
        // The isolation policy checks the binding against the worker OS, the container image and
        // runtime, and the process, CPU and memory limits. It returns the binding that the plan
        // stores.
        ExecutionNativeIsolationBinding isolationBinding;
        try
        {
            isolationBinding = ExecutionNativeIsolationPolicy.RequirePlanConfiguration(
                qualification.IsolationBinding, workerRequirements.OperatingSystem,
                qualification.ContainerImageDigest, qualification.ContainerRuntimeId,
                qualification.ProcessLimit, qualification.CpuLimitMillicores,
                qualification.ProcessMemoryLimitBytes);
        }
        catch (ExecutionNativeIsolationPolicyException exception)
        {
            // The policy's own failure code becomes the plan error code unchanged.
            throw Invalid(exception.Code, exception);
        }
        // Couples the isolation profile to source trust: trusted-host-v1 requires "trusted", and
        // each of the other three named profiles requires "untrusted". Since && binds tighter than
        // ||, each clause pairs one profile test with its trust test. A profile not named here
        // passes whatever the trust value.
        if (isolationBinding.IsolationProfile == "trusted-host-v1" &&
            !string.Equals(qualification.SourceTrust, "trusted", StringComparison.Ordinal) ||
            isolationBinding.IsolationProfile is "windows-lpac-v1" or "linux-podman-v1"
                or "linux-mxc-bwrap-v1" &&
            !string.Equals(qualification.SourceTrust, "untrusted", StringComparison.Ordinal))
            throw Invalid("isolation_source_trust_mismatch");
        // Parameters and environment are snapshotted once, so the identity digests and the later
        // validation work from the same values.
        var parameters = SnapshotParameters(untrustedInvocation.Parameters);
        var environment = SnapshotEnvironment(untrustedInvocation);
        // The identity combines request fields, qualification fields and the digests computed
        // above. executionId becomes ResultId, and ToolchainDigest uses the expected digest, which
        // the earlier check has shown equals the measured one.
        var identity = new ExecutionWorkIdentity
        {
            ContractVersion = "dramenex.execution.v1",
            AccountId = request.AccountId,
            WorkId = qualification.WorkId,
            SourceClosureDigest = sourceClosureDigest,
            RecipeId = qualification.RecipeId,
            RecipeVersion = qualification.RecipeVersion,
            RecipeDigest = recipeDigest,
            GraphInterfaceId = qualification.GraphInterfaceId,
            GraphInterfaceVersion = qualification.GraphInterfaceVersion,
            GraphInterfaceDigest = Digest(graphBytes),
            ParameterDigest = ExecutionInputPolicy.ComputeParameterDigest(parameters),
            EnvironmentDigest = ExecutionInputPolicy.ComputeEnvironmentDigest(environment),
            WorkerTargetId = request.TargetId,
            WorkerMachineId = request.MachineId,
            ToolchainId = qualification.ToolchainId,
            ToolchainDigest = qualification.ExpectedToolchainDigest,
            JobId = qualification.JobId,
            StageId = qualification.StageId,
            AttemptId = request.AttemptId,
            AttemptNumber = request.AttemptNumber,
            PreviousAttemptId = previousAttemptId,
            RunId = request.RunId,
            NodeId = request.NodeId,
            OperationKey = request.OperationKey,
            ResultId = executionId
        };
        // ExecutionInputPolicy derives the authoritative invocation from the identity, arguments,
        // snapshots and allowlist. The plan stores this result, never the candidate itself.
        ValidatedExecutionInvocationInput authoritativeInvocation;
        try
        {
            authoritativeInvocation = ExecutionInputPolicy.Require(
                identity, untrustedInvocation.Arguments, parameters, environment, allowed);
        }
        catch (ExecutionIdentityValidationException failure)
        {
            // Identity validation codes pass through as plan error codes.
            throw Invalid(failure.Code);
        }
        // The recomputed invocation digest must equal the digest the candidate carried. Otherwise
        // the plan is refused with invocation_changed_during_plan.
        if (!string.Equals(authoritativeInvocation.InvocationDigest,
            untrustedInvocation.InputDigest, StringComparison.Ordinal))
            throw Invalid("invocation_changed_during_plan");
        // The descriptor is tied to the validated invocation and to the qualification. A full
        // protocol request is then built only so that the protocol validator can check its shape.
        RequireProcessMatches(process, authoritativeInvocation, qualification);
        ValidateNativeProtocolShape(authoritativeInvocation, process, allowed, executionId);
        // The caller's owner must match the request's owner exactly. The earlier RequireNonEmpty
        // call checked only the shape of the value.
        if (string.IsNullOrWhiteSpace(originalExecutionOwner) ||
            !string.Equals(originalExecutionOwner, request.OriginalExecutionOwner, StringComparison.Ordinal))
            throw Invalid("original_execution_owner_mismatch");
        // Each demand needs a reference id and 1..256 units. Demands are copied and sorted by id,
        // ordinally, and then by units.
        var demands = qualification.ResourceDemands.Select(demand =>
        {
            if (demand is null || string.IsNullOrWhiteSpace(demand.ResourceReferenceId) ||
                demand.Units is < 1 or > 256)
                throw Invalid("resource_demands_invalid");
            return demand with { };
        }).OrderBy(demand => demand.ResourceReferenceId, StringComparer.Ordinal)
            .ThenBy(demand => demand.Units).ToArray();
        // A reference id that appears twice is refused. For example, two demands for r1 with 2 and
        // 4 units fail as resource_demands_duplicate.
        if (demands.GroupBy(demand => demand.ResourceReferenceId, StringComparer.Ordinal)
            .Any(group => group.Count() > 1))
            throw Invalid("resource_demands_duplicate");
        // At most 512 outputs are allowed, none of them null. This is checked before the
        // projection below dereferences each output.
        if (qualification.Outputs.Count > 512 || qualification.Outputs.Any(output => output is null))
            throw Invalid("output_declarations_invalid");
        var outputDeclarations = qualification.Outputs.Select(output =>
        {
            // Whatever ValidateRelativePath throws is not caught here and propagates unchanged.
            ExecutionResultManifestPolicy.ValidateRelativePath(output.RelativePath);
            RequireNonEmpty(output.Kind, 128, "output_kind_invalid");
            RequireNonEmpty(output.MediaType, 256, "output_media_type_invalid");
            if (output.RawReportFormat is not null)
                RequireNonEmpty(output.RawReportFormat, 64, "output_report_format_invalid");
            // RawReportFormat is required exactly when Kind is raw-test-report and forbidden
            // otherwise. Since && binds before ||, the condition is two paired clauses.
            if (output.Kind == "raw-test-report" &&
                    output.RawReportFormat is null ||
                output.Kind != "raw-test-report" &&
                    output.RawReportFormat is not null)
                throw Invalid("output_report_format_invalid");
            return output with { };
        }).OrderBy(output => output.RelativePath, StringComparer.Ordinal)
            .ThenBy(output => output.Kind, StringComparer.Ordinal).ToArray();
        // Paths must be distinct ignoring case, even though the sort above is ordinal. For
        // example, out/a.txt and OUT/A.txt cannot both be declared.
        if (outputDeclarations.Select(output => output.RelativePath)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            outputDeclarations.Length)
            throw Invalid("output_declarations_duplicate");
        // The validated arguments are serialized under JsonOptions and hashed. The process
        // document stores only this digest, not the arguments themselves.
        var nativeArgumentBytes = SerializeArguments(authoritativeInvocation.Arguments);
        // The process fields come from the qualification, which RequireProcessMatches has already
        // tied to the descriptor. The isolation and container settings appear here and again on
        // the plan, and Serialize requires both copies to agree.
        var process0 = new ExecutionNativeWorkPlanProcessDocument(
            qualification.Executable,
            qualification.WorkingDirectory,
            qualification.TimeoutMs,
            qualification.ToolchainDirectories.ToArray(),
            Digest(nativeArgumentBytes),
            qualification.LogicalExecutable)
        {
            IsolationBinding = isolationBinding with { },
            ContainerImageDigest = qualification.ContainerImageDigest,
            ContainerRuntimeId = qualification.ContainerRuntimeId,
            ProcessLimit = qualification.ProcessLimit,
            CpuLimitMillicores = qualification.CpuLimitMillicores,
            ProcessMemoryLimitBytes = qualification.ProcessMemoryLimitBytes
        };
        // Capabilities are sorted ordinally so that equal sets produce identical plan JSON.
        var requirements = new ExecutionNativeWorkPlanWorkerRequirementsDocument(
            workerRequirements.OperatingSystem,
            workerRequirements.Architecture,
            workerRequirements.ToolchainDigest,
            workerRequirements.Capabilities.OrderBy(value => value, StringComparer.Ordinal).ToArray());
        // The workflow section records the request's context together with both workspace roots
        // from the qualification and the sorted native operations.
        var workflow = new ExecutionNativeWorkPlanWorkflowDocument(
            request.PrincipalId, request.DefinitionId, request.InstanceId, request.VersionId,
            request.DraftSourceId, request.ProjectId, request.WorkspaceId,
            qualification.MaterializedWorkspaceRoot, qualification.DeclaredWorkspaceRoot,
            request.ExecutionEnvironmentId, request.NodeId, request.AttemptId,
            request.AttemptNumber, request.OperationKey, originalExecutionOwner,
            request.WriterFencingToken,
            allowedNativeOperations.OrderBy(value => value, StringComparer.Ordinal).ToArray());
        // Every collection passed here has been sorted or normalized, so equal inputs serialize to
        // identical bytes. NativeOperationId and the isolation fields are set through the
        // initializer after the constructor runs.
        return new ExecutionNativeWorkPlanDocument(
            CurrentPlanVersion,
            identity,
            authoritativeInvocation.InvocationDigest,
            ExecutionInvocationSnapshot.Serialize(authoritativeInvocation),
            Digest(evaluatedInputBytes),
            request.SourceKind,
            request.SourceId,
            request.SourceContentHash,
            qualification.SourceTrust,
            recipeDigest,
            identity.GraphInterfaceDigest,
            qualification.ToolchainId,
            qualification.ExpectedToolchainDigest,
            request.WriterFencingToken,
            originalExecutionOwner,
            workflow,
            process0,
            demands,
            requirements,
            allowedNativeOperations.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            outputDeclarations,
            allowed.OrderBy(name => name, StringComparer.Ordinal).ToArray())
        {
            NativeOperationId = executionId,
            IsolationBinding = isolationBinding with { },
            ContainerImageDigest = qualification.ContainerImageDigest,
            ContainerRuntimeId = qualification.ContainerRuntimeId,
            ProcessLimit = qualification.ProcessLimit,
            CpuLimitMillicores = qualification.CpuLimitMillicores,
            ProcessMemoryLimitBytes = qualification.ProcessMemoryLimitBytes
        };
    }

    /// <summary>
    /// Deserialize calls this on every parsed plan, so these checks guard reading as well as
    /// writing.
    /// </summary>
    internal static byte[] Serialize(ExecutionNativeWorkPlanDocument plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The plan is refused if its version differs, if NativeOperationId breaks Build's
        // execution id rules, if the worker OS is unsupported, or if any top-level isolation or
        // container setting differs from the copy on Process. IsolationBinding supports with, and
        // != compares it by value.
        if (plan.Version != CurrentPlanVersion ||
            string.IsNullOrWhiteSpace(plan.NativeOperationId) ||
            plan.NativeOperationId.Length > 200 ||
            plan.NativeOperationId.Any(char.IsControl) ||
            plan.Process is null || plan.WorkerRequirements is null ||
            !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(
                plan.WorkerRequirements.OperatingSystem) ||
            plan.IsolationBinding is null || plan.Process.IsolationBinding is null ||
            plan.IsolationBinding != plan.Process.IsolationBinding ||
            plan.ContainerImageDigest != plan.Process.ContainerImageDigest ||
            plan.ContainerRuntimeId != plan.Process.ContainerRuntimeId ||
            plan.ProcessLimit != plan.Process.ProcessLimit ||
            plan.CpuLimitMillicores != plan.Process.CpuLimitMillicores ||
            plan.ProcessMemoryLimitBytes != plan.Process.ProcessMemoryLimitBytes)
            throw Invalid("unsupported_plan_version");
        // The isolation policy and the trust coupling are rechecked exactly as in Build, so a
        // hand-edited plan cannot pair a profile with the wrong trust value.
        try
        {
            ExecutionNativeIsolationPolicy.RequirePlanConfiguration(
                plan.IsolationBinding, plan.WorkerRequirements.OperatingSystem,
                plan.ContainerImageDigest, plan.ContainerRuntimeId, plan.ProcessLimit,
                plan.CpuLimitMillicores, plan.ProcessMemoryLimitBytes);
        }
        catch (ExecutionNativeIsolationPolicyException exception)
        {
            throw Invalid(exception.Code, exception);
        }
        if (plan.IsolationBinding.IsolationProfile == "trusted-host-v1" &&
            !string.Equals(plan.SourceTrust, "trusted", StringComparison.Ordinal) ||
            plan.IsolationBinding.IsolationProfile is "windows-lpac-v1" or "linux-podman-v1"
                or "linux-mxc-bwrap-v1" &&
            !string.Equals(plan.SourceTrust, "untrusted", StringComparison.Ordinal))
            throw Invalid("isolation_source_trust_mismatch");
        // A result that is empty or larger than 2,097,152 bytes is refused.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(plan, JsonOptions);
        if (bytes.Length > MaximumPlanBytes || bytes.Length == 0)
            throw Invalid("work_plan_size_invalid");
        return bytes;
    }

    /// <summary>
    /// Accepts a plan only if serializing it again gives the same bytes. Added whitespace,
    /// reordered properties, different escaping or an unknown property all cause rejection, and
    /// Serialize's checks run on every plan read.
    /// </summary>
    internal static ExecutionNativeWorkPlanDocument Deserialize(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The cap applies to the UTF-8 encoding. For example, 1,000,000 characters of 3 bytes each
        // give 3,000,000 bytes and fail.
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        if (bytes.Length > MaximumPlanBytes || bytes.Length == 0)
            throw Invalid("work_plan_size_invalid");
        try
        {
            var plan = JsonSerializer.Deserialize<ExecutionNativeWorkPlanDocument>(
                bytes, JsonOptions) ?? throw Invalid("work_plan_invalid");
            // Plan exceptions thrown by Serialize pass through unchanged, because only
            // JsonException is caught below.
            if (!Serialize(plan).AsSpan().SequenceEqual(bytes))
                throw Invalid("work_plan_not_canonical");
            return plan;
        }
        catch (JsonException exception)
        {
            throw Invalid("work_plan_invalid", exception);
        }
    }

    /// <summary>
    /// Plan digests use the same prefixed lowercase hex form as every other digest here. Callers
    /// pass it the bytes that Serialize produced.
    /// </summary>
    internal static string ComputePlanDigest(ReadOnlySpan<byte> bytes) => Digest(bytes);

    internal static ValidatedExecutionWorkIdentitySnapshot ValidateIdentity(
        ExecutionWorkIdentity identity)
    {
        try
        {
            // Delegates to the identity policy and converts its exception into the planner's
            // exception with the same code.
            return ExecutionWorkIdentityPolicy.Require(identity);
        }
        catch (ExecutionIdentityValidationException failure)
        {
            throw Invalid(failure.Code);
        }
    }

    /// <summary>
    /// Compares the 25 identity fields with ==, so a difference in any single field, including
    /// AttemptNumber or PreviousAttemptId, makes the identities unequal. It lists the same fields
    /// as ToIdentityDto, and a field missing here would be ignored by the comparison.
    /// </summary>
    internal static bool SameIdentity(ValidatedExecutionWorkIdentitySnapshot left,
        ValidatedExecutionWorkIdentitySnapshot right) =>
        left.ContractVersion == right.ContractVersion && left.AccountId == right.AccountId &&
        left.WorkId == right.WorkId && left.SourceClosureDigest == right.SourceClosureDigest &&
        left.RecipeId == right.RecipeId && left.RecipeVersion == right.RecipeVersion &&
        left.RecipeDigest == right.RecipeDigest &&
        left.GraphInterfaceId == right.GraphInterfaceId &&
        left.GraphInterfaceVersion == right.GraphInterfaceVersion &&
        left.GraphInterfaceDigest == right.GraphInterfaceDigest &&
        left.ParameterDigest == right.ParameterDigest &&
        left.EnvironmentDigest == right.EnvironmentDigest &&
        left.WorkerTargetId == right.WorkerTargetId &&
        left.WorkerMachineId == right.WorkerMachineId &&
        left.ToolchainId == right.ToolchainId && left.ToolchainDigest == right.ToolchainDigest &&
        left.JobId == right.JobId && left.StageId == right.StageId &&
        left.AttemptId == right.AttemptId && left.AttemptNumber == right.AttemptNumber &&
        left.PreviousAttemptId == right.PreviousAttemptId && left.RunId == right.RunId &&
        left.NodeId == right.NodeId && left.OperationKey == right.OperationKey &&
        left.ResultId == right.ResultId;

    /// <summary>
    /// Copies the same 25 fields back into the DTO. This is used by SerializeWorkIdentity and by
    /// the protocol shape check.
    /// </summary>
    internal static ExecutionWorkIdentity ToIdentityDto(
        ValidatedExecutionWorkIdentitySnapshot identity) =>
        new()
        {
            ContractVersion = identity.ContractVersion,
            AccountId = identity.AccountId,
            WorkId = identity.WorkId,
            SourceClosureDigest = identity.SourceClosureDigest,
            RecipeId = identity.RecipeId,
            RecipeVersion = identity.RecipeVersion,
            RecipeDigest = identity.RecipeDigest,
            GraphInterfaceId = identity.GraphInterfaceId,
            GraphInterfaceVersion = identity.GraphInterfaceVersion,
            GraphInterfaceDigest = identity.GraphInterfaceDigest,
            ParameterDigest = identity.ParameterDigest,
            EnvironmentDigest = identity.EnvironmentDigest,
            WorkerTargetId = identity.WorkerTargetId,
            WorkerMachineId = identity.WorkerMachineId,
            ToolchainId = identity.ToolchainId,
            ToolchainDigest = identity.ToolchainDigest,
            JobId = identity.JobId,
            StageId = identity.StageId,
            AttemptId = identity.AttemptId,
            AttemptNumber = identity.AttemptNumber,
            PreviousAttemptId = identity.PreviousAttemptId,
            RunId = identity.RunId,
            NodeId = identity.NodeId,
            OperationKey = identity.OperationKey,
            ResultId = identity.ResultId
        };

    /// <summary>
    /// Uses default naming and a fresh options instance on each call, not the plan's Web camelCase
    /// options and unmapped-member rule.
    /// </summary>
    internal static string SerializeWorkIdentity(ValidatedExecutionWorkIdentitySnapshot identity) =>
        JsonSerializer.Serialize(ToIdentityDto(identity),
            new JsonSerializerOptions { MaxDepth = 32 });

    /// <summary>
    /// Writes compact JSON with a fixed property order: version 1, the invocation, then a process
    /// object holding executable, workingDirectory, timeoutMs and toolchainDirectories. The process
    /// object does not carry the descriptor's environment bindings or arguments.
    /// </summary>
    internal static string SerializeInvocationBinding(
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process)
    {
        var invocationJson = ExecutionInvocationSnapshot.Serialize(invocation);
        // Parsing the invocation JSON and then writing it with WriteTo embeds it as a JSON value
        // rather than as an escaped string.
        using var invocationDocument = JsonDocument.Parse(invocationJson);
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes it into the stream before the
        // length check reads stream.Length.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
            Indented = false,
            SkipValidation = false
        }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WritePropertyName("invocation");
            invocationDocument.RootElement.WriteTo(writer);
            writer.WritePropertyName("process");
            writer.WriteStartObject();
            writer.WriteString("executable", process.Executable);
            writer.WriteString("workingDirectory", process.WorkingDirectory);
            writer.WriteNumber("timeoutMs", process.TimeoutMs);
            writer.WritePropertyName("toolchainDirectories");
            writer.WriteStartArray();
            foreach (var directory in process.ToolchainDirectories)
                writer.WriteStringValue(directory);
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // The binding JSON must be non-empty and within the plan byte cap.
        if (stream.Length > MaximumPlanBytes || stream.Length == 0)
            throw Invalid("canonical_invocation_size_invalid");
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Rebuilds a descriptor from a stored plan and a validated invocation. Executable, working
    /// directory, timeout and toolchain directories come from the plan, and arguments and
    /// environment come from the invocation.
    /// </summary>
    internal static DurableNativeExecutionProcessDescriptor ToProcessDescriptor(
        ExecutionNativeWorkPlanDocument plan,
        ValidatedExecutionInvocationInput invocation,
        string payloadHash)
    {
        // Literal entries get a value and no handle, and secret handles get a handle and no value,
        // all sorted by name. This is the pairing RequireProcessMatches accepts. For example,
        // literal A=1 plus secret B gives (A, "1", null) followed by (B, null, handle).
        var bindings = invocation.Environment
            .Select(pair => new DurableNativeExecutionEnvironmentBinding(pair.Key,
                pair.Value, null))
            .Concat(invocation.SecretHandles.Select(item =>
                new DurableNativeExecutionEnvironmentBinding(item.Name,
                    null, item.ValueOrHandle)))
            .OrderBy(item => item.Name, StringComparer.Ordinal)
            .ToArray();
        return new DurableNativeExecutionProcessDescriptor(payloadHash,
            plan.Process.Executable,
            Array.AsReadOnly(invocation.Arguments.ToArray()),
            plan.Process.WorkingDirectory, plan.Process.TimeoutMs,
            Array.AsReadOnly(plan.Process.ToolchainDirectories.ToArray()),
            Array.AsReadOnly(bindings));
    }

    /// <summary>
    /// Produces a digest that does not depend on entry order. The entries are validated and sorted
    /// by repository id, written as a compact JSON array of repositoryId, commitId and treeDigest
    /// objects, and the result is hashed.
    /// </summary>
    internal static string ComputeSourceClosureDigest(
        IReadOnlyList<ExecutionNativeWorkSourceEntry> closure)
    {
        if (closure.Count is < 1 or > MaximumClosureEntries)
            throw Invalid("source_closure_incomplete");
        // Nulls are rejected before the sort, which reads RepositoryId from each entry.
        if (closure.Any(item => item is null)) throw Invalid("source_closure_invalid");
        var ordered = closure.OrderBy(item => item.RepositoryId, StringComparer.Ordinal).ToArray();
        // Each repository id must be non-blank, at most 256 characters, free of control characters
        // and outer whitespace, and unique, so the ordinal sort gives one fixed order. Each commit
        // must pass IsImmutableCommit, and each tree digest must pass IsDigest.
        if (ordered.Any(item => item is null || string.IsNullOrWhiteSpace(item.RepositoryId) ||
            item.RepositoryId.Length > 256 || item.RepositoryId.Any(char.IsControl) ||
            item.RepositoryId != item.RepositoryId.Trim() || !IsImmutableCommit(item.CommitId) ||
            !ExecutionWorkIdentityPolicy.IsDigest(item.TreeDigest)) ||
            ordered.Select(item => item.RepositoryId).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
            throw Invalid("source_closure_invalid");
        using var stream = new MemoryStream();
        // With default options the writer emits compact output. Disposing it before ToArray
        // flushes the bytes into the stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            foreach (var item in ordered)
            {
                writer.WriteStartObject();
                writer.WriteString("repositoryId", item.RepositoryId);
                writer.WriteString("commitId", item.CommitId);
                writer.WriteString("treeDigest", item.TreeDigest);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        return Digest(stream.ToArray());
    }
    /// <summary>
    /// Each listed field must match ordinally. The qualification's DeclaredWorkspaceRoot is
    /// compared with the request's WorkspaceRoot, since the two carry different names.
    /// </summary>
    static void RequireSameCurrentContext(
        ExecutionNativeWorkPlanQualificationRequest request,
        ExecutionNativeWorkPlanQualification qualification)
    {
        if (!string.Equals(qualification.AccountId, request.AccountId, StringComparison.Ordinal) ||
            !string.Equals(qualification.RunId, request.RunId, StringComparison.Ordinal) ||
            !string.Equals(qualification.NodeId, request.NodeId, StringComparison.Ordinal) ||
            !string.Equals(qualification.AttemptId, request.AttemptId, StringComparison.Ordinal) ||
            qualification.AttemptNumber != request.AttemptNumber ||
            !string.Equals(qualification.SourceKind, request.SourceKind, StringComparison.Ordinal) ||
            !string.Equals(qualification.SourceId, request.SourceId, StringComparison.Ordinal) ||
            !string.Equals(qualification.SourceContentHash, request.SourceContentHash, StringComparison.Ordinal) ||
            !string.Equals(qualification.TargetId, request.TargetId, StringComparison.Ordinal) ||
            !string.Equals(qualification.MachineId, request.MachineId, StringComparison.Ordinal) ||
            !string.Equals(qualification.DeclaredWorkspaceRoot, request.WorkspaceRoot,
                StringComparison.Ordinal))
            throw Invalid("work_plan_current_binding_mismatch");
    }

    static void RequireProcessMatches(
        DurableNativeExecutionProcessDescriptor process,
        ValidatedExecutionInvocationInput invocation,
        ExecutionNativeWorkPlanQualification qualification)
    {
        // The arguments must equal the invocation's in order. There may be at most 256 arguments,
        // 64 toolchain directories and 128 bindings, and paths must be non-blank and at most 4,096
        // characters. Executable, working directory, timeout and the toolchain directory sequence
        // must all equal the qualification's values.
        if (process.Arguments is null || process.ToolchainDirectories is null ||
            process.EnvironmentBindings is null ||
            !process.Arguments.SequenceEqual(invocation.Arguments, StringComparer.Ordinal) ||
            process.TimeoutMs is < 1 or > 86_400_000 ||
            process.Arguments.Count > 256 || process.ToolchainDirectories.Count > 64 ||
            process.EnvironmentBindings.Count > 128 ||
            string.IsNullOrWhiteSpace(process.Executable) || process.Executable.Length > 4_096 ||
            string.IsNullOrWhiteSpace(process.WorkingDirectory) ||
            process.WorkingDirectory.Length > 4_096 ||
            process.ToolchainDirectories.Any(path => string.IsNullOrWhiteSpace(path) ||
                path.Length > 4_096) ||
            !string.Equals(process.Executable, qualification.Executable, StringComparison.Ordinal) ||
            !string.Equals(process.WorkingDirectory, qualification.WorkingDirectory,
                StringComparison.Ordinal) ||
            process.TimeoutMs != qualification.TimeoutMs ||
            !process.ToolchainDirectories.SequenceEqual(qualification.ToolchainDirectories,
                StringComparer.Ordinal))
            throw Invalid("process_descriptor_invalid");
        // Literals map to (false, value) and secret handles to (true, handle). Dictionary.Add
        // throws ArgumentException if a name appears twice across the two lists, and that
        // exception is not converted into a plan error.
        var expected = new Dictionary<string, (bool Secret, string Value)>(StringComparer.Ordinal);
        foreach (var pair in invocation.Environment)
            expected.Add(pair.Key, (false, pair.Value));
        foreach (var item in invocation.SecretHandles)
            expected.Add(item.Name, (true, item.ValueOrHandle));
        // With equal counts, unique names and every name expected, the descriptor's bindings match
        // the expected set exactly.
        if (process.EnvironmentBindings.Count != expected.Count)
            throw Invalid("process_environment_mismatch");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in process.EnvironmentBindings)
        {
            // A secret binding needs a null literal and the matching handle, and a literal binding
            // needs the matching value and a null handle.
            if (binding is null || !seen.Add(binding.Name) ||
                !expected.TryGetValue(binding.Name, out var expectedValue) ||
                (expectedValue.Secret
                    ? binding.LiteralValue is not null || binding.OpaqueHandle != expectedValue.Value
                    : binding.LiteralValue != expectedValue.Value || binding.OpaqueHandle is not null))
                throw Invalid("process_environment_mismatch");
        }
    }
    static void ValidateNativeProtocolShape(
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process,
        IReadOnlySet<string> allowedEnvironmentNames,
        string executionId)
    {
        // A literal-only binding becomes kind literal and a handle-only binding becomes
        // secret_handle. A binding that has both or neither fails.
        var bindings = process.EnvironmentBindings.Select(binding =>
            binding.LiteralValue is { } literal && binding.OpaqueHandle is null
                ? new ExecutionNativeWorkEnvironmentBinding { ContractVersion = "dramenex.native-work.v1",
                    Name = binding.Name, Kind = "literal", ValueOrHandle = literal }
                : binding.LiteralValue is null && binding.OpaqueHandle is { } handle
                    ? new ExecutionNativeWorkEnvironmentBinding { ContractVersion = "dramenex.native-work.v1",
                        Name = binding.Name, Kind = "secret_handle", ValueOrHandle = handle }
                    : throw Invalid("process_environment_mismatch")).ToArray();
        // The request is built only to be validated and is then discarded. Its GrantFence is the
        // fixed marker plan-shape-only.
        var request = new ExecutionNativeWorkRequest
        {
            ContractVersion = "dramenex.native-work.v1",
            AccountId = invocation.Identity.AccountId,
            MachineId = invocation.Identity.WorkerMachineId,
            TargetId = invocation.Identity.WorkerTargetId,
            ExecutionId = executionId,
            GrantFence = "plan-shape-only",
            WorkIdentity = ToIdentityDto(invocation.Identity),
            InvocationDigest = invocation.InvocationDigest,
            Executable = process.Executable,
            Arguments = invocation.Arguments,
            Parameters = invocation.Parameters,
            WorkingDirectory = process.WorkingDirectory,
            TimeoutMs = process.TimeoutMs,
            ToolchainDirectories = process.ToolchainDirectories,
            EnvironmentBindings = bindings
        };
        try
        {
            // The route binding repeats the identity's account, machine and target together with
            // the execution id, so the validator sees the request and the route agree.
            ExecutionNativeWorkProtocol.Require(request,
                new ExecutionNativeWorkRouteBinding(invocation.Identity.AccountId,
                    invocation.Identity.WorkerMachineId, invocation.Identity.WorkerTargetId,
                    executionId), allowedEnvironmentNames);
        }
        catch (ExecutionNativeWorkProtocolException protocolFailure)
        {
            throw Invalid(protocolFailure.Code);
        }
    }
    static IReadOnlyList<ExecutionParameter> SnapshotParameters(
        IReadOnlyList<ExecutionParameter> parameters)
    {
        // A null list, more than 256 parameters or any null entry fails. Each parameter record is
        // shallow-copied into a read-only array.
        if (parameters is null || parameters.Count > 256 ||
            parameters.Any(parameter => parameter is null))
            throw Invalid("invocation_parameters_invalid");
        return Array.AsReadOnly(parameters.Select(parameter => parameter with { }).ToArray());
    }
    /// <summary>
    /// An entry of kind Literal becomes a literal entry, and every other kind becomes a secret
    /// handle entry carrying the same ValueOrHandle.
    /// </summary>
    static IReadOnlyList<ExecutionEnvironmentEntry> SnapshotEnvironment(
        ExecutionNativeWorkInvocationCandidate invocation) =>
        Array.AsReadOnly(invocation.Environment.Select(item => item.Kind ==
                ExecutionEnvironmentEntryKind.Literal
            ? ExecutionEnvironmentEntry.Literal(item.Name, item.ValueOrHandle)
            : ExecutionEnvironmentEntry.SecretHandle(item.Name, item.ValueOrHandle)).ToArray());

    /// <summary>
    /// The arguments become a JSON array under JsonOptions, whose hash is the process document's
    /// argument digest.
    /// </summary>
    static byte[] SerializeArguments(IReadOnlyList<string> arguments) =>
        JsonSerializer.SerializeToUtf8Bytes(arguments, JsonOptions);

    /// <summary>
    /// Accepts JSON only if it is already canonical and returns the caller's own bytes. For
    /// example, {"b":1,"a":2} fails because its canonical form is {"a":2,"b":1}, and {"a": 2} fails
    /// because of the space.
    /// </summary>
    static byte[] CanonicalJsonBytes(string? json, int maxBytes, string errorCode)
    {
        if (string.IsNullOrWhiteSpace(json)) throw Invalid(errorCode);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        if (bytes.Length == 0 || bytes.Length > maxBytes) throw Invalid(errorCode);
        try
        {
            // The default document options reject comments and trailing commas with JsonException,
            // which is mapped to the given code below.
            using var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 32 });
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream,
                new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default }))
                WriteCanonical(document.RootElement, writer);
            // Any byte difference between the rewritten form and the input, including escaping, is
            // refused.
            if (!stream.ToArray().AsSpan().SequenceEqual(bytes)) throw Invalid(errorCode);
            return bytes;
        }
        catch (JsonException exception)
        {
            throw Invalid(errorCode, exception);
        }
    }

    /// <summary>
    /// Writes one value in canonical form, recursing into objects and arrays, and rejects any value
    /// kind not listed here.
    /// </summary>
    static void WriteCanonical(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Properties are sorted by ordinal name, which compares UTF-16 code units. Arrays
                // keep their order.
                foreach (var property in element.EnumerateObject()
                    .OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(property.Value, writer);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    WriteCanonical(item, writer);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // Strings are re-escaped by the writer's encoder, so input escaped differently
                // fails the comparison.
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are copied as their raw text, so 1.0 and 1 stay distinct and each input
                // keeps its own form.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: false);
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                throw Invalid("canonical_json_kind_invalid");
        }
    }

    /// <summary>
    /// The result is "sha256:" followed by 64 lowercase hex characters, 71 characters in all.
    /// </summary>
    static string Digest(ReadOnlySpan<byte> bytes) =>
        "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    static void RequireDigest(string? value, string code)
    {
        if (!ExecutionWorkIdentityPolicy.IsDigest(value)) throw Invalid(code);
    }

    static void RequireHexDigest(string? value, string code)
    {
        // Exactly 64 hex characters of either case, with no prefix. A Digest result is 71
        // characters and fails.
        if (value is null || value.Length != 64 ||
            value.Any(character => !Uri.IsHexDigit(character))) throw Invalid(code);
    }

    static void RequireNonEmpty(string? value, int maximumLength, string code)
    {
        // Length counts UTF-16 code units.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength ||
            value.Any(char.IsControl)) throw Invalid(code);
    }

    static bool IsSafeTrust(string? trust) =>
        trust is "trusted" or "untrusted";
    /// <summary>
    /// 1..128 characters, starting with a letter or underscore and continuing with ASCII letters,
    /// digits or underscores. For example, _A1 passes and 1A fails.
    /// </summary>
    static bool IsEnvironmentIdentifier(string? value) =>
        value is { Length: > 0 and <= 128 } &&
        (char.IsAsciiLetter(value[0]) || value[0] == '_') &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
    /// <summary>
    /// 1..128 characters of ASCII letters, digits, '-', '.' or '_'. For example, x86_64 passes and
    /// a value containing a space fails.
    /// </summary>
    static bool IsRequirementToken(string? value) =>
        value is { Length: > 0 and <= 128 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');

    /// <summary>
    /// 40 or 64 hex characters, all lowercase. The same string with an uppercase digit fails.
    /// </summary>
    static bool IsImmutableCommit(string? value) =>
        value is { Length: 40 or 64 } && value.All(Uri.IsHexDigit) &&
        value == value.ToLowerInvariant();

    /// <summary>
    /// When an inner exception is given, its message replaces the code as the exception message,
    /// and the inner exception itself is not attached.
    /// </summary>
    static ExecutionNativeWorkPlanException Invalid(string code, Exception? inner = null) => new(code, inner?.Message ?? code);
}
