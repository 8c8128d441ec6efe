using System.Net;
using System.Net.Sockets;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server;
using Dramenex.Code.Server.Git;
using Dramenex.Extensions.Abstractions.Git;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Dramenex.ServiceCatalog;
using Xunit;

namespace Dramenex.Code.Server.Tests;

// Its PGlite sidecar test and the memory worker's cell each start a sidecar: one class at a time, or a start under load
// outlasts the sidecar's ready timeout.
[Collection("PGlite sidecar")]
public sealed class ProviderTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("dramenex-provider-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public void LlmProviderListServesBuiltInsWithVerifiedFamilyAssetsAndSavedModels()
    {
        var registry = new InstalledLlmProviderRegistry(_home, true);

        var anthropic = registry.FindProvider("Anthropic");
        Assert.NotNull(anthropic);
        Assert.Equal("built-in", anthropic.Origin);
        Assert.Contains(registry.ListFamilies(), family => family.Id == anthropic.FamilyId);
        var family = registry.ListFamilies().Single(family => family.Id == anthropic.FamilyId);
        var asset = registry.FindVerifiedFamilyAssetByDigest(family.Branding.ColorPng.Digest);
        Assert.Equal("image/png", asset?.MediaType);

        Assert.True(registry.WriteUserModels(anthropic.Id, [" claude-x ", "claude-x", ""]));
        Assert.Equal(["claude-x"], registry.ReadUserModels(anthropic.Id));
        Assert.Empty(new InstalledLlmProviderRegistry(_home, false).ListProviders());
    }

    [Fact]
    public async Task GitLabIdentityIsReadFromTheInstanceAndADriftedApiBaseNeverSeesTheToken()
    {
        using var gitlab = new GitLabStandIn();
        using var provider = new GitLabGitProvider();
        var instance = provider.NormalizeInstance(gitlab.Url);
        var connection = new GitProviderConnection
        {
            IntegrationAccountId = "ia_1", ProviderId = GitLabGitProvider.ProviderId,
            AuthMethodId = GitLabGitProvider.PatMethodId, Instance = instance,
        };
        var credentials = provider.ExtractCredentialProfile(connection, new Dictionary<string, string> { ["accessToken"] = "glpat-alice" });

        var identity = await provider.GetIdentityAsync(connection, credentials);

        Assert.Equal("alice", identity.Username);
        Assert.Equal(["GET /api/v4/user Bearer glpat-alice"], gitlab.Requests);

        var drifted = connection with { Instance = instance with { ApiBaseUri = new Uri(instance.BaseUri, "other/api/v4/") } };
        var error = await Assert.ThrowsAsync<GitProviderException>(() => provider.GetIdentityAsync(drifted, credentials));
        Assert.Equal("instance_binding_invalid", error.Code);
        Assert.Single(gitlab.Requests);
    }

    [Fact]
    public void GitLabOAuthClientsAreKeptOnlyWithAnAllowedRedirectAndSupportedScopes()
    {
        var registry = new EnvironmentGitLabOAuthClientRegistry("""
            {
              "https://GitLab.example.com/": { "clientId": "good", "redirectUri": "https://host.example/v1/git/authorization/callback", "scopes": ["api", "api"] },
              "https://other.example": { "clientId": "plain-http", "redirectUri": "http://host.example/v1/git/authorization/callback", "scopes": ["api"] },
              "https://third.example": { "clientId": "bad-scope", "redirectUri": "https://host.example/v1/git/authorization/callback", "scopes": ["sudo"] }
            }
            """);
        var provider = new GitLabGitProvider();

        var client = registry.Resolve(provider.NormalizeInstance("https://gitlab.example.com"));
        Assert.Equal("good", client?.ClientId);
        Assert.Equal(["api"], client!.RegisteredScopes);
        Assert.Null(registry.Resolve(provider.NormalizeInstance("https://other.example")));
        Assert.Null(registry.Resolve(provider.NormalizeInstance("https://third.example")));
    }

    [Fact]
    public async Task GitLabTokenConnectionIsSavedInTheCellDatabaseAndResolvedForItsAccountOnly()
    {
        using var gitlab = new GitLabStandIn();
        using var provider = new GitLabGitProvider();
        var cell = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db") };
        using var services = new ServiceCollection().AddDramenexCellDatabase(cell).BuildServiceProvider();
        using (var db = services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            db.Database.EnsureCreated();
            db.Accounts.AddRange(new CellAccount { Id = "acct_1", DisplayName = "One", CreatedAt = DateTimeOffset.UnixEpoch },
                new CellAccount { Id = "acct_2", DisplayName = "Two", CreatedAt = DateTimeOffset.UnixEpoch });
            db.SaveChanges();
        }
        var gitProviders = new InstalledGitProviderRegistry(_home, [provider]);
        var store = new BundledLocalDataStore(services.GetRequiredService<CellSnapshotStore>(), _home, new InstalledLlmProviderRegistry(_home, false), gitProviders: gitProviders);
        var accounts = new GitProviderAccountService(store, gitProviders);

        var result = await accounts.ConnectAsync(Actor("acct_1"), GitLabGitProvider.ProviderId,
            new GitConnectRequest(GitLabGitProvider.PatMethodId, gitlab.Url, new Dictionary<string, string> { ["accessToken"] = "glpat-alice" }), default);

        Assert.Equal("connected", result.Kind);
        var account = await accounts.ResolveAsync(Actor("acct_1"), result.AccountId!, default);
        Assert.Equal("glpat-alice", account.Credentials.AccessToken);
        Assert.Equal("alice", account.Connection.Label);
        Assert.Single(store.ListIntegrationAccounts("acct_1"));
        var other = await Assert.ThrowsAsync<GitProviderException>(() => accounts.ResolveAsync(Actor("acct_2"), result.AccountId!, default));
        Assert.Equal("account_not_found", other.Code);
    }

    [Fact]
    public async Task CustomMcpServerIsAdoptedOnlyWithALocalApprovalTicketThatWorksOnce()
    {
        using var services = CellServices("acct_1");
        var contexts = services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var approvals = new McpApprovalService(contexts, _home);
        var servers = new UserMcpServerService(contexts, new MemoryHostSecretService(), new McpRegistryProposer(), _home, approvals);
        var actor = Actor("acct_1");
        var spec = new CustomMcpServerSpec("stdio", "node", ["tools.js"], ["TOKEN"], "Local tools", "1.0");
        var proposal = (await servers.ProposeCustomAsync(actor, spec, default)).Proposal!;
        Assert.True(proposal.LocalApprovalRequired);

        LocalApprovalKey.LoadOrCreate(_home);
        var grant = await LocalApprovalProof.GrantAsync(_home, actor.AccountId, actor.PrincipalId, actor.ApplicationId, proposal.Digest);
        var request = new McpApprovalIssueRequest(grant.ProposalDigest, grant.ExpiresAt, grant.Nonce, grant.Proof);
        Assert.Equal("local_approval_invalid", (await approvals.IssueAsync(actor, request with { Nonce = new string('n', 32) })).Code);
        var issued = await approvals.IssueAsync(actor, request);
        Assert.True(issued.Ok);
        Assert.Equal("approval_replayed", (await approvals.IssueAsync(actor, request)).Code);

        var adopt = new McpAdoptRequest("custom", "", "", null, proposal.Digest, "tools",
            new Dictionary<string, string> { ["TOKEN"] = "s3cret" }, spec, proposal.Confirmation, issued.Ticket!.TicketId);
        Assert.Equal("local_approval_required", (await servers.AdoptAsync(actor, adopt with { ApprovalTicket = null }, default)).Code);
        Assert.True((await servers.AdoptAsync(actor, adopt, default)).Ok);
        Assert.Equal("s3cret", (await servers.ResolveEnabledAsync("acct_1", default))["tools"].Env["TOKEN"]);
        Assert.Equal("approval_used", (await servers.AdoptAsync(actor, adopt with { ServerName = "tools2" }, default)).Code);
    }

    [Fact]
    public async Task LocalMemoryIsSavedAndFoundThroughThePgliteSidecarTheCellStarts()
    {
        var package = PglitePackage();
        var port = FreePort();
        var sidecar = new CorePgliteSidecarHostedService(_home, true, NullLogger<CorePgliteSidecarHostedService>.Instance,
            new SystemCorePgliteProcessFactory(), new HttpCorePgliteOwnerClient(), CorePgliteShutdownTimeouts.Default,
            package, port);
        // On a loaded machine the sidecar's boot can outlast its 10 s ready wait, or its 2 s health
        // probe, which ends the start; the cell's own repair (stop, then start) is tried then.
        for (var attempt = 0; attempt < 3 && !Dramenex.PlatformServices.LanvedorCellCapabilities.HasPgVectorMemoryBackend(_home); attempt++)
        {
            try { await (attempt == 0 ? sidecar.StartAsync(default) : sidecar.RepairAsync(default)); }
            catch (OperationCanceledException) { }
        }
        try
        {
            Assert.True(Dramenex.PlatformServices.LanvedorCellCapabilities.HasPgVectorMemoryBackend(_home));
            var memory = new LocalPgVectorMemoryStore(_home, NullLogger<LocalPgVectorMemoryStore>.Instance);
            await memory.SaveCodeNoteAsync("acct_1", "The build uses central package management.", null, default);
            await memory.SaveCodeNoteAsync("acct_2", "Another account's note about packages.", null, default);

            var hits = await memory.SearchAsync("acct_1", "central package management", 5, 0.1, null, default);
            Assert.Equal("The build uses central package management.", Assert.Single(hits).Preview);
        }
        finally
        {
            await sidecar.StopAsync(default);
        }
        Assert.False(Dramenex.PlatformServices.LanvedorCellCapabilities.HasPgVectorMemoryBackend(_home));
    }

    [Fact]
    public async Task Mem0WriteReceiptIsSettledWithTheMemoryIdOnceTheEventSucceeds()
    {
        using var services = CellServices("acct_1");
        var contexts = services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var store = new BundledLocalDataStore(services.GetRequiredService<CellSnapshotStore>(), _home, new InstalledLlmProviderRegistry(_home, false));
        store.UpdateMemoryProviderSettings("acct_1", "mem0", "m0-key", false);
        var eventStatus = "RUNNING";
        var mem0 = new Mem0StandIn(request => request.RequestUri!.AbsolutePath switch
        {
            "/v3/memories/add/" => """{"event_id":"ev_1"}""",
            "/v1/event/ev_1/" => $$"""{"status":"{{eventStatus}}","results":[{"id":"mem_1"}]}""",
            _ => null,
        });
        var memory = new AccountMemoryService(store, new LocalPgVectorMemoryStore(_home, NullLogger<LocalPgVectorMemoryStore>.Instance),
            new CorePgliteSidecarHostedService(_home, false, NullLogger<CorePgliteSidecarHostedService>.Instance),
            contexts, mem0, NullLogger<AccountMemoryService>.Instance);
        var reconciliation = new MemoryReceiptReconciliationService(contexts, store, mem0, NullLogger<MemoryReceiptReconciliationService>.Instance);

        var written = await memory.SaveCodeNoteAsync("acct_1", "Prefers tabs.", null, null, null, default, "op_1");
        Assert.Equal(("ev_1", "pending"), (written.Id, written.Status));
        await reconciliation.ReconcileOnceAsync(default);
        Assert.Equal("pending", (await memory.SaveCodeNoteAsync("acct_1", "Prefers tabs.", null, null, null, default, "op_1")).Status);

        eventStatus = "SUCCEEDED";
        using (var db = contexts.CreateDbContext())
            db.MemoryWriteReceipts.ExecuteUpdate(set => set.SetProperty(row => row.NextPollAt, 0L));
        await reconciliation.ReconcileOnceAsync(default);
        var replayed = await memory.SaveCodeNoteAsync("acct_1", "Prefers tabs.", null, null, null, default, "op_1");
        Assert.Equal(("mem_1", "indexed"), (replayed.Id, replayed.Status));
        Assert.Equal(1, mem0.Requests.Count(path => path == "/v3/memories/add/"));
    }

    [Fact]
    public async Task LlmAccountStatusIsReadThroughTheProviderFamilyReaderForTheOwnAccountOnly()
    {
        using var services = CellServices("acct_1", "acct_2");
        var registry = new InstalledLlmProviderRegistry(_home, true);
        var store = new BundledLocalDataStore(services.GetRequiredService<CellSnapshotStore>(), _home, registry);
        var created = store.CreateIntegrationAccountWithId("acct_1", new BundledLocalDataStore.CreateIntegrationAccountInput
        {
            Provider = "openai", AuthMethodId = "api-key", TokenPayload = """{"apiKey":"sk-test"}""",
        }, null);
        var policy = new AccountAuthorizationPolicy();
        var status = new LlmAccountStatusService(store, registry, new Mem0StandIn(_ => null), policy);
        var claims = new DeviceAuthClaims("acct_1", "usr_1", "dramenex-code", ["code:session"]);

        var snapshot = await status.GetAsync(policy.Create(claims), claims, created.Id, false, default);

        Assert.Equal(("unsupported", "OpenAI API", created.Id), (snapshot.Status, snapshot.Source.Provider, snapshot.Identity.IntegrationAccountId));
        var other = claims with { AccountId = "acct_2" };
        await Assert.ThrowsAsync<LlmAccountStatusNotFoundException>(() => status.GetAsync(policy.Create(other), other, created.Id, true, default));
    }

    private ServiceProvider CellServices(params string[] accountIds)
    {
        var cell = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db") };
        var services = new ServiceCollection().AddDramenexCellDatabase(cell).BuildServiceProvider();
        using var db = services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext();
        db.Database.EnsureCreated();
        db.Accounts.AddRange(accountIds.Select(id => new CellAccount { Id = id, DisplayName = id, CreatedAt = DateTimeOffset.UnixEpoch }));
        db.SaveChanges();
        return services;
    }

    /// <summary>The cell's PGlite sidecar package, its npm dependencies installed on first use.</summary>
    internal static string PglitePackage()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "Dramenex.Code.Server"))) root = root.Parent!;
        var package = Path.Combine(root.FullName, "Dramenex.Code.Server", "packages", "lanvedor-pglite");
        // The memory worker's cell asks for it too: one npm ci at a time.
        lock (NpmInstall)
        {
            if (!Directory.Exists(Path.Combine(package, "node_modules")))
            {
                using var npm = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("npm", "ci --no-audit --no-fund")
                    { WorkingDirectory = package })!;
                npm.WaitForExit();
            }
        }
        return package;
    }

    private static readonly object NpmInstall = new();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static AuthorizedAccountContext Actor(string accountId) =>
        new(accountId, accountId, "client", "dev_1", "", 1, 1, 1, new HashSet<string> { "integrations.read", "integrations.manage" });

    /// <summary>Answers Mem0 calls in process: the function maps a request to its JSON body (null: 404).</summary>
    private sealed class Mem0StandIn(Func<HttpRequestMessage, string?> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public List<string> Requests { get; } = [];

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.AbsolutePath);
            var body = request.Headers.Authorization?.ToString() == "Token m0-key" ? answer(request) : null;
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>Local stand-in for a GitLab instance: GET api/v4/user answers for the bearer token's user ("glpat-NAME").</summary>
    private sealed class GitLabStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<string> Requests { get; } = [];
        public string Url { get; }

        public GitLabStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://localhost:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                var token = context.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
                lock (Requests) Requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} Bearer {token}");
                var user = token.StartsWith("glpat-", StringComparison.Ordinal) ? token["glpat-".Length..] : null;
                context.Response.StatusCode = user is null || context.Request.Url.AbsolutePath != "/api/v4/user" ? 401 : 200;
                var body = Encoding.UTF8.GetBytes(user is null ? "{}" : $"{{\"id\":{user.Length},\"username\":\"{user}\",\"name\":\"{user}\"}}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}

/// <summary>The cell with a GitHub OAuth application registered for the stand-in in stubs/git-provider.</summary>
public sealed class GitProviderCell() : RunningCell(
    (GitHubAuthorizationAdapter.ClientIdVariable, "dramenex-test-client"),
    (GitHubAuthorizationAdapter.RedirectUriVariable, "http://127.0.0.1/v1/git/authorization/callback"));

public sealed class GitProviderCellTests(GitProviderCell cell) : IClassFixture<GitProviderCell>
{
    // A GitHub account is connected through the browser authorization (PKCE) against the stand-in
    // GitHub server: the provider's redirect reaches the callback route, completing the flow stores
    // the account, and its repositories are listed. Another account cannot complete the flow.
    [Fact]
    public async Task GitHubOAuth_ConnectsThroughTheStandIn_AndListsRepositories()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new System.Diagnostics.ProcessStartInfo("python3");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "stubs", "git-provider-standin"));
        start.ArgumentList.Add(port.ToString());
        using var standIn = System.Diagnostics.Process.Start(start)!;
        try
        {
            var ada = await cell.SignInAsync();
            var provider = Uri.EscapeDataString(GitHubGitProvider.ProviderId);
            var pending = (await ada.PostAsync($"/v1/git/providers/{provider}/connect", new { methodId = "oauth", instanceUrl = $"http://127.0.0.1:{port}/" })).Json;
            Assert.Equal("pending", pending.GetProperty("kind").GetString());
            var flowId = pending.GetProperty("flowId").GetString();
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            HttpResponseMessage? authorize = null;
            for (var attempt = 0; attempt < 50 && authorize is null; attempt++)
            {
                try { authorize = await browser.GetAsync(pending.GetProperty("authorizeUrl").GetString()); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.Equal(HttpStatusCode.Found, authorize!.StatusCode);
            var callback = await browser.GetAsync(cell.Url + "/v1/git/authorization/callback" + authorize.Headers.Location!.Query);
            Assert.Contains("Authorization received", await callback.Content.ReadAsStringAsync());

            var grace = await cell.SignInAsync("Grace");
            Assert.Equal(HttpStatusCode.NotFound, (await grace.PostAsync($"/v1/git/providers/{provider}/connect/{flowId}/complete")).Status);
            var connected = await ada.PostAsync($"/v1/git/providers/{provider}/connect/{flowId}/complete");
            Assert.Equal("connected", connected.Json.GetProperty("kind").GetString());

            var repositories = await ada.GetAsync($"/v1/git/accounts/{connected.Json.GetProperty("accountId").GetString()}/repositories");
            Assert.Equal("ada/hello", repositories.Json.GetProperty("items")[0].GetProperty("fullName").GetString());
        }
        finally
        {
            standIn.Kill();
            await standIn.WaitForExitAsync();
        }
    }
}
