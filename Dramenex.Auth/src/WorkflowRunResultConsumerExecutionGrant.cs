/*
 * Records for the result consumer execution grant: a context holding the grant's purpose, id,
 * generation, binding, expiry and three version counters; a validation request carrying the token,
 * operation and writer fencing token; and the issue response returned to the caller.
 */
namespace Dramenex.Auth;

public sealed record WorkflowRunResultConsumerExecutionGrantContext(
    string Purpose,
    string GrantId,
    string GrantGeneration,
    WorkflowRunResultConsumerCapabilityBinding Binding,
    DateTimeOffset ExpiresAt,
    int AccountSecurityVersion,
    int PolicyVersion,
    int MachineCredentialVersion);

public sealed record ValidateWorkflowRunResultConsumerExecutionGrantRequest(
    string GrantToken,
    string Operation,
    long WriterFencingToken);

/// <summary>
/// Expiry travels here as a long, ExpiresAtMs, while the context record holds it as a
/// DateTimeOffset; the fencing token and generation are echoed back with the new token.
/// </summary>
public sealed record IssueWorkflowRunResultConsumerExecutionGrantResponse(
    string GrantId,
    string GrantToken,
    long ExpiresAtMs,
    long WriterFencingToken,
    string GrantGeneration);
