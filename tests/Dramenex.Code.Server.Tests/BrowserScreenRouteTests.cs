using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// The cell's browser, screen, native-app and browser-vault routes, through the running cell with Ada's
/// machine linked: browser and screen calls go on to the machine's daemon, which drives the stand-in
/// browser engine (stubs/browser-worker) and screen (stubs/screen).
/// </summary>
public sealed class BrowserScreenRouteTests(BrowserScreenRouteTests.DesktopCell cell) : IClassFixture<BrowserScreenRouteTests.DesktopCell>
{
    public sealed class DesktopCell() : LinkedCell(
        ("PATH", $"{Path.Combine(Checkout, "stubs", "browser-worker")}:{Path.Combine(Checkout, "stubs", "screen")}:{Environment.GetEnvironmentVariable("PATH")}"),
        ("DRAMENEX_SCREEN_STANDIN_LOG", ScreenLog))
    {
        internal static readonly string ScreenLog = Path.Combine(Path.GetTempPath(), "dramenex-screen-" + Guid.NewGuid().ToString("N") + ".log");
    }

    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    // A browser session is opened on the machine, taken over by the user with a control lease, navigated,
    // sent back and forward and read in a snapshot; Bob and an anonymous caller are refused.
    [Fact]
    public async Task BrowserSession_OpenedNavigatedAndRead_OthersRefused()
    {
        var session = await cell.AddSessionAsync(Directory.CreateTempSubdirectory().FullName);
        var target = $"?machine_id={cell.MachineId}&session_id={session.SessionId}";
        var opened = await cell.Ada.PostAsync("/api/browser/sessions" + target, Json(new { initialUrl = "https://example.test/start" }));
        Assert.True(opened.Status == HttpStatusCode.OK, opened.ToString());
        var browserSessionId = opened.Json.GetProperty("browserSessionId").GetString()!;
        var control = await cell.Ada.PostAsync("/api/browser/control" + target, Json(new { browserSessionId, owner = "user", clientId = "t" }));
        Assert.True(control.Status == HttpStatusCode.OK, control.ToString());
        var lease = new { browserSessionId, controlToken = control.Json.GetProperty("controlToken").GetString(), clientId = "t" };
        var tabs = await cell.Ada.PostAsync("/api/browser/tabs" + target, Json(new { browserSessionId }));
        var tabId = tabs.Json.GetProperty("tabs")[0].GetProperty("tabId").GetString()!;

        var navigated = await cell.Ada.PostAsync("/api/browser/navigate" + target, Json(new { lease.browserSessionId, lease.controlToken, lease.clientId, tabId, url = "https://example.test/next" }));
        Assert.True(navigated.Status == HttpStatusCode.OK, navigated.ToString());
        var back = await cell.Ada.PostAsync("/api/browser/back" + target, Json(new { lease.browserSessionId, lease.controlToken, lease.clientId, tabId }));
        Assert.Equal("https://example.test/start", back.Json.GetProperty("tab").GetProperty("url").GetString());
        var forward = await cell.Ada.PostAsync("/api/browser/forward" + target, Json(new { lease.browserSessionId, lease.controlToken, lease.clientId, tabId }));
        Assert.Equal("https://example.test/next", forward.Json.GetProperty("tab").GetProperty("url").GetString());
        var snapshot = await cell.Ada.PostAsync("/api/browser/snapshot" + target, Json(new { browserSessionId, tabId }));
        Assert.Equal("example.test/next", snapshot.Json.GetProperty("snapshot").GetProperty("title").GetString());

        // Without the lease, input is refused before the daemon.
        var unleased = await cell.Ada.PostAsync("/api/browser/navigate" + target, Json(new { browserSessionId, tabId, url = "https://example.test/x" }));
        Assert.Equal(HttpStatusCode.Forbidden, unleased.Status);
        Assert.Equal(HttpStatusCode.NotFound, (await cell.Bob.PostAsync("/api/browser/snapshot" + target, Json(new { browserSessionId, tabId }))).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await cell.Ada.SendAsync(HttpMethod.Post, "/api/browser/snapshot" + target, Json(new { browserSessionId, tabId }), signedIn: false)).Status);
    }

    // Screen input reaches the machine's screen scaled from the viewer's frame; native apps are listed;
    // each refused without a token.
    [Fact]
    public async Task ScreenInputAndNativeApps_ReachTheMachine_RefusedWithoutToken()
    {
        var sessionId = (await cell.AddSessionAsync(Directory.CreateTempSubdirectory().FullName)).SessionId;
        var target = $"?id={sessionId}&machine_id={cell.MachineId}";
        var click = await cell.Ada.PostAsync("/api/screen/click" + target, Json(new { x = 50, y = 25, frameWidth = 100, frameHeight = 100 }));
        Assert.True(click.Status == HttpStatusCode.OK, click.ToString());
        Assert.Equal((960, 270), (click.Json.GetProperty("screenX").GetInt32(), click.Json.GetProperty("screenY").GetInt32()));
        var key = await cell.Ada.PostAsync("/api/screen/key" + target, Json(new { key = "Return", modifiers = new[] { "ctrl" } }));
        Assert.True(key.Status == HttpStatusCode.OK, key.ToString());
        Assert.Equal(["[\"mousemove\", \"960\", \"270\", \"click\", \"1\"]", "[\"key\", \"ctrl+Return\"]"], File.ReadAllLines(DesktopCell.ScreenLog));

        var apps = await cell.Ada.GetAsync($"/api/native-apps?machine_id={cell.MachineId}&session_id={sessionId}");
        Assert.True(apps.Status == HttpStatusCode.OK, apps.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await cell.Ada.SendAsync(HttpMethod.Post, "/api/screen/click" + target, Json(new { x = 1, y = 1, frameWidth = 1, frameHeight = 1 }), signedIn: false)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await cell.Ada.SendAsync(HttpMethod.Get, $"/api/native-apps?machine_id={cell.MachineId}&session_id={sessionId}", signedIn: false)).Status);
    }

    // The browser vault answers loopback callers only: a written document reads back unchanged, a
    // document of another version is refused.
    [Fact]
    public async Task BrowserVault_WrittenEntryReadsBack()
    {
        const string document = """{"version":1,"profiles":[{"id":"work","sites":["example.test"]}]}""";
        Assert.Equal(HttpStatusCode.OK, (await cell.Http.PutAsync(cell.Url + "/api/browser-vault", new StringContent(document))).StatusCode);
        Assert.Equal(document, await cell.Http.GetStringAsync(cell.Url + "/api/browser-vault"));
        Assert.Equal(HttpStatusCode.BadRequest, (await cell.Http.PutAsync(cell.Url + "/api/browser-vault", new StringContent("""{"version":2,"profiles":[]}"""))).StatusCode);
    }
}
