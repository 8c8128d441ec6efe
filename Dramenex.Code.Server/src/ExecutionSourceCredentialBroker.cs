namespace Dramenex.Code.Server;

/// <summary>
/// Hands out source credential leases from the registered authority, passing on only a lease that
/// names the requested scope, carries an authorization and has not yet expired.
/// </summary>
public sealed class ExecutionSourceCredentialBroker(IExecutionSourceCredentialAuthority authority) : IExecutionSourceCredentialBroker
{
    public async Task<ExecutionSourceCredentialLease> AcquireAsync(ExecutionSourceCredentialScope scope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var lease = await authority.AcquireAsync(scope, cancellationToken).ConfigureAwait(false);
        if (lease is null
            || lease.Scope != scope
            || string.IsNullOrWhiteSpace(lease.HttpAuthorization)
            || lease.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new UnauthorizedAccessException("source_credential_lease_invalid");
        return lease;
    }
}
