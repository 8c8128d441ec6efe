namespace Dramenex.Code.Server;

/// <summary>
/// Default source credential authority: every request is denied until a hoster registers an
/// authority that can hand out credentials (see AddExecutionFoundation).
/// </summary>
public sealed class DenyExecutionSourceCredentialAuthority : IExecutionSourceCredentialAuthority
{
    public Task<ExecutionSourceCredentialLease> AcquireAsync(ExecutionSourceCredentialScope scope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        cancellationToken.ThrowIfCancellationRequested();
        throw new UnauthorizedAccessException("source_credential_unavailable");
    }
}
