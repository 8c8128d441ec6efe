/*
 * Describes how a workspace request is turned into repository access: an implementation of the
 * resolver interface returns an access record, and the built-in resolver refuses every request by
 * throwing a coded exception.
 */
using Dramenex.Contracts;

namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record ExecutionSourceRepositoryAccess(
    string RepositoryId,
    string RepositoryUrl,
    string TransportUrl,
    IReadOnlyDictionary<string, string>? Environment = null,
    bool AllowLocalTransport = false)
{
    /// <summary>
    /// Internal and init-only, so only this assembly can set it, and only while the record is being
    /// created; it is null unless set.
    /// </summary>
    internal ExecutionSourceGatewayCommitBinding? GatewayCommitBinding { get; init; }
}

internal sealed record ExecutionSourceGatewayCommitBinding(
    string RepositoryId,
    string RepositoryUrl,
    string CommitSha,
    string TransportUrl,
    string GatewayOrigin);

public interface IExecutionSourceRepositoryAccessResolver
{
    Task<ExecutionSourceRepositoryAccess> ResolveAsync(
        ExecutionSourceWorkspaceRequest request,
        CancellationToken cancellationToken = default);
}

public sealed class DenyUnresolvedExecutionSourceAccess : IExecutionSourceRepositoryAccessResolver
{
    public Task<ExecutionSourceRepositoryAccess> ResolveAsync(ExecutionSourceWorkspaceRequest request, CancellationToken cancellationToken = default)
    {
        // A cancelled call fails with OperationCanceledException rather than the denial error.
        cancellationToken.ThrowIfCancellationRequested();
        // This resolver never returns a value; every non-cancelled call ends with this denial.
        throw new ExecutionSourceWorkspaceException("repository_access_denied", "No repository broker has authorized this source request.");
    }
}

/// <summary>
/// Carries a short reason code alongside the message; because it derives from
/// InvalidOperationException, handlers for that type also catch it.
/// </summary>
public sealed class ExecutionSourceWorkspaceException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
