using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol.Client;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sodium;
using Xunit;

public sealed class ServerStartTests : IDisposable
{
    /// <summary>
    /// A fresh home per test instance, created when first used.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "code-server-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open; clearing them lets the recursive
        // delete succeed.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private ServiceProvider CellServices()
    {
        // Bootstrap.Ensure prepares the database before the provider is built on it.
        var options = CellDatabaseOptions.Resolve(_home);
        CellDatabaseBootstrap.Ensure(options);
        return new ServiceCollection().AddDramenexCellDatabase(options).AddSingleton<DomainEventStore>().BuildServiceProvider();
    }

    // `dramenex cell` (Program.Main → EntryRouter → CellWebHost.Build) starts the whole cell on a
    // temporary home and answers its health route on the address given with --urls; authorization
    // runs after the middleware that signs callers in.
    [Fact]
    public async Task DramenexCell_StartsAndAnswersItsHealthRoute()
    {
        // The port is taken from the OS and released so the child process can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "dramenex.dll"), "cell", "--urls", $"http://127.0.0.1:{port}" })
            start.ArgumentList.Add(argument);
        start.Environment["DRAMENEX_HOME_DIR"] = _home;
        using var cell = Process.Start(start)!;
        // Both pipes are drained while the cell runs, so a full pipe cannot block the child; the
        // text goes into the failure message.
        var output = cell.StandardOutput.ReadToEndAsync();
        var errors = cell.StandardError.ReadToEndAsync();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        try
        {
            // Up to 240 tries 500 ms apart, about two minutes, stopping early if the cell exits.
            for (var attempt = 0; attempt < 240 && !cell.HasExited; attempt++)
            {
                try
                {
                    var health = await http.GetStringAsync($"http://127.0.0.1:{port}/v1/system/health");
                    Assert.Contains("\"ok\":true", health);
                    // Routes behind authorization refuse an anonymous caller with 401, the hub through its own middleware.
                    Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync($"http://127.0.0.1:{port}/api/extensions/catalog")).StatusCode);
                    using var negotiate = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/hubs/control/negotiate?negotiateVersion=1");
                    negotiate.Headers.Add("Sec-Fetch-Site", "same-origin");
                    var hub = await http.SendAsync(negotiate);
                    Assert.Equal(HttpStatusCode.Unauthorized, hub.StatusCode);
                    Assert.Contains("missing_hub_token", await hub.Content.ReadAsStringAsync());
                    // Returning inside try still runs finally, which stops the cell.
                    return;
                }
                catch (HttpRequestException)
                {
                    // Only connection errors retry. A failed assertion propagates at once.
                    await Task.Delay(500);
                }
            }
        }
        finally
        {
            if (!cell.HasExited) cell.Kill(entireProcessTree: true);
            await cell.WaitForExitAsync();
        }
        // Reached only if the cell never answered; its output is read after it has exited.
        Assert.Fail($"the cell did not answer (exit {cell.ExitCode}):\n{await output}\n{await errors}");
    }

    // The domain event store (behind GET /v1/events) numbers each account's events from 1, replays
    // after an exclusive cursor, and once old events are purged a cursor below the floor expires.
    [Fact]
    public async Task DomainEvents_AreNumberedPerAccount_ReplayedAfterTheCursor_AndExpireAfterPurge()
    {
        using var services = CellServices();
        using (var context = services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            context.Accounts.AddRange(
                new CellAccount { Id = "acct_a", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch },
                new CellAccount { Id = "acct_b", DisplayName = "B", CreatedAt = DateTimeOffset.UnixEpoch });
            context.SaveChanges();
        }
        var store = services.GetRequiredService<DomainEventStore>();
        // Twenty days old, so this event is the one the purge below removes.
        var old = DateTimeOffset.UtcNow.AddDays(-20).ToUnixTimeMilliseconds();
        var first = await store.AppendAsync(new("acct_a", "project.created", new("project", "p1"), "test", new { n = 1 }, OccurredAt: old));
        var second = await store.AppendAsync(new("acct_a", "project.updated", new("project", "p1"), "test", new { n = 2 }));
        var other = await store.AppendAsync(new("acct_b", "project.created", new("project", "p2"), "test", new { n = 3 }));
        // Cursors count per account, so acct_b's first event is also 1.
        Assert.Equal((1L, 2L, 1L), (first.Cursor, second.Cursor, other.Cursor));

        // The cursor is exclusive: after 1 only event 2 comes back, and 2 becomes the next cursor.
        var page = await store.ReplayAsync("acct_a", cursor: 1);
        var replayed = Assert.Single(page.Events);
        Assert.Equal(("project.updated", 2, 2L), (replayed.Type, replayed.Data.GetProperty("n").GetInt32(), page.NextCursor));

        // After the purge the oldest kept cursor is 2. Cursor 0 falls below that floor and
        // expires, while cursor 1 still replays, since event 2 follows it.
        Assert.Equal(1, await store.PurgeExpiredAsync());
        Assert.Equal(2L, (await store.GetWatermarkAsync("acct_a")).OldestCursor);
        var expired = await Assert.ThrowsAsync<CursorExpiredException>(() => store.ReplayAsync("acct_a", cursor: 0));
        Assert.Equal("cursor_expired", expired.Code);
        Assert.Single((await store.ReplayAsync("acct_a", cursor: 1)).Events);
    }

    // A native account's token is bound to its DPoP key: through DpopProofMiddleware a request
    // with that token needs a fresh proof of the key for its method and URL, and a proof counts
    // once; requests without a token pass to the routes.
    [Fact]
    public async Task DpopMiddleware_RequiresAFreshProofForABoundToken()
    {
        // The schema comes from the model: the migrations do not create machine_memberships.Kind
        // yet, which account creation reads (Dramenex.Cell.Db).
        Directory.CreateDirectory(_home);
        var options = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db"), Provider = CellDatabaseProviderKind.Sqlite };
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddDramenexCellDatabase(options);
        // The P-256 key signs the issued tokens and is passed as base64 PKCS#8.
        builder.Services.AddDramenexDeviceAuth(auth => auth.JwtSigningKeyPkcs8 = Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        builder.Services.AddSingleton<DpopBindingVerifier>();
        builder.Services.AddSingleton(new RelayContractOptions(Array.Empty<string>()));
        await using var app = builder.Build();
        using (var db = app.Services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext()) db.Database.EnsureCreated();
        // The middleware is added before the route is mapped, so every request to /probe passes
        // through it.
        DpopProofMiddleware.Use(app);
        app.MapGet("/probe", () => "ok");
        await app.StartAsync();
        var client = app.GetTestClient();

        var signing = PublicKeyAuth.GenerateKeyPair();
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string B64(byte[] value) => Dramenex.Crypto.Base64Codec.Encode(value);
        var exchange = PublicKeyBox.GenerateKeyPair().PublicKey;
        var recovery = PublicKeyAuth.GenerateKeyPair().PublicKey;
        // Newline-joined fields of the signed create-account message. Their values must equal
        // those in the request below, including "1" for the integer 1, or the signature fails.
        var message = string.Join("\n", "dramenex-auth-v3-native-create-account", "Ada", now.ToString(),
            B64(signing.PublicKey), B64(exchange), "rc-1", B64(recovery), "1", B64(dpop.PublicKey));
        var signature = PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey);
        var created = await app.Services.GetRequiredService<DeviceAuthService>().CreateAccountAsync(new CreateAccountRequest(
            "Ada", B64(signing.PublicKey), B64(exchange), "rc-1", B64(recovery), 1, now, B64(signature), "dramenex-code", "laptop", B64(dpop.PublicKey)));

        HttpRequestMessage Probe(string? proof)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/probe");
            request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + created.AccessToken);
            if (proof is not null) request.Headers.TryAddWithoutValidation("DPoP", proof);
            return request;
        }
        // A request without a token reaches the route with no proof.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/probe")).StatusCode);
        var missing = await client.SendAsync(Probe(null));
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Contains("dpop_proof_required", await missing.Content.ReadAsStringAsync());
        // The proof is made for this method, URL and token with the DPoP key registered at account
        // creation.
        var proof = DpopProofService.Create("GET", new Uri("http://localhost/probe"), created.AccessToken, dpop.PublicKey, dpop.PrivateKey);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Probe(proof))).StatusCode);
        // The identical proof sent again is refused as replayed.
        var replayed = await client.SendAsync(Probe(proof));
        Assert.Equal(HttpStatusCode.Unauthorized, replayed.StatusCode);
        Assert.Contains("dpop_proof_replayed", await replayed.Content.ReadAsStringAsync());
        var other = PublicKeyAuth.GenerateKeyPair();
        // A well-formed proof from a key other than the bound one is refused.
        var foreign = DpopProofService.Create("GET", new Uri("http://localhost/probe"), created.AccessToken, other.PublicKey, other.PrivateKey);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Probe(foreign))).StatusCode);
    }

    // A daemon's report reconciles its machine's tasks: a task it no longer reports is
    // interrupted, and a replay of an older version changes nothing.
    [Fact]
    public async Task BackgroundTasks_ADaemonReportInterruptsWhatItNoLongerReports()
    {
        using var services = CellServices();
        using (var context = services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            context.Accounts.Add(new CellAccount { Id = "acct_a", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch });
            context.SaveChanges();
        }
        var store = new BackgroundTaskStore(services.GetRequiredService<IDbContextFactory<CellDbContext>>());
        // The last argument is the task's version; replays compare it.
        BackgroundTaskSnapshot Task(string id, long version) => new(id, "import", null, null, "m1", null, null, null, "running",
            "Import " + id, null, null, null, null, null, true, null, null, 1, 1, 2, null, version);

        var first = await store.ReconcileDaemonAsync("acct_a", "m1", [Task("t1", 1), Task("t2", 1)]);
        Assert.Equal(2, first.Count);
        // The report omits t2, but t2 is still returned, now interrupted.
        var second = await store.ReconcileDaemonAsync("acct_a", "m1", [Task("t1", 2)]);
        Assert.Equal(["t1", "t2"], second.Select(task => task.Id).Order());
        var interrupted = await store.FindAsync("acct_a", "t2");
        Assert.Equal(("interrupted", "server_node_disconnected"), (interrupted!.State, interrupted.ErrorCode));
        // Version 1 is older than the stored 2 and is not applied.
        Assert.False((await store.UpsertAsync("acct_a", Task("t1", 1), "daemon", "m1")).Applied);
    }

    [Fact]
    public void GitOperationIsBoundToTheSessionsProjectRepositoryAndConnection()
    {
        var project = new Dramenex.Cell.Db.Snapshot.CellProjectRow { Id = "p1", RepositoryUrl = "https://example.test/org/repo.git", GitConnectionId = "conn-1" };
        var session = new Dramenex.Cell.Db.Snapshot.CellSessionRow { Id = "s1", ProjectId = "p1", Kind = "code" };
        var body = new GitOperationBody { Operation = "fetch", RepositoryUrl = "https://example.test/org/repo.git", ConnectionId = "conn-1" };

        var bound = BundledLocalRuntime.BindGitProjectOperation(project, session, body);
        Assert.Equal(("p1", "https://example.test/org/repo.git", "conn-1"), (bound.ProjectId, bound.RepositoryUrl, bound.ConnectionId));

        // Another repository, another connection, or a session of another project is refused.
        Assert.Throws<Dramenex.Extensions.Abstractions.Git.GitProviderException>(() =>
            BundledLocalRuntime.BindGitProjectOperation(project, session, body with { RepositoryUrl = "https://example.test/org/other.git" }));
        Assert.Throws<Dramenex.Extensions.Abstractions.Git.GitProviderException>(() =>
            BundledLocalRuntime.BindGitProjectOperation(project, session, body with { ConnectionId = "conn-2" }));
        Assert.Throws<Dramenex.Extensions.Abstractions.Git.GitProviderException>(() =>
            BundledLocalRuntime.BindGitProjectOperation(project, new Dramenex.Cell.Db.Snapshot.CellSessionRow { Id = "s2", ProjectId = "p2", Kind = "code" }, body));
    }
}

// A browser account's session through the started cell: each request is signed over method,
// target and body hash with the session's proof key.
public sealed class BrowserSessionCell() : RunningCell();

public sealed class BrowserSessionCellTests(BrowserSessionCell cell) : IClassFixture<BrowserSessionCell>
{
    // The session reads itself (the middleware's authorization serves the route), reaches a route
    // with a body, logs out, and is then refused.
    [Fact]
    public async Task BrowserSession_IsReadReachesARouteWithABody_AndLogsOut()
    {
        string B64(byte[] value) => Convert.ToBase64String(value);
        // The cell's server identity is part of every canonical message signed below.
        var server = JsonDocument.Parse(await cell.Http.GetStringAsync(cell.Url + "/v3/capabilities")).RootElement.GetProperty("serverIdentity").GetString()!;
        var signing = PublicKeyAuth.GenerateKeyPair();
        var proofKey = PublicKeyAuth.GenerateKeyPair();
        var exchange = PublicKeyBox.GenerateKeyPair().PublicKey;
        var recovery = PublicKeyAuth.GenerateKeyPair().PublicKey;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var accountMessage = BrowserSessionService.BuildCreateAccountCanonicalMessage(server, "Ada", now, signing.PublicKey, exchange, "rc-web", recovery, 1);
        var sessionMessage = BrowserSessionService.BuildOpenCanonicalMessage(server, now, signing.PublicKey, proofKey.PublicKey);
        var created = await cell.Http.PostAsJsonAsync(cell.Url + "/v3/auth/accounts", new CreateBrowserAccountRequest("Ada", B64(signing.PublicKey), B64(exchange), "rc-web",
            B64(recovery), 1, now, B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(accountMessage), signing.PrivateKey)), B64(proofKey.PublicKey), now,
            B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(sessionMessage), signing.PrivateKey)), "dramenex-code", "web"));
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        // Only the cookie's name=value is sent back; its attributes are dropped.
        var cookie = created.Headers.GetValues("Set-Cookie").First().Split(';')[0];

        async Task<HttpResponseMessage> Send(HttpMethod method, string path, string? body = null)
        {
            // A request without a body signs the SHA-256 of zero bytes, as the content-hash header
            // states.
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            // A fresh 16-byte nonce per request, so repeated calls to the same route are not taken
            // as replays.
            var nonce = RandomNumberGenerator.GetBytes(16);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The signature covers the server, method, path, timestamp, nonce and body hash.
            var message = BrowserSessionService.BuildRequestCanonicalMessage(server, method.Method, path, timestamp, nonce, SHA256.HashData(bytes));
            using var request = new HttpRequestMessage(method, cell.Url + path);
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            request.Headers.Add("Cookie", cookie);
            request.Headers.Add("X-Dramenex-Proof-Timestamp", timestamp.ToString());
            request.Headers.Add("X-Dramenex-Proof-Nonce", B64(nonce));
            request.Headers.Add("X-Dramenex-Content-SHA256", B64(SHA256.HashData(bytes)));
            request.Headers.Add("X-Dramenex-Proof-Signature", B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), proofKey.PrivateKey)));
            return await cell.Http.SendAsync(request);
        }

        var read = await Send(HttpMethod.Get, "/v3/auth/browser-session");
        Assert.Equal(HttpStatusCode.OK, read.StatusCode);
        Assert.Contains("\"accountId\":\"acct_", await read.Content.ReadAsStringAsync());
        // The manifest check answers for itself (400 for an incomplete manifest), not 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "/api/extensions/validate-manifest", "{\"id\":\"x\"}")).StatusCode);
        // After DELETE the same cookie and proof key are refused with invalid_browser_session.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Delete, "/v3/auth/browser-session")).StatusCode);
        var after = await Send(HttpMethod.Get, "/v3/auth/browser-session");
        Assert.Equal(HttpStatusCode.Unauthorized, after.StatusCode);
        Assert.Contains("invalid_browser_session", await after.Content.ReadAsStringAsync());
    }

    // `dramenex server` with DRAMENEX_MCP_TOOL_GROUP=memory (the memory MCP worker) starts and
    // lists its tools to an MCP client.
    [Fact]
    public async Task MemoryMcpWorker_StartsAndListsItsTools()
    {
        // A separate home for the worker, deleted in finally.
        var home = Directory.CreateTempSubdirectory("dramenex-memory-mcp-").FullName;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "dramenex.dll"), "server", "--urls", url })
            start.ArgumentList.Add(argument);
        start.Environment["DRAMENEX_HOME_DIR"] = home;
        start.Environment["DRAMENEX_MCP_TOOL_GROUP"] = "memory";
        using var worker = Process.Start(start)!;
        // Output is drained but never read, so the worker cannot block on a full pipe.
        _ = worker.StandardOutput.ReadToEndAsync();
        _ = worker.StandardError.ReadToEndAsync();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // If the worker never becomes healthy, the loop ends without failing and the client
            // creation below fails instead.
            for (var attempt = 0; attempt < 240 && !worker.HasExited; attempt++)
            {
                try { if ((await http.GetAsync(url + "/lanvedor-mcp-memory/health")).IsSuccessStatusCode) break; }
                catch (HttpRequestException) { }
                await Task.Delay(500);
            }
            await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(url + "/lanvedor-mcp-memory") }));
            var tools = await client.ListToolsAsync();
            Assert.Contains(tools, tool => tool.Name == "searchRepo");
        }
        finally
        {
            if (!worker.HasExited) worker.Kill(entireProcessTree: true);
            await worker.WaitForExitAsync();
            Directory.Delete(home, recursive: true);
        }
    }
}
