/*
 * Bundles binding, grant, validated identity, invocation digest and requested action for
 * authorizing one worker input.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Auth;

public sealed record ExecutionWorkerInputAuthorizationRequest(
    WorkflowRunCapabilityBinding Binding,
    WorkflowRunExecutionGrantContext Grant,
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    ExecutionWorkerInputAction Action);
