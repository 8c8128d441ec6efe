/*
 * Plain records carry the state of an execution grant and the request and response for renewing
 * it, and an exception carries a separate code beside its message.
 */
namespace Dramenex.Auth;

public sealed record ExecutionGrantContext(
    string GrantId,
    string AccountId,
    string ClientPrincipalId,
    string ExecutionEnvironmentId,
    string MachineId,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    IReadOnlySet<string> AllowedOperations,
    IReadOnlyList<string> AllowedRoots,
    IReadOnlyList<string> ProviderLeaseIds,
    long WriterFencingToken,
    DateTimeOffset ExpiresAt);

public sealed record RenewExecutionGrantRequest(
    string GrantId,
    string GrantToken,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string ExecutionEnvironmentId,
    long WriterFencingToken);

/// <summary>
/// Unlike the context's DateTimeOffset, the expiry times here are plain long values.
/// </summary>
public sealed record RenewExecutionGrantResponse(
    string GrantId,
    long ExpiresAtMs,
    long WriterFencingToken,
    long WriterLeaseExpiresAtMs);

/// <summary>
/// The message goes to the base Exception, while the code stays readable through Code.
/// </summary>
public sealed class ExecutionGrantException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
