namespace Dramenex.Auth;

/// <summary>Claims requested for a new execution grant.</summary>
public sealed record IssueExecutionGrantRequest(
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string ExecutionEnvironmentId,
    IReadOnlyList<string> AllowedOperations,
    IReadOnlyList<string> AllowedRoots,
    IReadOnlyList<string> ProviderLeaseIds,
    long WriterFencingToken);

/// <summary>An issued execution grant.</summary>
public sealed record IssueExecutionGrantResponse(
    string GrantId,
    string GrantToken,
    long ExpiresAtMs,
    long WriterFencingToken);

/// <summary>A request to validate a grant for one operation.</summary>
public sealed record ValidateExecutionGrantRequest(
    string GrantToken,
    string Operation,
    long WriterFencingToken);
