using System.Net.Http;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Hosting;

/// <summary>
/// Per-pass holder of the respawnable runtime surface: the <see cref="SessionRegistry"/>, the
/// <see cref="SessionSpawner"/> holding the constructed <see cref="CodeAgentSessionHost"/>, and the
/// <see cref="PermissionRoutingHub"/>. It is created for every pass from the per-pass
/// <c>IServiceProvider</c> handed in. Disposing it stops all sessions in the registry.
/// </summary>
internal sealed class DaemonRuntimeScope : IAsyncDisposable
{
    public SessionRegistry Sessions { get; }
    public SessionSpawner Spawner { get; }
    public CodeAgentSessionHost CodeAgentHost { get; }
    public PermissionRoutingHub PermissionHub { get; }

public DaemonRuntimeScope(IServiceProvider sp, Credentials credentials, MachineRegistration registration)
{
// Discarded resolutions make a missing registration throw here, before any session object is
// built.
_ = sp.GetRequiredService<IHttpClientFactory>();
_ = sp.GetRequiredService<ILoggerFactory>();
_ = sp.GetRequiredService<IOptions<DramenexOptions>>();
Sessions = new SessionRegistry();
// Built before the spawner, which receives this host; credentials are passed directly rather than
// resolved.
CodeAgentHost = ActivatorUtilities.CreateInstance<CodeAgentSessionHost>(sp, credentials);
Spawner = ActivatorUtilities.CreateInstance<SessionSpawner>(sp, Sessions, CodeAgentHost);
// Taken from the provider; disposal below never touches it.
PermissionHub = sp.GetRequiredService<PermissionRoutingHub>();
}

public async ValueTask DisposeAsync()
{
// No token, so stopping sessions during teardown cannot be cut short by cancellation.
await Sessions.StopAllAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
}
}
