using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // MapRoutes names these maps; their routes stand in BundledLocalRuntime.BrowserControlRoutes (/api/browser) and
    // .ScreenAndBrowserVaultRoutes (/api/screen, /api/browser-vault, /api/native-apps). The relays and the lease store live
    // for the whole host, one each.
    private static readonly ScreenStreamLocalRelay ScreenRelay = new();
    private static readonly RemoteControlLeaseStore BrowserControlLeases = new();
    private static readonly BrowserFrameStreamRelay BrowserFrameRelay = new();

    private static void MapLocalDevBrowserVaultRoutes(WebApplication app, string homeDir)
        => MapSharedBrowserVaultEndpoints(app, new SharedBrowserVaultFileStore(homeDir));

    private static void MapScreenRoutes(WebApplication app, string homeDir)
        => MapScreenApiEndpoints(app, app.Services.GetRequiredService<DeviceAuthService>(), ScreenRelay);

    private static void MapBrowserRoutes(WebApplication app, string homeDir)
        => MapBrowserControlRoutes(app, homeDir, BrowserControlLeases, BrowserFrameRelay);

    private static void MapNativeAppRoutes(WebApplication app, string homeDir)
        => MapNativeAppApiEndpoints(app, app.Services.GetRequiredService<DeviceAuthService>(), homeDir);
}
