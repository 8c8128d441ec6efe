using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Browser;

/// <summary>
/// Owner of the daemon's browser sessions, handed to the loopback API's browser routes and the
/// agent's browser tools. Each session runs its own engine process (ChromiumBrowserWorker) and
/// belongs to one account, machine and Dramenex session; a caller naming another scope is told
/// the session does not exist. A mutation is refused unless its owner is the one in control; the
/// agent also needs a live grant that covers it.
/// </summary>
public sealed class BrowserSessionManager(ILogger<BrowserSessionManager>? logger = null) : IAsyncDisposable
{
    /// <summary>
    /// Sessions from every scope share one dictionary keyed by browser session id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// One grant is kept per scope and kind; registering another replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<(string, string, string, BrowserSessionKind), BrowserGrant> _grants = new();
    private readonly ILogger _logger = logger ?? (ILogger)NullLogger.Instance;

    private sealed class Entry(BrowserSessionInfo info, BrowserGrant grant, ChromiumBrowserWorker worker)
    {
        /// <summary>
        /// Info is replaced with copies made by "with", not under a lock, so concurrent updates can
        /// overwrite each other.
        /// </summary>
        public BrowserSessionInfo Info = info;
        /// <summary>
        /// This is a field so Interlocked.Increment can take it by reference.
        /// </summary>
        public long FrameRevision;
        /// <summary>
        /// The grant is fixed when the session is created; RegisterGrant does not change what Find
        /// checks for an existing session.
        /// </summary>
        public BrowserGrant Grant { get; } = grant;
        public ChromiumBrowserWorker Worker { get; } = worker;
        public ConcurrentDictionary<string, BrowserFrameStream> Streams { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The list covers every scope with no filtering.
    /// </summary>
    public IReadOnlyList<BrowserSessionInfo> ListSessions() => _sessions.Values.Select(entry => entry.Info).ToList();

    /// <summary>The live grant for this scope and kind, or null when none is registered or it expired.</summary>
    public BrowserGrant? GetGrant(string accountId, string machineId, string dramenexSessionId, BrowserSessionKind kind) =>
        _grants.TryGetValue((accountId, machineId, dramenexSessionId, kind), out var grant) && !grant.IsExpired(DateTimeOffset.UtcNow)
            ? grant
            : null;

    public void RegisterGrant(BrowserGrant grant) =>
        _grants[(grant.AccountId, grant.MachineId, grant.DramenexSessionId, grant.Kind)] = grant;

    public async Task<BrowserSessionInfo> CreateAsync(BrowserSessionRequest request, CancellationToken ct)
    {
        var grant = request.Grant;
        // The grant must match the request's account, machine, session and kind exactly, allow
        // control, and be unexpired when the session is created.
        if (grant.AccountId != request.AccountId || grant.MachineId != request.MachineId
            || grant.DramenexSessionId != request.DramenexSessionId || grant.Kind != request.Kind
            || !grant.CanControl || grant.IsExpired(DateTimeOffset.UtcNow))
            throw new UnauthorizedAccessException("browser_grant_required");
        var worker = ChromiumBrowserWorker.Start(request.InitialUrl);
        try
        {
            // If opening fails, the engine process is disposed before the error propagates, so no
            // session is left half registered.
            await worker.CallAsync("open", new { url = request.InitialUrl, kind = request.Kind.ToString() }, ct).ConfigureAwait(false);
        }
        catch
        {
            await worker.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        var info = new BrowserSessionInfo("bs_" + Guid.NewGuid().ToString("N"), request.AccountId, request.MachineId,
            request.DramenexSessionId, request.Kind, BrowserSessionState.Ready, SupportsVirtualInput: true, SupportsViewer: true);
        // The session is registered only after the engine has opened the page.
        _sessions[info.BrowserSessionId] = new Entry(info, grant, worker);
        return info;
    }

    public async Task<IReadOnlyList<BrowserTabInfo>> ListTabsAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, CancellationToken ct)
    {
        // Reads pass User with control false, so only the scope is checked and no grant is
        // consulted.
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, BrowserControlOwner.User, control: false);
        return Tabs(entry, await entry.Worker.CallAsync("tabs", null, ct).ConfigureAwait(false));
    }

    public Task<BrowserTabInfo> NewTabAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string? url, CancellationToken ct, BrowserControlOwner owner) =>
        TabActionAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "newTab", new { url }, ct);

    public async Task<IReadOnlyList<BrowserTabInfo>> CloseTabAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct, BrowserControlOwner owner)
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, owner, control: true);
        // The tab's frame stream is stopped before the engine closes the tab.
        if (entry.Streams.TryRemove(tabId, out var stream)) await stream.DisposeAsync().ConfigureAwait(false);
        return Tabs(entry, await entry.Worker.CallAsync("closeTab", new { tabId }, ct).ConfigureAwait(false));
    }

    public Task<BrowserTabInfo> NavigateAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, string url, CancellationToken ct, BrowserControlOwner owner)
    {
        // Only absolute http, https or about URLs are accepted; for example, a file URL is refused
        // before reaching the engine.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target) || target.Scheme is not ("http" or "https" or "about"))
            throw new ArgumentException("Browser navigation needs an absolute http, https or about URL.", nameof(url));
        return TabActionAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "navigate", new { tabId, url }, ct);
    }

    public Task<BrowserTabInfo> GoBackAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct, BrowserControlOwner owner) =>
        TabActionAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "back", new { tabId }, ct);

    public Task<BrowserTabInfo> GoForwardAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct, BrowserControlOwner owner) =>
        TabActionAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "forward", new { tabId }, ct);

    public Task<BrowserTabInfo> ReloadAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct, BrowserControlOwner owner) =>
        TabActionAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "reload", new { tabId }, ct);

    public Task<BrowserTabInfo> SetViewportAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, int width, int height, CancellationToken ct, BrowserControlOwner owner)
    {
        // Each side must lie from 1 to 8192 pixels.
        if (width is < 1 or > 8192 || height is < 1 or > 8192)
            throw new ArgumentOutOfRangeException(nameof(width), "The viewport must be 1 to 8192 pixels each way.");
        return TabActionAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "viewport", new { tabId, width, height }, ct);
    }

    public async Task<BrowserSnapshot> SnapshotAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct, string mode = "auto")
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, BrowserControlOwner.User, control: false);
        var result = await entry.Worker.CallAsync("snapshot", new { tabId, mode }, ct).ConfigureAwait(false);
        // A second engine call fetches the tab list after the snapshot, so the tabs can reflect
        // later changes than the text.
        var tabs = Tabs(entry, await entry.Worker.CallAsync("tabs", null, ct).ConfigureAwait(false));
        return new BrowserSnapshot(tabId, Text(result, "url") ?? "", Text(result, "title"), Text(result, "text") ?? "", tabs, mode,
            Text(result, "source") ?? "body-text", result.TryGetProperty("truncated", out var truncated) && truncated.ValueKind == JsonValueKind.True);
    }

    public async Task<BrowserScreenshot> ScreenshotAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct)
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, BrowserControlOwner.User, control: false);
        var image = await entry.Worker.CallAsync("screenshot", new { tabId }, ct).ConfigureAwait(false);
        // A missing media type defaults to PNG and missing data gives an empty image. A missing
        // width or height throws.
        return new BrowserScreenshot(tabId, Text(image, "mediaType") ?? "image/png", Convert.FromBase64String(Text(image, "data") ?? ""),
            image.GetProperty("width").GetInt32(), image.GetProperty("height").GetInt32());
    }

    public async Task<BrowserFrame> CaptureFrameAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, CancellationToken ct)
    {
        // The session is looked up again after the capture, so a session closed in between throws
        // instead of returning a frame.
        var image = await ScreenshotAsync(browserSessionId, accountId, machineId, dramenexSessionId, tabId, ct).ConfigureAwait(false);
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, BrowserControlOwner.User, control: false);
        // The revision counts frames per session, not per tab, and the first frame is 1.
        return new BrowserFrame(tabId, image.MediaType, image.Bytes, image.Width, image.Height, Interlocked.Increment(ref entry.FrameRevision), DateTimeOffset.UtcNow)
        {
            BrowserSessionId = browserSessionId,
            MachineId = machineId,
        };
    }

    public Task ClickAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, string selector, CancellationToken ct, BrowserControlOwner owner) =>
        InputAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "click", new { tabId, selector }, ct);

    /// <summary>
    /// Both click forms use the engine's "click" action and are told apart by payload; the button
    /// defaults to "left".
    /// </summary>
    public Task ClickAtAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, double x, double y, string? button, CancellationToken ct, BrowserControlOwner owner) =>
        InputAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "click", new { tabId, x, y, button = button ?? "left" }, ct);

    public Task FillAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, string selector, string value, CancellationToken ct, BrowserControlOwner owner) =>
        InputAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "fill", new { tabId, selector, value }, ct);

    public Task PressAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, string? selector, string key, CancellationToken ct, BrowserControlOwner owner) =>
        InputAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "press", new { tabId, selector, key }, ct);

    public Task ScrollAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, int deltaX, int deltaY, CancellationToken ct, BrowserControlOwner owner) =>
        InputAsync(browserSessionId, accountId, machineId, dramenexSessionId, owner, "scroll", new { tabId, deltaX, deltaY }, ct);

    /// <summary>Hands control to the user or the agent; the session's streams keep running.</summary>
    public BrowserSessionInfo SetControlOwner(string browserSessionId, string accountId, string machineId, string dramenexSessionId, BrowserControlOwner owner)
    {
        // With control false, either side may take control at any time. An agent taking over needs
        // only a live grant that can view.
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, owner, control: false);
        return entry.Info = entry.Info with { ControlOwner = owner };
    }

    /// <summary>Streams a tab's frames to the cell's ingest socket; one stream per tab.</summary>
    public async Task StartStreamAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId, Uri ingestUri, CancellationToken ct)
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, BrowserControlOwner.User, control: false);
        // Each frame goes through ScreenshotAsync, so the session's scope and liveness are checked
        // again per frame.
        var stream = new BrowserFrameStream(ingestUri,
            async token => (await ScreenshotAsync(browserSessionId, accountId, machineId, dramenexSessionId, tabId, token).ConfigureAwait(false)).Bytes,
            _logger);
        // Any earlier stream for the tab is stopped first. The new one is stored only after it
        // starts, so a failed start leaves the tab with no stream and the revision unchanged.
        if (entry.Streams.TryRemove(tabId, out var previous)) await previous.DisposeAsync().ConfigureAwait(false);
        await stream.StartAsync().ConfigureAwait(false);
        entry.Streams[tabId] = stream;
        // The revision rises on every start, including a restart of the same tab.
        entry.Info = entry.Info with { StreamRevision = entry.Info.StreamRevision + 1 };
    }

    public async Task<bool> StopStreamAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, string tabId)
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, BrowserControlOwner.User, control: false);
        if (!entry.Streams.TryRemove(tabId, out var stream)) return false;
        await stream.DisposeAsync().ConfigureAwait(false);
        return true;
    }

    public async Task CloseAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, CancellationToken ct, BrowserControlOwner owner)
    {
        // Closing needs control. The removal check makes a concurrent second close fail as not
        // found.
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, owner, control: true);
        if (!_sessions.TryRemove(browserSessionId, out _)) throw new BrowserSessionNotFoundException(browserSessionId);
        // Streams are stopped before the engine process, since each frame needs the engine.
        foreach (var stream in entry.Streams.Values) await stream.DisposeAsync().ConfigureAwait(false);
        await entry.Worker.DisposeAsync().ConfigureAwait(false);
        entry.Info = entry.Info with { State = BrowserSessionState.Closed };
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal closes every session regardless of owner or scope.
        foreach (var entry in _sessions.Values)
        {
            foreach (var stream in entry.Streams.Values) await stream.DisposeAsync().ConfigureAwait(false);
            await entry.Worker.DisposeAsync().ConfigureAwait(false);
        }
        _sessions.Clear();
    }

    private async Task<BrowserTabInfo> TabActionAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, BrowserControlOwner owner, string action, object payload, CancellationToken ct)
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, owner, control: true);
        return Tab(entry, await entry.Worker.CallAsync(action, payload, ct).ConfigureAwait(false));
    }

    private async Task InputAsync(string browserSessionId, string accountId, string machineId, string dramenexSessionId, BrowserControlOwner owner, string action, object payload, CancellationToken ct)
    {
        var entry = Find(browserSessionId, accountId, machineId, dramenexSessionId, owner, control: true);
        await entry.Worker.CallAsync(action, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The session in this scope. A control action needs the owner in control; the agent's
    /// actions also need the session's grant to be live and to allow them.
    /// </summary>
    private Entry Find(string browserSessionId, string accountId, string machineId, string dramenexSessionId, BrowserControlOwner owner, bool control)
    {
        // A session in another scope is reported as not found, so its existence is not revealed.
        if (!_sessions.TryGetValue(browserSessionId, out var entry)
            || entry.Info.AccountId != accountId || entry.Info.MachineId != machineId || entry.Info.DramenexSessionId != dramenexSessionId)
            throw new BrowserSessionNotFoundException(browserSessionId);
        // Once the engine has exited, the session is marked crashed and every later call fails;
        // the session stays listed until it is closed.
        if (entry.Worker.HasExited)
        {
            entry.Info = entry.Info with { State = BrowserSessionState.Crashed, Failure = "browser_worker_exited" };
            throw new InvalidOperationException("browser_worker_exited");
        }
        // The error code names the side that holds control.
        if (control && entry.Info.ControlOwner != owner)
            throw new UnauthorizedAccessException(owner == BrowserControlOwner.Agent ? "browser_user_in_control" : "browser_agent_in_control");
        // Grants are checked only for the agent: control actions need CanControl, reads need
        // CanView.
        if (owner == BrowserControlOwner.Agent
            && (entry.Grant.IsExpired(DateTimeOffset.UtcNow) || !(control ? entry.Grant.CanControl : entry.Grant.CanView)))
            throw new UnauthorizedAccessException("browser_grant_required");
        return entry;
    }

    /// <summary>
    /// An answer that is not an array yields no tabs.
    /// </summary>
    private static IReadOnlyList<BrowserTabInfo> Tabs(Entry entry, JsonElement tabs) =>
        tabs.ValueKind == JsonValueKind.Array ? tabs.EnumerateArray().Select(tab => Tab(entry, tab)).ToList() : [];

    /// <summary>
    /// A tab without an id is an error; a missing viewport size is reported as 0.
    /// </summary>
    private static BrowserTabInfo Tab(Entry entry, JsonElement tab) => new(
        Text(tab, "tabId") ?? throw new InvalidOperationException("The browser engine answered no tab."),
        entry.Info.BrowserSessionId,
        Text(tab, "url") ?? "",
        Text(tab, "title") ?? "",
        tab.TryGetProperty("isLoading", out var loading) && loading.ValueKind == JsonValueKind.True,
        tab.TryGetProperty("viewportWidth", out var width) ? width.GetInt32() : 0,
        tab.TryGetProperty("viewportHeight", out var height) ? height.GetInt32() : 0);

    /// <summary>
    /// A missing or non-string value is treated as absent.
    /// </summary>
    private static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;
}
