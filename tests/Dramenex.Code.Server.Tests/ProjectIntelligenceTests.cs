using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Code.Server;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>Project intelligence records written and read through ProjectIntelligenceStore on a SQLite cell database.</summary>
public sealed class ProjectIntelligenceTests : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _home = Path.Combine(Path.GetTempPath(), "pi-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;
    private readonly ProjectIntelligenceStore _store;
    private readonly AuthorizedAccountContext _actor = new("acct_1", "dev_1", "client", "dev_1", "", 1, 1, 1,
        new HashSet<string> { "projects.read", "projects.manage" });
    private readonly ProjectIntelligenceScope _scope = new("acct_1", "prj_1");

    public ProjectIntelligenceTests()
    {
        var options = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db"), Provider = CellDatabaseProviderKind.Sqlite };
        _services = new ServiceCollection().AddDramenexCellDatabase(options).BuildServiceProvider();
        var contexts = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        using (var db = contexts.CreateDbContext())
        {
            // The schema comes from the model: the migrations still lack columns the model has.
            db.Database.EnsureCreated();
            db.Accounts.Add(new() { Id = "acct_1", DisplayName = "One", CreatedAt = DateTimeOffset.UnixEpoch });
            db.Projects.Add(new() { Id = "prj_1", AccountId = "acct_1", Title = "p", CreatedAt = 1, UpdatedAt = 1 });
            db.SaveChanges();
        }
        _store = new ProjectIntelligenceStore(contexts);
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private JsonElement Decision(long revision, string choice) => JsonSerializer.SerializeToElement(
        new ProjectIntelligenceDecisionRevision("dec_1", revision, revision == 1 ? null : revision - 1, _scope,
            "Which store", choice, [], "Simplest", [], "dev_1", "proposed", []), Json);

    private Task<ProjectIntelligenceWriteResult> Write(long expected, string choice, string key) =>
        _store.WriteAsync(_actor, new("decision", "dec_1", _scope, expected, expected + 1), Decision(expected + 1, choice), key);

    [Fact]
    public async Task DecisionIsWrittenReadBackAndReplayedByKey()
    {
        var written = await Write(0, "sqlite", "key-1");
        var read = await _store.GetAsync(_actor, "prj_1", "decision", "dec_1");
        var replayed = await Write(0, "sqlite", "key-1");

        Assert.Equal((true, "accepted", 1L), (written.Ok, written.Code, written.Revision));
        Assert.Equal("sqlite", read!.Payload.GetProperty("choice").GetString());
        Assert.Equal((true, true, 1L), (replayed.Ok, replayed.Replayed, replayed.Record!.Revision));
    }

    [Fact]
    public async Task StaleRevisionReusedKeyAndInvalidPayloadAreRefused()
    {
        await Write(0, "sqlite", "key-1");

        var stale = await Write(0, "postgres", "key-2");
        var reused = await Write(1, "postgres", "key-1");
        var invalid = await Write(1, "", "key-3");
        var advanced = await Write(1, "postgres", "key-4");

        Assert.Equal((false, "revision_conflict", 1L), (stale.Ok, stale.Code, stale.Revision));
        Assert.Equal("idempotency_key_reused", reused.Code);
        Assert.Contains(invalid.Issues!, issue => issue.Path == "choice");
        Assert.Equal((true, 2L), (advanced.Ok, advanced.Revision));
        var read = await _store.GetAsync(_actor, "prj_1", "decision", "dec_1");
        Assert.Equal("postgres", read!.Payload.GetProperty("choice").GetString());

        // The activity feed pages both revisions one at a time and refuses a forged cursor.
        var first = (await _store.GetActivityAsync(_actor, "prj_1", 1)).Page!;
        var second = (await _store.GetActivityAsync(_actor, "prj_1", 1, first.NextCursor)).Page!;
        Assert.Equal([1L, 2L], new[] { Assert.Single(first.Items).Revision, Assert.Single(second.Items).Revision }.Order());
        Assert.Null(second.NextCursor);
        Assert.Equal("invalid_cursor", (await _store.GetActivityAsync(_actor, "prj_1", 1, "not a cursor")).Code);
    }

    private Task<ProjectIntelligenceWriteResult> WriteWork(string id, long expected, string status) =>
        _store.WriteAsync(_actor, new("work_item", id, _scope, expected, expected + 1), JsonSerializer.SerializeToElement(
            new ProjectIntelligenceWorkItemRevision(id, expected + 1, expected == 0 ? null : expected, _scope, "Task " + id, "task",
                status, "manual", null!, [], ExecutionStatus: status), Json), $"{id}-{expected}");

    [Fact]
    public async Task WorkbenchPlanLimitsHowManyTasksRunAtOnce()
    {
        var plan = new ProjectIntelligenceWorkbenchPlanRevision("workbench", 1, null, _scope, [],
            new ProjectIntelligenceWorkbenchStrategy("single", 1, 1), new ProjectIntelligenceWorkbenchVersions(), [], null, 1.5M, null);
        var planWritten = await _store.WriteAsync(_actor, new("workbench_plan", "workbench", _scope, 0, 1),
            JsonSerializer.SerializeToElement(plan, Json), "plan-1");
        await WriteWork("w1", 0, "proposed");
        await WriteWork("w2", 0, "proposed");

        var first = await WriteWork("w1", 1, "running");
        var second = await WriteWork("w2", 1, "running");

        Assert.True(planWritten.Ok, planWritten.Issues?.FirstOrDefault()?.Code ?? planWritten.Code);
        Assert.True(first.Ok, first.Issues?.FirstOrDefault()?.Code ?? first.Code);
        Assert.Equal("workbench_parallel_limit", Assert.Single(second.Issues!).Code);
    }

    [Fact]
    public async Task TurningEveryAutomationSwitchOffPausesRunningWork()
    {
        await WriteWork("w1", 0, "running");
        var plan = new ProjectIntelligenceWorkbenchPlanRevision("workbench", 1, null, _scope, [],
            new ProjectIntelligenceWorkbenchStrategy("single", 1, 1, false), new ProjectIntelligenceWorkbenchVersions(), [], null, 1.5M, null,
            RepositoryMode: "manual", AggressivenessMode: "off");

        var written = await _store.WriteAsync(_actor, new("workbench_plan", "workbench", _scope, 0, 1), JsonSerializer.SerializeToElement(plan, Json), "plan-off");
        var work = await _store.GetAsync(_actor, "prj_1", "work_item", "w1");

        Assert.True(written.Ok, written.Code);
        Assert.Equal((2L, "paused"), (work!.Revision, work.Payload.GetProperty("executionStatus").GetString()));
    }

    [Fact]
    public async Task ProgressAndCurrentContextShowTheSelectedWork()
    {
        await WriteWork("w1", 0, "proposed");

        var progress = await _store.GetProgressAsync(_actor, "prj_1", default);
        var context = await _store.GetCurrentContextAsync(_actor, "prj_1", null, default, selectedWorkItemId: "w1");
        var missing = await _store.GetCurrentContextAsync(_actor, "prj_1", null, default, selectedWorkItemId: "w9");

        Assert.True(progress.Ok, progress.Code);
        Assert.Equal("w1", Assert.Single(progress.Snapshot!.WorkItems).Id);
        Assert.True(context.Ok, context.Code);
        Assert.Equal(("w1", "proposed"), (context.Snapshot!.SelectedWorkItem!.WorkItemId, context.Snapshot.SelectedWorkItem.ExecutionStatus));
        Assert.Equal("selected_work_item_not_found", missing.Snapshot!.SelectedWorkItemUnavailable);
    }
}

/// <summary>
/// The Workbench queue dispatcher on a SQLite cell database, launching through the real session
/// launcher (recorded on the way) with the services the cell host registers for it.
/// </summary>
public sealed class WorkbenchQueueDispatcherTests : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _home = Directory.CreateTempSubdirectory("dramenex-p012-").FullName;
    private readonly ServiceProvider _services;
    private readonly DeviceAuthService _auth;
    private readonly DeviceAuthDatabase _database;

    public WorkbenchQueueDispatcherTests()
    {
        var cell = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db") };
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var signingKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey());
        var services = new ServiceCollection().AddDramenexCellDatabase(cell).AddLogging()
            .AddDramenexDeviceAuth(auth => auth.JwtSigningKeyPkcs8 = signingKey);
        services.AddSignalR();
        services.AddSingleton(new WorkflowRuntimeOptions(_home));
        services.AddSingleton(new InstalledLlmProviderRegistry(_home, false));
        services.AddSingleton(sp => new BundledLocalDataStore(sp.GetRequiredService<CellSnapshotStore>(), _home, sp.GetRequiredService<InstalledLlmProviderRegistry>()));
        foreach (var type in new[] { typeof(ManagedCliProxyAccountService), typeof(ProviderCredentialLeaseService), typeof(ProjectIntelligenceStore),
            typeof(ProjectIntelligenceReadGrantService), typeof(ProjectIntelligenceSessionExecutionGrantService), typeof(CellCoordinationStore),
            typeof(ExecutionEnvironmentStore), typeof(ControlEventPublisher) })
            services.AddSingleton(type);
        _services = services.BuildServiceProvider();
        using (var db = Contexts.CreateDbContext()) db.Database.EnsureCreated();
        _database = _services.GetRequiredService<DeviceAuthDatabase>();
        _auth = _services.GetRequiredService<DeviceAuthService>();
    }

    private IDbContextFactory<CellDbContext> Contexts => _services.GetRequiredService<IDbContextFactory<CellDbContext>>();

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    private sealed class RecordingLauncher(IWorkbenchQueueSessionLauncher launcher) : IWorkbenchQueueSessionLauncher
    {
        public List<WorkbenchQueueLaunchRequest> Requests { get; } = [];
        public Task<WorkbenchQueueLaunchResult> LaunchAsync(WorkbenchQueueLaunchRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return launcher.LaunchAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task RunningQueueLaunchesItsFirstRunnableItemAndAFailedLaunchPausesIt()
    {
        var created = await _auth.CreateAccountAsync(Dramenex.Code.Server.Tests.ExecutionTests.SignedCreate(
            Sodium.PublicKeyAuth.GenerateKeyPair(), Sodium.PublicKeyAuth.GenerateKeyPair()));
        var claims = _auth.ValidateBearer(created.AccessToken);
        using (var db = Contexts.CreateDbContext())
        {
            db.Projects.Add(new() { Id = "prj_1", AccountId = claims.AccountId, Title = "p", CreatedAt = 1, UpdatedAt = 1, ProjectIntelligenceEnabled = true });
            db.ExecutionEnvironments.Add(new() { Id = "env_1", AccountId = claims.AccountId, Name = "box", Kind = "browser", CreatedAt = 1, UpdatedAt = 1 });
            db.Workspaces.Add(new() { Id = "wsp_1", AccountId = claims.AccountId, ProjectId = "prj_1", ExecutionEnvironmentId = "env_1", Cwd = "/work", Title = "w", State = "ready", CreatedAt = 1, UpdatedAt = 1 });
            db.SaveChanges();
        }
        var actor = new AccountAuthorizationPolicy().Create(claims);
        var scope = new ProjectIntelligenceScope(claims.AccountId, "prj_1");
        var store = _services.GetRequiredService<ProjectIntelligenceStore>();
        foreach (var (id, status) in new[] { ("w1", "achieved"), ("w2", "proposed") })
            Assert.True((await store.WriteAsync(actor, new("work_item", id, scope, 0, 1), JsonSerializer.SerializeToElement(
                new ProjectIntelligenceWorkItemRevision(id, 1, null, scope, "Task " + id, "task", status, "manual", null!, [], ExecutionStatus: status), Json), id)).Ok);
        var plan = new ProjectIntelligenceWorkbenchPlanRevision("workbench", 1, null, scope,
            [new("work_item", "w1"), new("work_item", "w2")], new ProjectIntelligenceWorkbenchStrategy(), new ProjectIntelligenceWorkbenchVersions(), [], null, 1M, null);
        Assert.True((await store.WriteAsync(actor, new("workbench_plan", "workbench", scope, 0, 1), JsonSerializer.SerializeToElement(plan, Json), "plan")).Ok);
        var data = _services.GetRequiredService<BundledLocalDataStore>();
        var queue = data.SetWorkbenchQueue(claims, "prj_1", "wsp_1", 0, running: true);
        var launcher = new RecordingLauncher(new WorkbenchQueueSessionLauncher(_services));
        var dispatcher = new WorkbenchQueueDispatcher(data, store, launcher, _database,
            new ApplicationAuthorizationService(new AccountAuthorizationPolicy()), Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkbenchQueueDispatcher>.Instance);

        await dispatcher.DispatchAsync(Assert.Single(data.ListRunningWorkbenchQueues()), default);

        var request = Assert.Single(launcher.Requests);
        Assert.Equal(("w2", 1L, queue.Revision, "wsp_1"), (request.WorkItemId, request.WorkItemRevision, request.QueueRevision, request.WorkspaceId));
        var paused = data.GetWorkbenchQueue(claims.AccountId, "prj_1")!;
        // The start refuses the workspace's environment, which no daemon backs; the queue pauses on that code.
        Assert.Equal(("paused", "daemon_backed_environment_required"), (paused.Status, paused.LastError));
        Assert.Empty(data.ListRunningWorkbenchQueues());
    }
}

/// <summary>Project processes from the started cell, on a session of Ada's linked machine.</summary>
public sealed class ProjectProcessCellTests(ProjectProcessCellTests.Cell cell) : IClassFixture<ProjectProcessCellTests.Cell>
{
    public sealed class Cell() : LinkedCell();

    [Fact]
    public async Task ProcessIsListedAsAnOptionStartedAndListedForItsAccountOnly()
    {
        var repo = Directory.CreateTempSubdirectory("dramenex-pi-").FullName;
        var session = await cell.AddSessionAsync(repo);
        var integration = (await cell.Ada.PostAsync("/v1/integrations", new { provider = "openai", label = "work", authMethodId = "api-key", tokenPayload = "{\"apiKey\":\"sk-test\"}" })).Json;
        var options = (await cell.Ada.GetAsync($"/v1/projects/{session.ProjectId}/intelligence/process-options")).Json;
        Assert.Contains(options.GetProperty("options").EnumerateArray(), option => option.GetProperty("id").GetString() == "onboarding");
        var provider = Assert.Single(options.GetProperty("providers").EnumerateArray());

        var started = await cell.Ada.PostAsync($"/v1/projects/{session.ProjectId}/intelligence/processes", new
        {
            mode = "onboarding", sessionId = session.SessionId, operationId = "op-1",
            providerAccountId = integration.GetProperty("id").GetString(), model = provider.GetProperty("defaultModel").GetString() ?? "gpt-5",
        });
        Assert.True(started.Status == System.Net.HttpStatusCode.OK, started.ToString());
        var listed = (await cell.Ada.GetAsync($"/v1/projects/{session.ProjectId}/intelligence/processes")).Json;
        Assert.Equal(started.Json.GetProperty("id").GetString(), listed.GetProperty("currentProcess").GetProperty("runId").GetString());
        Assert.Equal("onboarding", listed.GetProperty("currentProcess").GetProperty("mode").GetString());
        Assert.NotEqual(System.Net.HttpStatusCode.OK, (await cell.Bob.GetAsync($"/v1/projects/{session.ProjectId}/intelligence/processes")).Status);
    }
}
