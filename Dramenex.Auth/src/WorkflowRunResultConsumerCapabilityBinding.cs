/*
 * Holds, as one immutable value, the identifiers, attempt number, writer fencing token, digests
 * and reference fields of a workflow run result consumer binding.
 */
namespace Dramenex.Auth;
/// <summary>
/// As a positional record, two bindings are equal only when all 37 components match, strings
/// compared ordinally; the constructor does no checks, so null or empty values are stored as given.
/// </summary>
public sealed record WorkflowRunResultConsumerCapabilityBinding(
    string AccountId,
    string WorkflowPrincipalId,
    string WorkflowId,
    string RunId,
    string InstanceId,
    string VersionId,
    string ProjectId,
    string WorkspaceId,
    string MachineId,
    string TargetId,
    string ExecutionEnvironmentId,
    string NodeId,
    int AttemptNumber,
    string AttemptId,
    string OperationKey,
    string ExecutionOwner,
    string WorkspaceRoot,
    long WriterFencingToken,
    string ExecutionId,
    string WorkId,
    string ResultId,
    string InvocationDigest,
    string WorkIdentityDigest,
    string PlanDigest,
    string ResultOperationIntentId,
    string ResultOperation,
    string ProducerIntentId,
    string ProducerExecutionId,
    string ProducerResultId,
    string ProducerAttemptId,
    string ProducerManifestDigest,
    string ResultConsumptionPolicyDigest,
    string PublishedResultIntentDigest,
    string PublishedPermissionsDigest,
    string ReferenceKind,
    string ReferenceId,
    string ReferenceIntentId);
