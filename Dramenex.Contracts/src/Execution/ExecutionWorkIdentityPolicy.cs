using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>Stable machine-readable reason why an execution work identity was refused.</summary>
public sealed class ExecutionIdentityValidationException(string code) : ArgumentException(code)
{
    /// <summary>
    /// The same string is also the exception message.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// An immutable copy of an ExecutionWorkIdentity that passed ExecutionWorkIdentityPolicy.Require;
/// later changes to the source object do not reach it.
/// </summary>
public sealed record ValidatedExecutionWorkIdentitySnapshot(
    string ContractVersion, string AccountId, string WorkId, string SourceClosureDigest,
    string RecipeId, string RecipeVersion, string RecipeDigest,
    string GraphInterfaceId, string GraphInterfaceVersion, string GraphInterfaceDigest,
    string ParameterDigest, string EnvironmentDigest, string WorkerTargetId, string WorkerMachineId,
    string ToolchainId, string ToolchainDigest, string JobId, string StageId,
    string AttemptId, long AttemptNumber, string? PreviousAttemptId,
    string RunId, string NodeId, string OperationKey, string ResultId);

/// <summary>A dependency binding whose consumer and producer both passed validation.</summary>
public sealed record ValidatedExecutionDependency(
    string AccountId, string ConsumerWorkId, string ConsumerJobId, string ConsumerStageId,
    ValidatedExecutionWorkIdentitySnapshot ProducerIdentity, string ProducerStatus,
    string RequiredProducerOutcome, string JoinPolicy, string FailurePolicy);

/// <summary>
/// Checks run in a fixed order and the first failing field decides the reported code.
/// </summary>
public static class ExecutionWorkIdentityPolicy
{
    /// <summary>
    /// Compared with ordinal string equality, so case or extra whitespace is rejected.
    /// </summary>
    public const string ContractVersion = "dramenex.execution.v1";
    /// <summary>
    /// "sha256:" followed by exactly 64 lowercase hex chars; \z means a trailing newline also
    /// fails.
    /// </summary>
    private static readonly Regex Digest = new(@"\Asha256:[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// 1 to 256 chars, starting with a letter or digit, e.g. "job-1" passes while "-job" and ""
    /// fail.
    /// </summary>
    private static readonly Regex Identifier = new(@"\A[A-Za-z0-9][A-Za-z0-9._:@/-]{0,255}\z", RegexOptions.CultureInvariant);

    public static bool IsDigest(string? value) => value is not null && Digest.IsMatch(value);

    public static ValidatedExecutionWorkIdentitySnapshot Require(ExecutionWorkIdentity? identity)
    {
        if (identity is null) throw Invalid("missing_work_identity");
        if (identity.ContractVersion != ContractVersion) throw Invalid("unsupported_identity_contract");
        RequireId(identity.AccountId, "invalid_account_id"); RequireId(identity.WorkId, "invalid_work_id");
        RequireDigest(identity.SourceClosureDigest, "invalid_source_closure_digest");
        RequireId(identity.RecipeId, "invalid_recipe_id"); RequireId(identity.RecipeVersion, "invalid_recipe_version");
        RequireDigest(identity.RecipeDigest, "invalid_recipe_digest");
        RequireId(identity.GraphInterfaceId, "invalid_graph_interface_id");
        RequireId(identity.GraphInterfaceVersion, "invalid_graph_interface_version");
        RequireDigest(identity.GraphInterfaceDigest, "invalid_graph_interface_digest");
        RequireDigest(identity.ParameterDigest, "invalid_parameter_digest");
        RequireDigest(identity.EnvironmentDigest, "invalid_environment_digest");
        RequireId(identity.WorkerTargetId, "invalid_worker_target_id"); RequireId(identity.WorkerMachineId, "invalid_worker_machine_id");
        RequireId(identity.ToolchainId, "invalid_toolchain_id"); RequireDigest(identity.ToolchainDigest, "invalid_toolchain_digest");
        RequireId(identity.JobId, "invalid_job_id"); RequireId(identity.StageId, "invalid_stage_id");
        RequireId(identity.AttemptId, "invalid_attempt_id");
        // A retry may omit PreviousAttemptId; when present it must be a valid id differing from
        // AttemptId, and attempt 1 must have none.
        if (identity.AttemptNumber < 1) throw Invalid("invalid_attempt_number");
        // The first attempt has no predecessor; a retry names one that is not itself.
        if (identity.PreviousAttemptId is not null &&
            (identity.AttemptNumber == 1 || !Identifier.IsMatch(identity.PreviousAttemptId) || identity.PreviousAttemptId == identity.AttemptId))
            throw Invalid("invalid_previous_attempt_id");
        RequireId(identity.RunId, "invalid_run_id"); RequireId(identity.NodeId, "invalid_node_id");
        RequireId(identity.OperationKey, "invalid_operation_key"); RequireId(identity.ResultId, "invalid_result_id");
        // Values are copied out, so later changes to the source object do not reach the snapshot.
        return new(identity.ContractVersion, identity.AccountId, identity.WorkId, identity.SourceClosureDigest,
            identity.RecipeId, identity.RecipeVersion, identity.RecipeDigest,
            identity.GraphInterfaceId, identity.GraphInterfaceVersion, identity.GraphInterfaceDigest,
            identity.ParameterDigest, identity.EnvironmentDigest, identity.WorkerTargetId, identity.WorkerMachineId,
            identity.ToolchainId, identity.ToolchainDigest, identity.JobId, identity.StageId,
            identity.AttemptId, identity.AttemptNumber, identity.PreviousAttemptId,
            identity.RunId, identity.NodeId, identity.OperationKey, identity.ResultId);
    }

    /// <summary>Re-validates a snapshot (a record can be copied with changed members by `with`).</summary>
    public static ValidatedExecutionWorkIdentitySnapshot Require(ValidatedExecutionWorkIdentitySnapshot? identity) =>
        identity is null ? throw Invalid("missing_work_identity") : Require(new ExecutionWorkIdentity
        {
            ContractVersion = identity.ContractVersion, AccountId = identity.AccountId, WorkId = identity.WorkId,
            SourceClosureDigest = identity.SourceClosureDigest, RecipeId = identity.RecipeId, RecipeVersion = identity.RecipeVersion,
            RecipeDigest = identity.RecipeDigest, GraphInterfaceId = identity.GraphInterfaceId, GraphInterfaceVersion = identity.GraphInterfaceVersion,
            GraphInterfaceDigest = identity.GraphInterfaceDigest, ParameterDigest = identity.ParameterDigest, EnvironmentDigest = identity.EnvironmentDigest,
            WorkerTargetId = identity.WorkerTargetId, WorkerMachineId = identity.WorkerMachineId, ToolchainId = identity.ToolchainId, ToolchainDigest = identity.ToolchainDigest,
            JobId = identity.JobId, StageId = identity.StageId, AttemptId = identity.AttemptId, AttemptNumber = identity.AttemptNumber, PreviousAttemptId = identity.PreviousAttemptId,
            RunId = identity.RunId, NodeId = identity.NodeId, OperationKey = identity.OperationKey, ResultId = identity.ResultId
        });

    /// <summary>
    /// Checks that the binding names the authoritative producer of the same account, that the
    /// producer reached the outcome the consumer requires, and that the consumer is another work.
    /// </summary>
    public static ValidatedExecutionDependency ValidateDependency(ExecutionDependencyBinding? binding, ValidatedExecutionWorkIdentitySnapshot authoritativeProducer, string producerStatus)
    {
        // A null binding gets a validation code, but a null producer throws ArgumentNullException.
        if (binding is null) throw Invalid("missing_dependency_binding");
        ArgumentNullException.ThrowIfNull(authoritativeProducer);
        if (binding.ContractVersion != ContractVersion) throw Invalid("unsupported_identity_contract");
        RequireId(binding.AccountId, "invalid_account_id"); RequireId(binding.ConsumerWorkId, "invalid_consumer_work_id");
        RequireId(binding.ConsumerJobId, "invalid_consumer_job_id"); RequireId(binding.ConsumerStageId, "invalid_consumer_stage_id");
        RequireId(binding.ConsumerInterfaceId, "invalid_consumer_interface_id");
        RequireId(binding.ConsumerInterfaceVersion, "invalid_consumer_interface_version");
        RequireDigest(binding.ConsumerInterfaceDigest, "invalid_consumer_interface_digest");
        // The producer identity embedded in the binding is fully validated before it is compared.
        var producer = Require(binding.ProducerIdentity);
        if (producer.AccountId != binding.AccountId) throw Invalid("dependency_account_mismatch");
        // Compares WorkId only, so any producer with the consumer's WorkId is refused, whatever
        // its job or stage.
        if (producer.WorkId == binding.ConsumerWorkId) throw Invalid("dependency_self_reference");
        // Record equality compares all 25 members by value; the authoritative snapshot is
        // re-validated first because a copy made with `with` skips the checks.
        if (producer != Require(authoritativeProducer)) throw Invalid("dependency_producer_mismatch");
        if (string.IsNullOrWhiteSpace(binding.RequiredProducerOutcome)) throw Invalid("invalid_required_producer_outcome");
        // "any" accepts every producer status; otherwise an exact ordinal match is needed, e.g.
        // required "succeeded" with status "failed" fails.
        if (binding.RequiredProducerOutcome != "any" && producerStatus != binding.RequiredProducerOutcome) throw Invalid("dependency_outcome_unmet");
        // Join and failure policies must be non-blank; their values are not checked here.
        if (string.IsNullOrWhiteSpace(binding.JoinPolicy)) throw Invalid("invalid_join_policy");
        if (string.IsNullOrWhiteSpace(binding.FailurePolicy)) throw Invalid("invalid_failure_policy");
        return new(binding.AccountId, binding.ConsumerWorkId, binding.ConsumerJobId, binding.ConsumerStageId, producer,
            producerStatus, binding.RequiredProducerOutcome, binding.JoinPolicy, binding.FailurePolicy);
    }

    /// <summary>
    /// A null id fails with the same code as a malformed one.
    /// </summary>
    private static void RequireId(string? value, string code) { if (value is null || !Identifier.IsMatch(value)) throw Invalid(code); }
    private static void RequireDigest(string? value, string code) { if (!IsDigest(value)) throw Invalid(code); }
    private static ExecutionIdentityValidationException Invalid(string code) => new(code);
}
