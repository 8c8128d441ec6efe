/*
 * Carries, as one immutable record, account, run, attempt, workspace, machine and plan
 * identifiers, several digests, a writer fencing token and a set of allowed operations; it holds
 * data only and runs no checks.
 */
using System.Collections.Generic;
using Dramenex.Contracts.Execution;

namespace Dramenex.Auth;

/// <summary>
/// Record equality compares AllowedOperations and Identity with their own Equals, so two bindings
/// holding separate but equal sets may still compare unequal.
/// </summary>
public sealed record WorkflowRunNativeWorkCapabilityBinding(
    string AccountId,
    string WorkflowPrincipalId,
    string WorkflowId,
    string RunId,
    string InstanceId,
    string ExecutionSourceKind,
    string ExecutionSourceId,
    string VersionId,
    string DraftExecutionSourceId,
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
    IReadOnlySet<string> AllowedOperations,
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string TargetOperatingSystem,
    string DeclaredWorkspaceRoot,
    int PlanVersion,
    string NativeOperationId)
{
    /// <summary>
    /// Lies outside the positional constructor, so it is set only by an object initializer or a
    /// with expression and stays null otherwise.
    /// </summary>
    public WorkflowRunNativeRetainedStartAuthority? RetainedStartAuthority { get; init; }
    /// <summary>
    /// Like RetainedStartAuthority, it stays null unless an initializer supplies it.
    /// </summary>
    public ExecutionNativeIsolationBinding? IsolationBinding { get; init; }
}
