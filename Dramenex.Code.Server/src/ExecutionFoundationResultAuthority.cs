/*
 * Admits attempt-scoped artifacts and builds result-reuse bindings on top of one durable work
 * authority and one result store, both created in the constructor. Admission checks the request's
 * shape, resolves the producer and its current identity through the work authority, asks the
 * optional attestor, and then checks the attestor's decision against the request. Reuse binding
 * resolves the producer, finds its single durable-v1 command execution row, and loads a
 * sealed-evidence plan if the producer succeeded or a current-replay plan otherwise. It then
 * checks the isolation configuration and, for success, the started-isolation proof. The
 * requirement, grant, target and lifecycle lookups return null or false, and GetReadiness reports
 * a fixed list of missing capabilities.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Trusted server-only result authority assembly for production storage lifecycle.</summary>
public sealed class ExecutionFoundationResultAuthority :
    ITrustedExecutionArtifactCollectorAuthority,
    IExecutionResultProducerAuthority,
    IExecutionResultReuseAuthority,
    IExecutionOutputLifecycleAuthority
{
    /// <summary>
    /// Handed to the work authority, and used directly only by ResolveWorkBindingAsync to open a
    /// short-lived context for the command execution lookup.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    /// <summary>
    /// Resolves producers and current identities and persists receipts for this class. It is also
    /// exposed as the artifact admission authority and fills both work parameters of the result
    /// store.
    /// </summary>
    private readonly DurableExecutionWorkAuthority _work;
    /// <summary>
    /// Optional; while null, AdmitAsync returns null for every request and GetReadiness lists the
    /// artifact collector as missing.
    /// </summary>
    private readonly IExecutionFoundationArtifactAttestor? _attestor;
    private readonly ExecutionResultStore _resultStore;
    private readonly IExecutionNativeWorkPlanResolver? _planResolver;
    /// <summary>
    /// Non-null only when the plan resolver also implements the sealed-evidence interface;
    /// otherwise ResolveWorkBindingAsync returns null.
    /// </summary>
    private readonly IExecutionNativeSealedEvidenceWorkPlanResolver? _sealedPlanResolver;
    /// <summary>
    /// Required by ResolveWorkBindingAsync for every producer, though its proofs are read only for
    /// succeeded ones.
    /// </summary>
    private readonly IExecutionNativeStartedIsolationProofStore? _startedIsolationProofStore;

    internal ExecutionFoundationResultAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionWorkPreflightAuthority preflight,
        WorkflowVNextCodeArtifactStore artifactStore,
        string storageIdentity,
        IExecutionFoundationArtifactAttestor? attestor = null,
        IExecutionNativeWorkPlanResolver? planResolver = null,
        IExecutionNativeStartedIsolationProofStore? startedIsolationProofStore = null)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        ArgumentNullException.ThrowIfNull(preflight);
        ArgumentNullException.ThrowIfNull(artifactStore);
        // The same storage identity goes to both the work authority and the result store, so it is
        // checked once here before either is built.
        ExecutionResultManifestPolicy.ValidateStorageIdentity(storageIdentity);
        _contextFactory = contextFactory;
        _attestor = attestor;
        _planResolver = planResolver;
        // The `as` cast yields null when the resolver lacks the sealed-evidence interface, which
        // disables reuse binding without failing construction.
        _sealedPlanResolver = planResolver as IExecutionNativeSealedEvidenceWorkPlanResolver;
        _startedIsolationProofStore = startedIsolationProofStore;
        // The work authority receives this instance after the optional fields are set but before
        // _resultStore is assigned.
        _work = new DurableExecutionWorkAuthority(contextFactory, preflight, storageIdentity, this);
        _resultStore = new ExecutionResultStore(
            artifactStore,
            storageIdentity,
            _work,
            _work);
    }

    public DurableExecutionWorkAuthority WorkAuthority => _work;
    internal ExecutionResultStore ResultStore => _resultStore;
    /// <summary>
    /// Returns the work authority, so callers using this property reach its admission logic rather
    /// than AdmitAsync on this class.
    /// </summary>
    public IExecutionResultArtifactAdmissionAuthority ArtifactAdmissionAuthority => _work;

    public ExecutionFoundationResultReadiness GetReadiness()
    {
        // Only the collector entry depends on configuration; the other seven entries are always
        // added.
        var missing = new List<string>();
        if (_attestor is null) missing.Add("trusted_attempt_scoped_artifact_collector");
        missing.Add("production_canonical_work_preflight_from_persisted_workflow_source_and_attempt_facts");
        missing.Add("immutable_source_recipe_toolchain_interface_and_evaluated_input_authority");
        missing.Add("canonical_recipe_requirements_authority");
        missing.Add("consumer_current_read_and_run_grant_authority");
        missing.Add("compatible_worker_target_authority");
        missing.Add("authoritative_active_pin_reference_and_failure_lineage_facts");
        missing.Add("retention_backup_restore_and_recovery_operations");
        // The first flag is true exactly when an attestor is present; the other three flags are
        // always false.
        return new(
            _attestor is not null,
            false,
            false,
            false,
            missing.AsReadOnly());
    }

    public async Task<ExecutionResultArtifactAdmissionDecision?> AdmitAsync(
        ExecutionResultArtifactAdmissionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The size must be positive, equal the content length and be at most 33554432 bytes (32 ×
        // 1024 × 1024). For example, a declared size of 100 with 99 bytes of content returns null.
        if (_attestor is null
            || request.Producer is null
            || !ExecutionResultManifestPolicy.IsSafeToken(request.Kind)
            || !ExecutionSourcePolicy.IsSafeRelativePath(request.RelativePath)
            || !ExecutionWorkIdentityPolicy.IsDigest(request.InputDigest)
            || request.InputSizeBytes <= 0
            || request.InputSizeBytes != request.InputContent.Length
            || request.InputSizeBytes > 33554432)
            return null;
        var producer = await _work.ResolveAsync(
            request.Producer.AccountId,
            request.Producer.ResultId,
            cancellationToken).ConfigureAwait(false);
        // The resolved producer must match every identity field of the request, so a request
        // naming another attempt of the same result is refused.
        if (producer is null || !SameIdentity(request.Producer, producer.Identity)) return null;
        var current = await _work.ResolveCurrentIdentityAsync(
            producer.Identity,
            producer.InvocationDigest,
            cancellationToken).ConfigureAwait(false);
        // A producer whose identity is no longer current, or whose source is untrusted, is refused
        // before the attestor is called.
        if (current is null || !current.IsCurrent || current.SourceTrust == ExecutionSourceTrust.Untrusted)
            return null;
        var decision = await _attestor.AttestAsync(request, cancellationToken).ConfigureAwait(false);
        // The attestor's answer is checked again against the request for the same producer
        // identity, attempt, path, digest and size. Collector id and version must be safe tokens,
        // and the disposition must be one of three values. The admitted content may differ in
        // length from the input, for example after redaction, but must also lie between 1 and
        // 33554432 bytes.
        if (decision is null
            || decision.Producer is null
            || !SameIdentity(request.Producer, decision.Producer)
            || !string.Equals(decision.ProducerAttemptId, request.Producer.AttemptId, StringComparison.Ordinal)
            || !string.Equals(decision.RelativePath, request.RelativePath, StringComparison.Ordinal)
            || !string.Equals(decision.InputDigest, request.InputDigest, StringComparison.Ordinal)
            || decision.InputSizeBytes != request.InputSizeBytes
            || !ExecutionResultManifestPolicy.IsSafeToken(decision.CollectorId)
            || !ExecutionResultManifestPolicy.IsSafeToken(decision.CollectorVersion)
            || decision.Disposition is not ("clean" or "redacted" or "unscanned_no_declared_secret_inputs")
            || decision.AdmittedContent.Length is <= 0 or > 33554432)
            return null;
        return decision;
    }

    public Task<AuthoritativeExecutionProducer?> ResolveAsync(
        string accountId,
        string resultId,
        CancellationToken cancellationToken = default) =>
        _work.ResolveAsync(accountId, resultId, cancellationToken);

    public Task<ExecutionResultReceipt> PersistReceiptAsync(
        ValidatedExecutionWorkIdentitySnapshot producer,
        string producerStatus,
        ExecutionResultReceipt receipt,
        CancellationToken cancellationToken = default) =>
        _work.PersistReceiptAsync(producer, producerStatus, receipt, cancellationToken);

    /// <summary>
    /// Returns null on any missing or inconsistent fact instead of throwing; a non-null binding
    /// means that the plan, the isolation settings and, for success, the started proof all agree
    /// with the producer.
    /// </summary>
    public async Task<ExecutionResultReuseWorkBinding?> ResolveWorkBindingAsync(
        ValidatedExecutionWorkIdentitySnapshot requested,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requested);
        var producer = await _work.ResolveAsync(
            requested.AccountId,
            requested.ResultId,
            cancellationToken).ConfigureAwait(false);
        if (producer is null) return null;
        var identity = await _work.ResolveCurrentIdentityAsync(
            producer.Identity,
            producer.InvocationDigest,
            cancellationToken).ConfigureAwait(false);
        if (identity is null) return null;
        // All three plan dependencies are required even when only one resolver would be used for
        // this producer.
        if (_planResolver is null || _sealedPlanResolver is null || _startedIsolationProofStore is null)
            return null;

        await using var delivered = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Taking two rows is enough to tell "none", "exactly one" and "more than one" apart; the
        // next check rejects both zero and ambiguous matches.
        var rows = await delivered.CommandExecutions.AsNoTracking()
            .Where(row => row.AccountId == producer.Identity.AccountId
                          && row.ExecutionProfile == "durable-v1"
                          && row.ExecutionResultId == producer.Identity.ResultId)
            .Take(2)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        if (rows.Length != 1) return null;
        var native = rows[0];
        // Only the exact status "succeeded" selects sealed evidence; any other status uses the
        // current-replay plan.
        var succeeded = string.Equals(producer.Status, "succeeded", StringComparison.Ordinal);
        var plan = succeeded
            ? await _sealedPlanResolver.ResolveSealedEvidenceAsync(
                producer.Identity.AccountId,
                native.Id,
                cancellationToken).ConfigureAwait(false)
            : await _planResolver.ResolveCurrentAsync(
                producer.Identity.AccountId,
                native.Id,
                cancellationToken).ConfigureAwait(false);
        // The plan's use must match the branch taken, and only plan version 4 is accepted.
        if (plan is null || plan.Use != (succeeded ? ExecutionNativeWorkPlanUse.SealedEvidence :
            ExecutionNativeWorkPlanUse.CurrentReplay) || plan.PlanVersion != 4)
            return null;
        // The lowercased enum name must equal the plan's string, so an Untrusted identity matches
        // only a plan marked "untrusted".
        if (plan.NativeOperationId != native.Id
            || !SameIdentity(plan.Identity, producer.Identity)
            || plan.InvocationDigest != producer.InvocationDigest
            || plan.SourceTrust is not ("trusted" or "untrusted")
            || plan.SourceTrust != identity.SourceTrust.ToString().ToLowerInvariant())
            return null;
        var operatingSystem = plan.WorkerRequirements.OperatingSystem;
        if (!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(operatingSystem)) return null;
        ExecutionNativeIsolationBinding isolation;
        try
        {
            // Invalid isolation settings surface as a policy exception, which is turned into a
            // null binding.
            isolation = ExecutionNativeIsolationPolicy.RequirePlanConfiguration(
                plan.IsolationBinding,
                operatingSystem,
                plan.ContainerImageDigest,
                plan.ContainerRuntimeId,
                plan.ProcessLimit,
                plan.CpuLimitMillicores,
                plan.ProcessMemoryLimitBytes);
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            return null;
        }
        ExecutionNativeStartedIsolationEvidence? started = null;
        if (succeeded)
        {
            // A succeeded producer needs a retained start pin digest that equals the at-start
            // cleanup pin recorded on the execution row.
            if (plan.RetainedStartPinDigest is null
                || native.AtStartCleanupPinDigest != plan.RetainedStartPinDigest)
                return null;
            var proof = await _startedIsolationProofStore.ReadValidatedAsync(
                producer.Identity.AccountId,
                native.Id,
                cancellationToken).ConfigureAwait(false);
            if (proof is null) return null;
            try
            {
                // The stored proof must describe the same isolation, OS, image, runtime and limits
                // as the plan before evidence is derived from it.
                ExecutionNativeStartedIsolationProofProtocol.RequirePlanBinding(
                    proof,
                    isolation,
                    operatingSystem,
                    plan.ContainerImageDigest,
                    plan.ContainerRuntimeId,
                    plan.ProcessLimit,
                    plan.CpuLimitMillicores,
                    plan.ProcessMemoryLimitBytes);
                // The evidence derived from the proof is then tied to the plan's canonical work
                // plan digest and retained pin; a protocol exception from either step yields null.
                started = ExecutionNativeStartedIsolationEvidencePolicy.Require(
                    ExecutionNativeStartedIsolationEvidencePolicy.FromProof(proof),
                    proof,
                    isolation,
                    plan.CanonicalWorkPlanDigest,
                    plan.RetainedStartPinDigest,
                    plan.WorkerRequirements.OperatingSystem);
            }
            catch (ExecutionNativeStartedIsolationProofProtocolException)
            {
                return null;
            }
        }

        // For producers that did not succeed, StartedIsolationEvidence stays null; the current and
        // trust flags come from the freshly resolved identity, not the plan.
        return new(producer.Identity, producer.InvocationDigest, identity.IsCurrent, identity.SourceTrust)
        {
            PlanVersion = plan.PlanVersion,
            OperatingSystem = plan.WorkerRequirements.OperatingSystem,
            IsolationBinding = isolation,
            ContainerImageDigest = plan.ContainerImageDigest,
            ContainerRuntimeId = plan.ContainerRuntimeId,
            ProcessLimit = plan.ProcessLimit,
            CpuLimitMillicores = plan.CpuLimitMillicores,
            ProcessMemoryLimitBytes = plan.ProcessMemoryLimitBytes,
            StartedIsolationEvidence = started,
        };
    }

    /// <summary>
    /// No requirements authority is available, so this always returns null.
    /// </summary>
    public Task<ExecutionResultReuseRequirements?> ResolveRequirementsAsync(
        ExecutionResultReuseWorkBinding consumer,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<ExecutionResultReuseRequirements?>(null);

    /// <summary>
    /// Read grants are never reported as current.
    /// </summary>
    public Task<bool> IsReadGrantCurrentAsync(
        ExecutionResultReuseWorkBinding consumer,
        ExecutionResultReuseWorkBinding producer,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>
    /// Run grants are never reported as current.
    /// </summary>
    public Task<bool> IsRunGrantCurrentAsync(
        ExecutionResultReuseWorkBinding consumer,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>
    /// No compatible worker target is ever resolved.
    /// </summary>
    public Task<ExecutionWorkerTargetAuthoritySnapshot?> ResolveCompatibleTargetAsync(
        ExecutionResultReuseWorkBinding consumer,
        ExecutionResultReuseWorkBinding producer,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<ExecutionWorkerTargetAuthoritySnapshot?>(null);

    async Task<ExecutionOutputLifecycleFacts?> IExecutionOutputLifecycleAuthority.ResolveAsync(
        string requestedAccountId,
        string resultId,
        CancellationToken cancellationToken)
    {
        // The producer lookup still runs, but its result is discarded and no lifecycle facts are
        // returned.
        _ = await _work.ResolveAsync(requestedAccountId, resultId, cancellationToken)
            .ConfigureAwait(false);
        // Lifecycle must authorize against canonical work/run/grant facts, never producer success.
        return null;
    }

    /// <summary>
    /// Compares all 25 identity fields. A difference in any one of them, including attempt number
    /// or previous attempt id, makes the two snapshots different.
    /// </summary>
    private static bool SameIdentity(
        ValidatedExecutionWorkIdentitySnapshot left,
        ValidatedExecutionWorkIdentitySnapshot right) =>
        left.ContractVersion == right.ContractVersion
        && left.AccountId == right.AccountId
        && left.WorkId == right.WorkId
        && left.SourceClosureDigest == right.SourceClosureDigest
        && left.RecipeId == right.RecipeId
        && left.RecipeVersion == right.RecipeVersion
        && left.RecipeDigest == right.RecipeDigest
        && left.GraphInterfaceId == right.GraphInterfaceId
        && left.GraphInterfaceVersion == right.GraphInterfaceVersion
        && left.GraphInterfaceDigest == right.GraphInterfaceDigest
        && left.ParameterDigest == right.ParameterDigest
        && left.EnvironmentDigest == right.EnvironmentDigest
        && left.WorkerTargetId == right.WorkerTargetId
        && left.WorkerMachineId == right.WorkerMachineId
        && left.ToolchainId == right.ToolchainId
        && left.ToolchainDigest == right.ToolchainDigest
        && left.JobId == right.JobId
        && left.StageId == right.StageId
        && left.AttemptId == right.AttemptId
        && left.AttemptNumber == right.AttemptNumber
        && left.PreviousAttemptId == right.PreviousAttemptId
        && left.RunId == right.RunId
        && left.NodeId == right.NodeId
        && left.OperationKey == right.OperationKey
        && left.ResultId == right.ResultId;
}
