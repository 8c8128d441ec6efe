using Dramenex.NativeProcessIsolation;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Gives each launch of a binding its AppContainer identity (one profile per binding id) and
/// frees the identity's SID when the launch no longer needs it.
/// </summary>
public sealed class NativeDependencyAppContainerIdentityOwner
{
    public Task<NativeWindowsAppContainerIdentity> AcquireAsync(
        string applicationIdentity,
        string accountId,
        string applicationId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        return Task.FromResult(NativeWindowsAppContainerIdentity.ForBinding(applicationIdentity));
    }

    public void Release(NativeWindowsAppContainerIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        identity.Dispose();
    }
}
