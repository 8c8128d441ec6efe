/*
 * Declares immutable records with value equality for issuing a workflow run execution grant: the
 * request's fields, a broader binding of account, workflow, run and execution identifiers, and the
 * issued grant.
 */
namespace Dramenex.Auth
{
    /// <summary>
    /// Every field here also appears, with the same name and type, in the binding record below.
    /// </summary>
    public sealed record WorkflowRunCapabilityIssueRequest(
        string RunId,
        string NodeId,
        int AttemptNumber,
        string SessionId,
        string MachineId,
        string ExecutionEnvironmentId,
        long WriterFencingToken,
        string ExecutionOwner);

    public sealed record WorkflowRunCapabilityBinding(
        string AccountId,
        string WorkflowPrincipalId,
        string WorkflowId,
        string RunId,
        string InstanceId,
        string ExecutionSourceKind,
        string ExecutionSourceId,
        string VersionId,
        string ProjectId,
        string WorkspaceId,
        string MachineId,
        string ExecutionEnvironmentId,
        string SessionId,
        string NodeId,
        int AttemptNumber,
        string OperationKey,
        string ExecutionOwner,
        string WorkspaceRoot,
        long WriterFencingToken);

    /// <summary>
    /// Returns the writer fencing token alongside the grant identifier, token and expiry.
    /// </summary>
    public sealed record IssueWorkflowRunExecutionGrantResponse(
        string GrantId,
        string GrantToken,
        long ExpiresAtMs,
        long WriterFencingToken);
}
