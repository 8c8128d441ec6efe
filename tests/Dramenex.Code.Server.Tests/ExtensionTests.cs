using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Text.Json;
using Xunit;

public sealed class ExtensionTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "extension-tests-" + Guid.NewGuid().ToString("N"));
    private readonly PooledDbContextFactory<CellDbContext> _factory;

    public ExtensionTests()
    {
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        };
        CellDatabaseBootstrap.Ensure(options);
        _factory = new PooledDbContextFactory<CellDbContext>(CellDbContextFactory.CreateOptions(options));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private static AuthorizedAccountContext Actor(string accountId) =>
        new(accountId, "client_1", "client", "device_1", "", 1, 1, 1, new HashSet<string>());

    private void Seed()
    {
        using var context = _factory.CreateDbContext();
        context.Accounts.Add(new CellAccount { Id = "acct_a", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch });
        context.Accounts.Add(new CellAccount { Id = "acct_b", DisplayName = "B", CreatedAt = DateTimeOffset.UnixEpoch });
        context.AuthPrincipals.Add(new CellAuthPrincipal
        {
            Id = "client_1", AccountId = "acct_a", SigningPublicKey = new string('s', 44),
            KeyExchangePublicKey = new string('k', 44), CreatedAt = DateTimeOffset.UnixEpoch,
        });
        context.ExtensionEventConsumers.Add(new CellExtensionEventConsumer
        {
            Id = "cec_1", AccountId = "acct_a", PackageId = "pkg.mail", PackageDigest = "sha256:abababababababababababababababababababababababababababababababab",
            ContributionId = "inbox", ComponentId = "handler", ExportIdentity = "handler",
            EventType = "mail.received", SchemaVersion = 1, SchemaVersions = "[1]", ApplicationId = "app.mail",
            CausationDepthLimit = 8, CreatedAt = 1, UpdatedAt = 1, Cursor = 40, AttemptCount = 5,
            Quarantined = true, Enabled = false, LastErrorCode = "handler_failed", DeadLetterCount = 1,
        });
        context.ExtensionEventDeadLetters.Add(new CellExtensionEventDeadLetter
        {
            Id = "ced_1", AccountId = "acct_a", ConsumerId = "cec_1", PackageId = "pkg.mail",
            PackageDigest = "sha256:abababababababababababababababababababababababababababababababab", ContributionId = "inbox", EventCursor = 42,
            ReasonCode = "handler_failed", AttemptCount = 5, CreatedAt = 1,
        });
        context.SaveChanges();
    }

    // The catalog routes as the cell maps them, with the services the cell registers for them
    // (CellWebHost). The route groups require an authenticated caller and the cell registers no
    // authentication scheme for them yet, so the caller is signed in ahead of the authorization
    // middleware and handed the authorized context the browser-session middleware would set.
    private async Task<(WebApplication App, HttpClient Client)> StartCatalogRoutesAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var signingKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey());
        builder.Services.AddDramenexCellDatabase(new CellDatabaseOptions
        {
            HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db"), Provider = CellDatabaseProviderKind.Sqlite,
        });
        builder.Services.AddDramenexDeviceAuth(auth => auth.JwtSigningKeyPkcs8 = signingKey);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<ControlEventPublisher>();
        builder.Services.AddSingleton<BackgroundTaskStore>();
        var app = builder.Build();
        app.Use((http, next) =>
        {
            http.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("account_id", "acct_a")], "test"));
            http.Items["dramenex.auth-v3.authorized-context"] = Actor("acct_a");
            return next(http);
        });
        app.UseAuthorization();
        ExtensionCatalogEndpoints.MapRoutes(app, _home);
        await app.StartAsync();
        return (app, app.GetTestClient());
    }

    private string WriteLocalCatalog(ModuleManifest manifest, params (string Name, byte[] Content)[] files)
    {
        var folder = Path.Combine(_home, "local-catalog");
        Directory.CreateDirectory(Path.Combine(folder, manifest.Id));
        foreach (var (name, content) in files) File.WriteAllBytes(Path.Combine(folder, manifest.Id, name), content);
        File.WriteAllBytes(Path.Combine(folder, manifest.Id, "dramenex.module.json"), JsonSerializer.SerializeToUtf8Bytes(manifest));
        return folder;
    }

    // A local catalog folder added as a source through the catalog routes is scanned (its package
    // counted) and its extension appears in the catalog.
    [Fact]
    public async Task CatalogRoutes_ALocalSourceListsItsExtension()
    {
        var folder = WriteLocalCatalog(new ModuleManifest
        {
            Id = "test.hello", Name = "Hello", Version = "1.0.0", Kind = "extension", Runtime = new ModuleRuntime { Kind = "node" },
        });
        var (app, client) = await StartCatalogRoutesAsync();
        await using var _ = app;

        var added = await client.PostAsJsonAsync("/api/extensions/management/sources", new { name = "Local", url = folder });
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        using var sources = JsonDocument.Parse(await added.Content.ReadAsStringAsync());
        var local = sources.RootElement.GetProperty("sources").EnumerateArray().Single(source => source.GetProperty("name").GetString() == "Local");
        Assert.Equal(1, local.GetProperty("packageCount").GetInt32());
        Assert.True(local.GetProperty("removable").GetBoolean());
        using var catalog = JsonDocument.Parse(await client.GetStringAsync("/api/extensions/catalog"));
        Assert.Contains(catalog.RootElement.GetProperty("extensions").EnumerateArray(), item => item.GetProperty("id").GetString() == "test.hello");
    }

    // Installing a catalog extension through the install route puts its package under the home's
    // modules, records the background task, and the installed list then carries it.
    [Fact]
    public async Task CatalogRoutes_InstallALocalExtension_ThenListItInstalled()
    {
        Seed();
        using var zip = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = new StreamWriter(archive.CreateEntry("main.js").Open())) entry.Write("console.log('hi')");
        var sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip.ToArray()));
        var folder = WriteLocalCatalog(new ModuleManifest
        {
            Id = "test.hello", Name = "Hello", Version = "1.0.0", Kind = "extension", Runtime = new ModuleRuntime { Kind = "node" },
            Artifacts = [new ModuleArtifact { Rid = "any", Url = "pkg.zip", Sha256 = sha256 }],
        }, ("pkg.zip", zip.ToArray()));
        var (app, client) = await StartCatalogRoutesAsync();
        await using var _ = app;
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/extensions/management/sources", new { name = "Local", url = folder })).StatusCode);

        var installed = await client.PostAsync("/api/extensions/management/installed/test.hello/install", null);

        Assert.Equal(HttpStatusCode.OK, installed.StatusCode);
        Assert.NotEmpty(Directory.EnumerateFiles(Path.Combine(_home, "modules", "test.hello"), "main.js", SearchOption.AllDirectories));
        using var list = JsonDocument.Parse(await client.GetStringAsync("/api/extensions/installed"));
        Assert.Contains(list.RootElement.GetProperty("extensions").EnumerateArray(), item => item.GetProperty("id").GetString() == "test.hello");
        using (var context = _factory.CreateDbContext())
            Assert.Contains(context.BackgroundTasks.ToList(), task => task.Kind == "extension.install" && task.State == "succeeded");
    }

    // A same-version update that finds the local runtime still wanted from an earlier update starts
    // it again; the install state then keeps the started process and no longer asks for a restart.
    [Fact]
    public async Task CatalogRoutes_SameVersionUpdate_KeepsTheRestartedRuntimeInItsState()
    {
        Seed();
        using var zip = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        using (var entry = new StreamWriter(archive.CreateEntry("main.js").Open())) entry.Write("setTimeout(() => {}, 60000)");
        var sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip.ToArray()));
        var folder = WriteLocalCatalog(new ModuleManifest
        {
            Id = "test.hello", Name = "Hello", Version = "1.0.0", Kind = "extension", Runtime = new ModuleRuntime { Kind = "node" },
            Entry = new ModuleEntry { Command = "node", Args = ["main.js"] },
            Artifacts = [new ModuleArtifact { Rid = "any", Url = "pkg.zip", Sha256 = sha256 }],
        }, ("pkg.zip", zip.ToArray()));
        var (app, client) = await StartCatalogRoutesAsync();
        await using var _ = app;
        const string extension = "/api/extensions/management/installed/test.hello";
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/extensions/management/sources", new { name = "Local", url = folder })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(extension + "/install", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync(extension + "/accept-policy", new { capabilityGrants = Array.Empty<object>() })).StatusCode);
        var statePath = Directory.EnumerateFiles(Path.Combine(_home, "modules", "test.hello"), "module-install-state.json", SearchOption.AllDirectories).Single();
        ModuleInstallState State() => JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(statePath), Dramenex.ControlPlane.ControlPlaneJson.Options)!;
        await ModuleInstallStateFile.WriteAsync(statePath, State() with { UpdateLocalRuntimeDesiredRunning = true }, default);

        var updated = await client.PostAsJsonAsync(extension + "/update", new { capabilityGrants = Array.Empty<object>() });

        try
        {
            Assert.True(updated.StatusCode == HttpStatusCode.OK, await updated.Content.ReadAsStringAsync());
            var state = State();
            Assert.False(state.UpdateLocalRuntimeDesiredRunning);
            Assert.Equal("running", state.RuntimeState.Status);
            Assert.NotNull(state.RuntimeState.ProcessId);
        }
        finally
        {
            await client.PostAsync(extension + "/stop", null);
        }
    }

    // An update whose files land but whose running target cannot be redeployed (this machine's
    // daemon, a stand-in here, refuses the new package) answers 409 with the target failure, not a
    // server error.
    [Fact]
    public async Task CatalogRoutes_UpdateWhoseTargetRedeployFails_AnswersConflict()
    {
        Seed();
        var daemonBuilder = WebApplication.CreateBuilder();
        daemonBuilder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var daemon = daemonBuilder.Build();
        daemon.MapPost("/{**path}", () => Microsoft.AspNetCore.Http.Results.Json(new { ok = false, status = "failed", message = "refused" }));
        await daemon.StartAsync();
        var port = new Uri(daemon.Urls.Single()).Port;
        File.WriteAllText(Path.Combine(_home, "settings.json"), "{\"machineId\": \"m1\"}");
        File.WriteAllText(Path.Combine(_home, "daemon.state.json"), JsonSerializer.Serialize(new { httpPort = port, daemonLoopbackApiPort = port, daemonLoopbackApiBearerToken = "t" }));
        string Publish(string version)
        {
            using var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            using (var entry = new StreamWriter(archive.CreateEntry("agent/main.js").Open())) entry.Write(version);
            return WriteLocalCatalog(new ModuleManifest
            {
                Id = "test.hello", Name = "Hello", Version = version, Kind = "extension", Runtime = new ModuleRuntime { Kind = "node" }, UpdateChannels = [Dramenex.ControlPlane.UpdateChannel.Stable],
                Components = [new ModuleComponentDeclaration { Id = "agent", Cell = "target", Runtime = "node", Entry = new ModuleEntry { Command = "node", Args = ["main.js"] } }],
                Artifacts = [new ModuleArtifact { Rid = "any", Url = "pkg.zip", Sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip.ToArray())) }],
            }, ("pkg.zip", zip.ToArray()));
        }
        var folder = Publish("1.0.0");
        var (app, client) = await StartCatalogRoutesAsync();
        await using var _ = app;
        const string extension = "/api/extensions/management/installed/test.hello";
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/extensions/management/sources", new { name = "Local", url = folder })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(extension + "/install", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync(extension + "/accept-policy", new { capabilityGrants = Array.Empty<object>() })).StatusCode);
        var statePath = Directory.EnumerateFiles(Path.Combine(_home, "modules", "test.hello"), "module-install-state.json", SearchOption.AllDirectories).Single();
        var state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(statePath), Dramenex.ControlPlane.ControlPlaneJson.Options)!;
        await ModuleInstallStateFile.WriteAsync(statePath, state with { Components = [state.Components.Single() with { Enabled = true, TargetMachines = [new() { MachineId = "m1", Enabled = true, Status = "running" }] }] }, default);
        Publish("1.1.0");

        var updated = await client.PostAsJsonAsync(extension + "/update", new { capabilityGrants = Array.Empty<object>() });

        var body = await updated.Content.ReadAsStringAsync();
        Assert.True(updated.StatusCode == HttpStatusCode.Conflict && body.Contains("target_update_deployment_failed"), body);
    }

    // An operator skips the event that poisoned a quarantined consumer: the consumer resumes past
    // the dead letter's cursor, the dead letter is resolved, and the change is audited.
    [Fact]
    public async Task Skip_ResumesAQuarantinedConsumerPastItsDeadLetter_AndAudits()
    {
        Seed();
        var admin = new ExtensionEventAdministration(_factory, new DomainEventStore(_factory));

        var result = await admin.SkipAsync(Actor("acct_a"), "cec_1");

        Assert.True(result.Ok);
        Assert.Equal("skipped", result.Code);
        using var context = _factory.CreateDbContext();
        var consumer = context.ExtensionEventConsumers.Single(row => row.Id == "cec_1");
        Assert.Equal(42, consumer.Cursor);
        Assert.True(consumer.Enabled);
        Assert.False(consumer.Quarantined);
        Assert.Equal(0, consumer.AttemptCount);
        Assert.Equal("skip", context.ExtensionEventDeadLetters.Single().Resolution);
        Assert.Equal("extension_event.skip", context.SecurityAuditEvents.Single().EventType);
    }

    // Another account's consumer id is not found, and a recovery policy outside the two named
    // ones is refused; neither changes the consumer or writes an audit row.
    [Fact]
    public async Task ForeignConsumerAndUnknownRecoveryPolicy_AreRefusedWithoutChanges()
    {
        Seed();
        var admin = new ExtensionEventAdministration(_factory, new DomainEventStore(_factory));

        var foreign = await admin.RetryAsync(Actor("acct_b"), "cec_1");
        var policy = await admin.RecoverCursorAsync(Actor("acct_a"), "cec_1", "rewind-everything");

        Assert.Equal((false, "consumer_not_found"), (foreign.Ok, foreign.Code));
        Assert.Equal((false, "unsupported_recovery_policy"), (policy.Ok, policy.Code));
        using var context = _factory.CreateDbContext();
        Assert.True(context.ExtensionEventConsumers.Single().Quarantined);
        Assert.Empty(context.SecurityAuditEvents);
    }

    // An account saves a built-in provider's configuration: the secret field goes to the host
    // vault and never into the stored row, and reading it back shows only a configured slot.
    [Fact]
    public async Task ConfigurationPut_KeepsTheSecretInTheVault_AndReadsBackRedacted()
    {
        Seed();
        var secrets = new HostContributionSecretStore(_home);
        var service = new ContributionConfigurationService(_factory, secrets, new InstalledPackageDirectory(_home),
            new AppEntitlementStore(new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db"), Provider = CellDatabaseProviderKind.Sqlite }),
            new DomainEventStore(_factory));
        var actor = new AuthorizedAccountContext("acct_a", "client_1", "client", "device_1", "", 1, 1, 1,
            new HashSet<string> { "integrations.manage", "integrations.read" });
        using var values = JsonDocument.Parse("""{"apiKey":"sk-test-123"}""");

        var saved = await service.PutAsync(actor, new ContributionConfigurationWrite(
            "builtin.llm", "sha256:" + new string('c', 64), "openai", "openai", "account",
            default, null, values.RootElement));
        var read = await service.GetAsync(actor, saved.Configuration!.Id);

        Assert.True(saved.Ok, saved.Code);
        Assert.True(read.Ok, read.Code);
        Assert.DoesNotContain("sk-test-123", read.Configuration!.Values.ToJsonString());
        Assert.Equal(true, (bool?)read.Configuration.SecretSlots["apiKey"]?["configured"]);
        using var context = _factory.CreateDbContext();
        var row = context.ContributionConfigurations.Single();
        Assert.DoesNotContain("sk-test-123", row.NormalizedJson + row.SecretSlotsJson);
        Assert.True(secrets.TryReveal(ContributionConfigurationService.SecretKey("acct_a", row, "apiKey"), out var secret));
        Assert.Equal("sk-test-123", secret);
    }

    // An extension's event reaches the subscribed consumer through dispatch, and a follow-up event
    // that the same package causes with the same type is refused as a loop.
    [Fact]
    public async Task PublishedEvent_IsDeliveredToItsConsumer_AndASelfCausedRepeatIsSuppressed()
    {
        const string digest = "sha256:abababababababababababababababababababababababababababababababab";
        using (var context = _factory.CreateDbContext())
        {
            context.Accounts.Add(new CellAccount { Id = "acct_a", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch });
            context.ExtensionEventConsumers.Add(new CellExtensionEventConsumer
            {
                Id = "cec_2", AccountId = "acct_a", PackageId = "pkg.mail", PackageDigest = digest,
                ContributionId = "inbox", ComponentId = "handler", ExportIdentity = "handler",
                EventType = "mail.received", SchemaVersion = 1, SchemaVersions = "[1]", ApplicationId = "app.dramenex-code",
                CausationDepthLimit = 8, CreatedAt = 1, UpdatedAt = 1, Enabled = true,
            });
            context.SaveChanges();
        }
        var events = new DomainEventStore(_factory);
        var publisher = new ExtensionEventPublisher(events, _factory);
        var first = publisher.Publish(new Dramenex.Extensions.Broker.ExtensionPublishCall(
            "acct_a", "pkg.mail", digest, "mail.received", 1, "account", "acct_a", "{\"n\":1}", "corr_1", ""));
        Assert.True(first.Allow);

        var handler = new RecordingHandler();
        Assert.Equal(1, await new ExtensionEventDispatchRuntime(_factory, events, handler).DispatchOnceAsync());
        Assert.Equal(first.EventId, Assert.Single(handler.Received).EventId);
        using (var context = _factory.CreateDbContext())
            Assert.Equal(first.Cursor, context.ExtensionEventConsumers.Single(row => row.Id == "cec_2").Cursor);

        var repeat = publisher.Publish(new Dramenex.Extensions.Broker.ExtensionPublishCall(
            "acct_a", "pkg.mail", digest, "mail.received", 1, "account", "acct_a", "{\"n\":2}", "corr_1", first.EventId!));
        Assert.Equal("loop_suppressed", repeat.Code);
    }

    private sealed class RecordingHandler : Dramenex.Extensions.Abstractions.Events.IExtensionEventHandler
    {
        public List<Dramenex.Extensions.Abstractions.Events.ExtensionEventEnvelope> Received { get; } = [];

        public Task<Dramenex.Extensions.Abstractions.Events.HandlerResult> HandleAsync(
            Dramenex.Extensions.Abstractions.Events.ExtensionEventEnvelope envelope, CancellationToken cancellationToken = default)
        {
            Received.Add(envelope);
            return Task.FromResult<Dramenex.Extensions.Abstractions.Events.HandlerResult>(new Dramenex.Extensions.Abstractions.Events.HandlerResult.Ack());
        }
    }
}

// The runner stand-in is laid out beside the program by the build; its unpinned layout is trusted in development.
public sealed class ExtensionCell() : RunningCell(("DRAMENEX_EXTENSION_HOST_TRUST", "development-layout"));

// Through the started `dramenex cell`, signed in as a native client with its DPoP-bound token.
public sealed class ExtensionCellTests(ExtensionCell cell) : IClassFixture<ExtensionCell>
{
    // The catalog lists a local source's extension; it is installed, then uninstalled with its
    // scoped data deleted, after which it is neither listed nor left under the home's modules.
    [Fact]
    public async Task NativeClient_InstallsAndUninstallsACatalogExtension()
    {
        var account = await cell.SignInAsync();
        var folder = Path.Combine(cell.Home, "local-catalog", "test.hello");
        Directory.CreateDirectory(folder);
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "pkg.zip"), System.IO.Compression.ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry("main.js").Open())) entry.Write("console.log('hi')");
        var sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "pkg.zip"))));
        File.WriteAllText(Path.Combine(folder, "dramenex.module.json"), JsonSerializer.Serialize(new
        {
            manifestVersion = 1, id = "test.hello", name = "Hello", version = "1.0.0", kind = "extension", runtime = new { kind = "node" },
            artifacts = new[] { new { rid = "any", url = "pkg.zip", sha256 } },
        }));

        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync("/api/extensions/management/sources", new { name = "Local", url = Path.GetDirectoryName(folder) })).Status);
        Assert.Contains("\"test.hello\"", (await account.GetAsync("/api/extensions/catalog")).Body);
        var installed = await account.PostAsync("/api/extensions/management/installed/test.hello/install");
        Assert.Equal(HttpStatusCode.OK, installed.Status);
        Assert.Contains("\"test.hello\"", (await account.GetAsync("/api/extensions/installed")).Body);
        // Its native dependency graph (none declared) is admitted and empty; consent is refused for an application outside the calling list.
        Assert.Equal(0, (await account.GetAsync("/api/extensions/management/installed/test.hello/native-dependency-graph")).Json.GetProperty("nodes").GetArrayLength());
        Assert.Equal(HttpStatusCode.BadRequest, (await account.PostAsync("/api/extensions/native-dependencies/consent/revoke", new { applicationId = "app.other", consentId = "c1" })).Status);

        var removed = await account.PostAsync("/api/extensions/management/installed/test.hello/uninstall", new { scopedDataDisposition = "delete" });

        Assert.Equal(HttpStatusCode.OK, removed.Status);
        Assert.Equal("uninstalled", removed.Json.GetProperty("status").GetString());
        Assert.Equal(0, (await account.GetAsync("/api/extensions/installed")).Json.GetProperty("extensions").GetArrayLength());
        Assert.False(Directory.Exists(Path.Combine(cell.Home, "modules", "test.hello")));
        // Anonymous callers stay refused; an unknown disposition is refused before anything is removed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await account.SendAsync(HttpMethod.Get, "/api/extensions/catalog", signedIn: false)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await account.PostAsync("/api/extensions/management/installed/test.hello/uninstall", new { scopedDataDisposition = "purge" })).Status);
    }

    // A wasm-component extension (a shipped v2 manifest binding its component to the contribution world)
    // is installed, its policy accepted and started on the runner stand-in; its action, granted to the
    // account, runs there and answers the guest's output. Another account is not entitled to it.
    [Fact]
    public async Task NativeClient_InvokesAnActionOfAWasmExtensionOnTheRunner()
    {
        var account = await cell.SignInAsync("Eve");
        var folder = Path.Combine(cell.Home, "wasm-catalog", "test.echo");
        Directory.CreateDirectory(folder);
        byte[] wasm = [0x00, 0x61, 0x73, 0x6d, 0x0d, 0x00, 0x01, 0x00];
        const string world = "dramenex:contribution/contribution@1.0.0";
        var component = new { id = "tool", runtime = "wasm-component", artifact = "tool/component.wasm", world,
            digest = "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(wasm)) };
        var contributions = new { actions = new[] { new { id = "echo", component = "tool", title = "Echo" } } };
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "pkg.zip"), System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var entry = zip.CreateEntry("tool/component.wasm").Open()) entry.Write(wasm);
            using var manifest = new StreamWriter(zip.CreateEntry("dramenex.extension.json").Open());
            manifest.Write(JsonSerializer.Serialize(new
            {
                schemaVersion = 2, id = "test.echo", version = "1.0.0", components = new[] { component }, contributions,
                permissions = new { requested = new[] { new { id = "host.action", scope = new { actions = new[] { "echo" } }, reason = "its action" } } },
            }));
        }
        File.WriteAllText(Path.Combine(folder, "dramenex.module.json"), JsonSerializer.Serialize(new
        {
            manifestVersion = 1, id = "test.echo", name = "Echo", version = "1.0.0", kind = "extension",
            runtime = new { kind = "wasm-component", version = world },
            components = new[] { new { id = "tool", runtime = "wasm-component", entry = new { command = "component.wasm" } } },
            artifacts = new[] { new { rid = "any", url = "pkg.zip", sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "pkg.zip")))) } },
        }));
        const string extension = "/api/extensions/management/installed/test.echo";
        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync("/api/extensions/management/sources", new { name = "Wasm", url = Path.GetDirectoryName(folder) })).Status);
        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync(extension + "/install")).Status);
        Assert.False((await account.PostAsync(extension + "/update-preview")).Json.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await account.PostAsync(extension + "/start")).Status);
        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync(extension + "/accept-policy", new { capabilityGrants = new[] { new { capability = "host.action" } } })).Status);

        var started = await account.PostAsync(extension + "/start");
        Assert.Equal("running", started.Json.GetProperty("runtimeStatus").GetString());
        Assert.False(System.Diagnostics.Process.GetProcessById(started.Json.GetProperty("processId").GetInt32()).HasExited);
        var digest = (await account.GetAsync("/api/extensions/installed/test.echo/account")).Json.GetProperty("activeDigest").GetString();
        Assert.Equal(HttpStatusCode.OK, (await account.PutAsync("/v1/extensions/capability-grants",
            new { packageId = "test.echo", packageDigest = digest, contributionId = "echo", capability = "host.action", scope = new { actions = new[] { "echo" } } })).Status);
        object Invoke() => new { packageId = "test.echo", contributionId = "echo", payload = new { q = 1 } };
        var invoked = await account.PostAsync("/api/extensions/actions/echo/invoke", Invoke());

        Assert.Equal(HttpStatusCode.OK, invoked.Status);
        Assert.Equal(1, invoked.Json.GetProperty("echo").GetProperty("q").GetInt32());
        var other = await cell.SignInAsync("Mallory");
        Assert.Equal(HttpStatusCode.Forbidden, (await other.PostAsync("/api/extensions/actions/echo/invoke", Invoke())).Status);
        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync(extension + "/uninstall", new { scopedDataDisposition = "delete" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await account.PostAsync("/api/extensions/actions/echo/invoke", Invoke())).Status);
    }

    // An APM package (a git repository with apm.yml and a skill) is previewed, then installed as a module
    // carrying its skill; a reference that names no repository is refused.
    [Fact]
    public async Task NativeClient_PreviewsAndInstallsAnApmPackage()
    {
        var account = await cell.SignInAsync("Apm");
        var package = Path.Combine(cell.Home, "apm-review");
        Directory.CreateDirectory(Path.Combine(package, ".apm", "skills", "review"));
        File.WriteAllText(Path.Combine(package, "apm.yml"), "name: code-review\nversion: 1.2.0\ndependencies:\n  mcp:\n    - io.github.github/github-mcp-server\n");
        File.WriteAllText(Path.Combine(package, ".apm", "skills", "review", "SKILL.md"), "---\nname: review\ndescription: Reviews a diff\n---\nComment on the diff.\n");
        foreach (var git in new[] { "init -q", "add -A", "-c user.email=a@b -c user.name=a commit -qm init" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", git) { WorkingDirectory = package })!.WaitForExit();

        var preview = (await account.PostAsync("/api/extensions/apm/preview", new { package })).Json;
        Assert.Equal("review", preview.GetProperty("skills")[0].GetProperty("name").GetString());
        Assert.Equal("io.github.github/github-mcp-server", preview.GetProperty("mcpServers")[0].GetProperty("name").GetString());
        var installed = await account.PostAsync("/api/extensions/management/apm/install", new { package, acceptCapabilityGrants = true });

        Assert.Equal(HttpStatusCode.OK, installed.Status);
        Assert.True(File.Exists(Path.Combine(cell.Home, "modules", "apm.code-review", "1.2.0", "skills", "review", "SKILL.md")));
        Assert.Contains("\"apm.code-review\"", (await account.GetAsync("/api/extensions/installed")).Body);
        Assert.Equal(HttpStatusCode.BadRequest, (await account.PostAsync("/api/extensions/apm/preview", new { package = Path.Combine(cell.Home, "none") })).Status);
    }

    // A custom (stdio) MCP server is proposed, approved with a proof made from the host's local
    // approval key (which the cell creates at start), adopted with the one-use ticket and listed;
    // the ticket does not serve twice.
    [Fact]
    public async Task UserMcpServer_IsProposedApprovedAndListed()
    {
        var account = await cell.SignInAsync("Grace");
        var custom = new { transport = "stdio", command = "/bin/cat", args = Array.Empty<string>(), envNames = Array.Empty<string>(), displayName = "Cat", versionLabel = "1" };
        var proposal = (await account.PostAsync("/v1/mcp/servers/propose", new { source = "custom", custom })).Json.GetProperty("proposal");
        var digest = proposal.GetProperty("digest").GetString()!;
        var me = (await account.GetAsync("/v3/auth/native/me")).Json;
        var grant = await LocalApprovalProof.GrantAsync(cell.Home, account.AccountId, me.GetProperty("principalId").GetString()!,
            RegisteredApplications.Resolve("dramenex-code").Id, digest);

        var approved = await account.PostAsync("/v1/mcp/approvals", new { proposalDigest = digest, expiresAt = grant.ExpiresAt, nonce = grant.Nonce, proof = grant.Proof });
        Assert.Equal(HttpStatusCode.OK, approved.Status);
        var ticket = approved.Json.GetProperty("ticket").GetProperty("ticketId").GetString();
        object Adopt(string name) => new { source = "custom", custom, proposalDigest = digest, serverName = name, env = new { }, approvalTicket = ticket, confirmation = proposal.GetProperty("confirmation").GetString() };
        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync("/v1/mcp/servers", Adopt("cat"))).Status);

        Assert.Equal("cat", (await account.GetAsync("/v1/mcp/servers")).Json.EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await account.PostAsync("/v1/mcp/servers", Adopt("cat2"))).Status);
    }
}
