/*
 * Contract for an OAuth callback listener that is started, then awaited for a callback carrying an
 * expected state within a timeout.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Daemon.ManagedDependencies;

internal interface IManagedCliProxyOAuthCallbackServer : IAsyncDisposable
{
    void Start();

    Task<ManagedCliProxyOAuthCallback> WaitForCallbackAsync(
        string expectedState,
        TimeSpan timeout,
        Func<ManagedCliProxyOAuthCallback, CancellationToken, Task> submitCallback,
        CancellationToken cancellationToken);
}
