using System.Text.Json;
using Dramenex.Daemon.NativeApps;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer
{
    /// <summary>
    /// Desktop-profile routes. Only the native-app routes the cell forwards are mapped: their
    /// catalog is built. The browser and screen routes the cell also forwards stay unmapped (404)
    /// while BrowserSessionManager and ScreenRelayStreamManager hold no operations.
    /// </summary>
    private void InstallDesktopRoutes()
    {
        _server.Post("/native-apps/list", async (_, ct) =>
            await _nativeApps.ListAsync(ct).ConfigureAwait(false));
        _server.Post("/native-apps/launch", async (body, ct) =>
            await _nativeApps.LaunchAsync(
                new NativeDesktopAppLaunchRequest(RequireString(body, "appId", "app_id")), ct).ConfigureAwait(false));
    }
}
