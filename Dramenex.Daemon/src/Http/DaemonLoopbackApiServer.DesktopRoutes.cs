using System.Text.Json;
using Dramenex.Daemon.Browser;
using Dramenex.Daemon.NativeApps;
using Dramenex.Daemon.Screen;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer
{
    /// <summary>
    /// Desktop-profile routes the cell forwards: native apps, the browser sessions of
    /// BrowserSessionManager (the cell has checked the client's grant, lease and trust; these act
    /// as the user) and screen input through ScreenRelayStreamManager.
    /// </summary>
    private void InstallDesktopRoutes()
    {
        _server.Post("/native-apps/list", async (_, ct) =>
            await _nativeApps.ListAsync(ct).ConfigureAwait(false));
        _server.Post("/native-apps/launch", async (body, ct) =>
            await _nativeApps.LaunchAsync(
                new NativeDesktopAppLaunchRequest(RequireString(body, "appId", "app_id")), ct).ConfigureAwait(false));

        _server.Post("/browser/sessions/list", (body, _) =>
        {
            var (accountId, machineId, sessionId) = ReadBrowserOwner(body);
            return Task.FromResult<object?>(new
            {
                ok = true,
                sessions = _browserSessions.ListSessions().Where(info =>
                    info.AccountId == accountId && info.MachineId == machineId && info.DramenexSessionId == sessionId),
            });
        });
        _server.Post("/browser/sessions/open", async (body, ct) =>
        {
            var (accountId, machineId, sessionId) = ReadBrowserOwner(body);
            var kind = ParseBrowserKind(GetOptionalString(body, "kind") ?? "dramenex");
            var grant = _browserSessions.GetGrant(accountId, machineId, sessionId, kind)
                ?? new BrowserGrant(accountId, machineId, sessionId, DateTimeOffset.UtcNow.AddMinutes(5), Kind: kind);
            var info = await _browserSessions.CreateAsync(new BrowserSessionRequest(accountId, machineId, sessionId, kind, grant,
                GetOptionalString(body, "initialUrl", "initial_url", "url")), ct).ConfigureAwait(false);
            return new { ok = true, session = info, browserSessionId = info.BrowserSessionId };
        });
        _server.Post("/browser/tabs/list", async (body, ct) => new
        {
            ok = true,
            tabs = await BrowserTabsAsync(body, ct, (manager, scope, token) =>
                manager.ListTabsAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, token)).ConfigureAwait(false),
        });
        _server.Post("/browser/tabs/new", (body, ct) => BrowserTabAsync(body, (manager, scope) =>
            manager.NewTabAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, GetOptionalString(body, "url"), ct, BrowserControlOwner.User)));
        _server.Post("/browser/tabs/close", async (body, ct) => new
        {
            ok = true,
            tabs = await BrowserTabsAsync(body, ct, (manager, scope, token) =>
                manager.CloseTabAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"), token, BrowserControlOwner.User)).ConfigureAwait(false),
        });
        _server.Post("/browser/navigate", (body, ct) => BrowserTabAsync(body, (manager, scope) =>
            manager.NavigateAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"), RequireString(body, "url"), ct, BrowserControlOwner.User)));
        _server.Post("/browser/history/back", (body, ct) => BrowserTabAsync(body, (manager, scope) =>
            manager.GoBackAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"), ct, BrowserControlOwner.User)));
        _server.Post("/browser/history/forward", (body, ct) => BrowserTabAsync(body, (manager, scope) =>
            manager.GoForwardAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"), ct, BrowserControlOwner.User)));
        _server.Post("/browser/reload", (body, ct) => BrowserTabAsync(body, (manager, scope) =>
            manager.ReloadAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"), ct, BrowserControlOwner.User)));
        _server.Post("/browser/viewport", (body, ct) => BrowserTabAsync(body, (manager, scope) =>
            manager.SetViewportAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"),
                RequireInt(body, "width"), RequireInt(body, "height"), ct, BrowserControlOwner.User)));
        _server.Post("/browser/snapshot", async (body, ct) =>
        {
            var scope = ReadBrowserScope(body);
            return new
            {
                ok = true,
                snapshot = await _browserSessions.SnapshotAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId,
                    RequireString(body, "tabId", "tab_id"), ct, GetOptionalString(body, "mode") ?? "auto").ConfigureAwait(false),
            };
        });
        _server.Post("/browser/frame", async (body, ct) =>
        {
            var scope = ReadBrowserScope(body);
            var frame = await _browserSessions.CaptureFrameAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId,
                RequireString(body, "tabId", "tab_id"), ct).ConfigureAwait(false);
            return new { ok = true, frame.TabId, frame.MediaType, data = Convert.ToBase64String(frame.Bytes), frame.Width, frame.Height, frame.Revision };
        });
        _server.Post("/browser/input/click", async (body, ct) =>
        {
            var scope = ReadBrowserScope(body);
            await _browserSessions.ClickAtAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"),
                RequireNumber(body, "x"), RequireNumber(body, "y"), GetOptionalString(body, "button"), ct, BrowserControlOwner.User).ConfigureAwait(false);
            return new { ok = true };
        });
        _server.Post("/browser/input/key", async (body, ct) =>
        {
            var scope = ReadBrowserScope(body);
            await _browserSessions.PressAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"),
                GetOptionalString(body, "selector"), RequireString(body, "key", "text"), ct, BrowserControlOwner.User).ConfigureAwait(false);
            return new { ok = true };
        });
        _server.Post("/browser/input/scroll", async (body, ct) =>
        {
            var scope = ReadBrowserScope(body);
            await _browserSessions.ScrollAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"),
                (int)RequireNumber(body, "deltaX", "delta_x"), (int)RequireNumber(body, "deltaY", "delta_y"), ct, BrowserControlOwner.User).ConfigureAwait(false);
            return new { ok = true };
        });
        _server.Post("/browser/control", (body, _) =>
        {
            var scope = ReadBrowserScope(body);
            var owner = string.Equals(GetOptionalString(body, "owner"), "agent", StringComparison.OrdinalIgnoreCase) ? BrowserControlOwner.Agent : BrowserControlOwner.User;
            var info = _browserSessions.SetControlOwner(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, owner);
            return Task.FromResult<object?>(new { ok = true, browserSessionId = info.BrowserSessionId, owner = owner == BrowserControlOwner.Agent ? "agent" : "user" });
        });
        _server.Post("/browser/streams/start", async (body, ct) =>
        {
            var scope = ReadBrowserScope(body);
            await _browserSessions.StartStreamAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId, RequireString(body, "tabId", "tab_id"),
                new Uri(RequireString(body, "relayUrl", "relay_url")), ct).ConfigureAwait(false);
            return new { ok = true };
        });
        _server.Post("/browser/streams/stop", async (body, _) =>
        {
            var scope = ReadBrowserScope(body);
            return new
            {
                ok = await _browserSessions.StopStreamAsync(scope.SessionId, scope.AccountId, scope.MachineId, scope.DramenexSessionId,
                    RequireString(body, "tabId", "tab_id")).ConfigureAwait(false),
            };
        });

        _server.Post("/screen/click", async (body, ct) =>
            await _screenRelay.ClickAsync(body.Deserialize<ScreenClickRequest>() ?? throw new LocalHttpBadRequestException("streamId is required"), ct).ConfigureAwait(false));
        _server.Post("/screen/key", async (body, ct) =>
            await _screenRelay.KeyAsync(body.Deserialize<ScreenKeyRequest>() ?? throw new LocalHttpBadRequestException("streamId is required"), ct).ConfigureAwait(false));
        _server.Post("/screen/scroll", async (body, ct) =>
            await _screenRelay.ScrollAsync(body.Deserialize<ScreenScrollRequest>() ?? throw new LocalHttpBadRequestException("streamId is required"), ct).ConfigureAwait(false));
        _server.Post("/screen/move", async (body, ct) =>
            await _screenRelay.PointerAsync(RequireString(body, "streamId"), RequireNumber(body, "x"), RequireNumber(body, "y"),
                RequireNumber(body, "frameWidth"), RequireNumber(body, "frameHeight"), "move", GetOptionalString(body, "button"), ct).ConfigureAwait(false));
        _server.Post("/screen/pointer", async (body, ct) =>
            await _screenRelay.PointerAsync(RequireString(body, "streamId"), RequireNumber(body, "x"), RequireNumber(body, "y"),
                RequireNumber(body, "frameWidth"), RequireNumber(body, "frameHeight"), GetOptionalString(body, "action") ?? "move", GetOptionalString(body, "button"), ct).ConfigureAwait(false));
        _server.Post("/screen/drag", async (body, ct) =>
            await _screenRelay.DragAsync(RequireString(body, "streamId"), RequireNumber(body, "fromX"), RequireNumber(body, "fromY"), RequireNumber(body, "toX"),
                RequireNumber(body, "toY"), RequireNumber(body, "frameWidth"), RequireNumber(body, "frameHeight"), GetOptionalString(body, "button"), ct).ConfigureAwait(false));
    }

    private static (string AccountId, string MachineId, string SessionId) ReadBrowserOwner(JsonElement body) => (
        RequireString(body, "accountId", "account_id"),
        RequireString(body, "machineId", "machine_id"),
        RequireString(body, "sessionId", "session_id"));

    private async Task<object?> BrowserTabAsync(JsonElement body, Func<BrowserSessionManager, BrowserScope, Task<BrowserTabInfo>> operation) =>
        new { ok = true, tab = await operation(_browserSessions, ReadBrowserScope(body)).ConfigureAwait(false) };
}
