using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Crypto;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sodium;
using Xunit;

namespace Dramenex.Code.Server.Tests;

/// <summary>
/// Machine execution authorization through MachineExecutionGrantAuthorizer (as the machine file and
/// terminal routes call it) on a real SQLite cell database: a client's session on a paired machine.
/// </summary>
public sealed partial class ExecutionTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("dramenex-x012-").FullName;
    readonly ServiceProvider _services;
    readonly JwtAccessTokenService _jwt;
    readonly DeviceAuthService _auth;
    readonly DeviceAuthDatabase _database;
    string? _machineToken;
    string? _clientToken;

    public ExecutionTests()
    {
        var cell = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db") };
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var options = Options.Create(new DeviceAuthOptions { JwtSigningKeyPkcs8 = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
        _services = new ServiceCollection().AddDramenexCellDatabase(cell).BuildServiceProvider();
        using (var db = Contexts.CreateDbContext()) db.Database.EnsureCreated();
        _database = new DeviceAuthDatabase(Contexts);
        _jwt = new JwtAccessTokenService(options);
        _auth = new DeviceAuthService(new DeviceSignatureVerifier(options), _jwt, _database, new DpopProofService(_database), options);
    }

    IDbContextFactory<CellDbContext> Contexts => _services.GetRequiredService<IDbContextFactory<CellDbContext>>();

    public void Dispose()
    {
        _services.Dispose();
        _jwt.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task FileReadIsAuthorizedForTheSessionWorkspaceWithAOneUseGrant()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var authorizer = new MachineExecutionGrantAuthorizer(_database, new ExecutionGrantService(_database));

        var authorization = await authorizer.AuthorizeAsync(client, machineId, "ses_1", "files.read", ["src/app.cs"], CancellationToken.None);

        Assert.Equal(("ses_1", "wsp_1", "env_1"), (authorization.Grant.SessionId, authorization.Grant.WorkspaceId, authorization.Grant.ExecutionEnvironmentId));
        Assert.Equal(["/work/src/app.cs"], authorization.ResolvedPaths);
        using var db = Contexts.CreateDbContext();
        Assert.NotNull(db.ExecutionGrants.Single().RevokedAt);
    }

    [Theory]
    [InlineData("files.read", "../etc/passwd", "root_not_allowed")]
    [InlineData("files.write", "notes.md", "stale_writer_fence")]
    public async Task OperationOutsideItsRulesIsRefusedBeforeAnyGrant(string operation, string path, string code)
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var authorizer = new MachineExecutionGrantAuthorizer(_database, new ExecutionGrantService(_database));

        var refused = await Assert.ThrowsAsync<ExecutionGrantException>(() =>
            authorizer.AuthorizeAsync(client, machineId, "ses_1", operation, [path], CancellationToken.None));

        Assert.Equal(code, refused.Code);
        using var db = Contexts.CreateDbContext();
        Assert.Empty(db.ExecutionGrants);
    }

    [Fact]
    public async Task SandboxLifecycleFollowsTheMachinesReportsUnderTheOperationTaskFence()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var store = new ExecutionEnvironmentStore(Contexts, Events());

        var created = await store.CreateSandboxAsync(client.AccountId, new CreateExecutionEnvironmentRequest(machineId, null, null, null), CancellationToken.None);
        Assert.Equal(("provisioning", "Default sandbox", "podman-gvisor"), (created.LifecycleState, created.Name, created.Backend));
        var unfenced = await Assert.ThrowsAsync<InvalidOperationException>(() => store.ApplyDaemonStateAsync(
            client.AccountId, machineId, created.Id, "running", "healthy", null, "/data/" + created.Id, null, null, null, null, CancellationToken.None));
        Assert.Equal("stale_environment_operation_report", unfenced.Message);
        var running = await store.ApplyDaemonStateAsync(
            client.AccountId, machineId, created.Id, "running", "healthy", null, "/data/" + created.Id, null, null, null, created.OperationTaskId, CancellationToken.None);
        Assert.Equal(("running", null), (running.LifecycleState, running.OperationTaskId));

        var stop = await store.BeginLifecycleActionAsync(client.AccountId, created.Id, "stop", false, CancellationToken.None);
        Assert.Equal(("stopping", null), (stop.Environment.LifecycleState, stop.BlockedReason));
        using (var db = Contexts.CreateDbContext())
            Assert.Equal("execution-environment.stop", db.Tasks.Single(task => task.Id == stop.Environment.OperationTaskId).Type);
        var busy = await Assert.ThrowsAsync<InvalidOperationException>(() => store.BeginLifecycleActionAsync(client.AccountId, created.Id, "start", false, CancellationToken.None));
        Assert.Equal("invalid_environment_lifecycle_transition", busy.Message);

        // A new default sandbox without a name, while "Default sandbox" is taken, gets a numbered name.
        var second = await store.CreateSandboxAsync(client.AccountId, new CreateExecutionEnvironmentRequest(machineId, null, true, null), CancellationToken.None);
        Assert.Equal(("Sandbox 2", true), (second.Name, second.IsDefault));
    }

    [Fact]
    public async Task MachineResolvesToItsHostTargetWhoseSessionCancelsAQueuedExecution()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var environments = new ExecutionEnvironmentStore(Contexts, Events());
        var executions = new DurableExecutionStore(Contexts);
        var targets = new ExecutionTargetRegistry(
            [new HostExecutionTargetProvider(environments, executions), new SandboxExecutionTargetProvider(environments, executions), new BrowserExecutionTargetProvider(environments, executions)],
            environments);

        var target = await targets.ResolveAsync(client.AccountId, machineId, ExecutionTargetCapabilities.Filesystem);
        Assert.Equal(("env_1", "host", "daemon-control"), (target.TargetId, target.Kind, target.TransportProtocol));
        var submit = new DurableExecutionSubmit(client.AccountId, machineId, target.TargetId, "op-1", "ls", ".", 1000, "ses_1", "prn_1");
        var submitted = await executions.SubmitAsync(submit, CancellationToken.None);
        Assert.Equal(submitted.Id, (await executions.SubmitAsync(submit, CancellationToken.None)).Id);
        await Assert.ThrowsAsync<DurableExecutionConflictException>(() => executions.SubmitAsync(submit with { Command = "rm -rf ." }, CancellationToken.None));

        await using (var session = await targets.OpenSessionAsync(target, ExecutionTargetCapabilities.Process))
        {
            await session.CancelAsync(submitted.Id);
            Assert.True((await session.ReadOutputAsync(submitted.Id)).Terminal);
        }
        Assert.Equal("cancelled", (await executions.GetAsync(client.AccountId, submitted.Id))!.State);
    }

    [Fact]
    public async Task NativeMachineStoreClaimsStartsAndCompletesOnlyTheAuthorizedIdentityOfACellExecution()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var executions = new DurableExecutionStore(Contexts);
        var submitted = await executions.SubmitAsync(new DurableExecutionSubmit(client.AccountId, machineId, "env_1", "op-1", "ls", ".", 1000, "ses_1", "prn_1"), CancellationToken.None);
        var store = new DurableNativeExecutionStoreAdapter(executions, null!, new FenceAuthority("fence-ok"), null, null, null, null!, null);
        var identity = new Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionIdentity(client.AccountId, machineId, "env_1", "run_1", "att_1", "op-1", submitted.Id, "fence-ok");

        Assert.False(store.AdmissionEnforced);
        Assert.Null(await store.GetAsync(identity with { Fence = "fence-old" }, CancellationToken.None));
        Assert.Null(await store.ClaimAsync(identity with { MachineId = "mch_other" }, TimeSpan.FromMinutes(1), CancellationToken.None));
        var claim = await store.ClaimAsync(identity, TimeSpan.FromMinutes(1), CancellationToken.None);
        Assert.Equal("dispatched", claim.Record.State);
        Assert.Null(await store.ClaimAsync(identity, TimeSpan.FromMinutes(1), CancellationToken.None));
        Assert.False(await store.MarkStartIntentAsync(identity, "clm_other", CancellationToken.None));
        Assert.True(await store.MarkStartIntentAsync(identity, claim.ClaimId, CancellationToken.None));
        var record = await store.GetAsync(identity, CancellationToken.None);
        Assert.Equal(("running", claim.ClaimId), (record.State, record.ClaimId));
        Assert.True(await store.AppendOutputAsync(identity, claim.ClaimId, "stdout", "hi", false, CancellationToken.None));
        Assert.False(await store.AppendOutputAsync(identity, "clm_2", "stdout", "no", false, CancellationToken.None));
        var completed = await store.CompleteAsync(identity, claim.ClaimId, "succeeded", 0, null, CancellationToken.None);
        Assert.Equal(("succeeded", (int?)0, (string?)null), (completed.State, completed.ExitCode, completed.ClaimId));
        var page = await store.ReadOutputAsync(identity, 0, CancellationToken.None);
        Assert.Equal(["hi"], page.Chunks.Select(chunk => chunk.Text));
        Assert.True(page.Complete);
    }

    sealed class FenceAuthority(string fence) : Dramenex.Daemon.Sessions.Isolation.IDurableNativeExecutionAuthority
    {
        public ValueTask<bool> IsAuthorizedAsync(Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionIdentity identity, Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionOperation operation, CancellationToken cancellationToken)
            => ValueTask.FromResult(identity.Fence == fence);

        public ValueTask<bool> IsProcessAuthorizedAsync(Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionIdentity identity, Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionProcessDescriptor process, Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionOperation operation, CancellationToken cancellationToken)
            => ValueTask.FromResult(false);
    }

    [Fact]
    public async Task LeaseServiceMarksARunningExecutionWhoseClaimExpiredAsTransportLost()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var executions = new DurableExecutionStore(Contexts);
        var submitted = await executions.SubmitAsync(new DurableExecutionSubmit(client.AccountId, machineId, "env_1", "op-1", "ls", ".", 1000, "ses_1", "prn_1"), CancellationToken.None);
        using (var db = Contexts.CreateDbContext())
        {
            var row = db.CommandExecutions.Single();
            (row.State, row.ClaimId, row.ClaimLeaseExpiresAt) = ("running", "clm_1", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1);
            db.SaveChanges();
        }
        var leases = new DurableExecutionLeaseService(Contexts, executions, Microsoft.Extensions.Logging.Abstractions.NullLogger<DurableExecutionLeaseService>.Instance);

        Assert.Equal(1, await leases.ReconcileOnceAsync(CancellationToken.None));
        var lost = await executions.GetAsync(client.AccountId, submitted.Id);
        Assert.Equal(("transport_lost", "outcome_unknown_worker_lost", null), (lost!.State, lost.ErrorCode, lost.ClaimId));
        Assert.Equal(0, await leases.ReconcileOnceAsync(CancellationToken.None));
    }

    [Fact]
    public async Task FoundationResultAuthoritySealsADurableProducersResultOnce()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var executions = new DurableExecutionStore(Contexts);
        var submitted = await executions.SubmitAsync(new DurableExecutionSubmit(client.AccountId, machineId, "env_1", "op_1", "dotnet build", ".", 1000, "ses_1", "prn_1",
            ExecutionId: $"exec_{Guid.NewGuid():N}", ExecutionProfile: "durable-v1"), CancellationToken.None);
        var digest = "sha256:" + new string('a', 64);
        var identity = new Dramenex.Contracts.ExecutionWorkIdentity
        {
            ContractVersion = "dramenex.execution.v1", AccountId = client.AccountId, WorkId = "work_1", SourceClosureDigest = digest,
            RecipeId = "build", RecipeVersion = "1", RecipeDigest = digest, GraphInterfaceId = "graph", GraphInterfaceVersion = "1",
            GraphInterfaceDigest = digest, ParameterDigest = digest, EnvironmentDigest = digest, WorkerTargetId = "env_1", WorkerMachineId = machineId,
            ToolchainId = "dotnet", ToolchainDigest = digest, JobId = "job_1", StageId = "stage_1", AttemptId = "att_1", AttemptNumber = 1,
            RunId = "run_1", NodeId = "node_1", OperationKey = "op_1", ResultId = "res_1"
        };
        using (var db = Contexts.CreateDbContext())
        {
            // The work binding as the native work-plan store persists it, and the producer finished.
            var row = db.CommandExecutions.Single(item => item.Id == submitted.Id);
            (row.WorkIdentityJson, row.InvocationDigest, row.SourceTrust, row.ExecutionResultId) =
                (System.Text.Json.JsonSerializer.Serialize(identity), digest, "trusted", "res_1");
            (row.State, row.ExitCode, row.StartedAt, row.FinishedAt) = ("succeeded", 0, row.CreatedAt, row.CreatedAt);
            db.SaveChanges();
        }
        var results = new ExecutionFoundationResultAuthority(Contexts, new NoPreflight(),
            new WorkflowVNextCodeArtifactStore(Path.Combine(_home, "results")), "dramenex-execution-results-v1");
        var seal = new Dramenex.Contracts.Execution.ExecutionResultSealRequest(identity, "succeeded", 0, SealedAtUnixMilliseconds: 1000);

        var receipt = await results.ResultStore.SealAsync(seal);

        Assert.Equal(receipt, await results.ResultStore.SealAsync(seal));
        var conflict = await Assert.ThrowsAsync<ArgumentException>(() => results.ResultStore.SealAsync(seal with { SealedAtUnixMilliseconds = 2000 }));
        Assert.Equal("result_receipt_conflict", conflict.ParamName);
        Assert.Equal(receipt, (await results.WorkAuthority.ResolveAsync(client.AccountId, "res_1"))!.Receipt);
    }

    sealed class NoPreflight : IExecutionWorkPreflightAuthority
    {
        public Task<CanonicalExecutionWorkPreflight?> ResolveAsync(DurableExecutionCommandFacts command, CancellationToken cancellationToken = default) =>
            Task.FromResult<CanonicalExecutionWorkPreflight?>(null);
    }

    // The daemon's worker report through the route CellWebHost maps: refused without the daemon
    // bearer, stored with it, and read back by the admission side as a current snapshot.
    [Fact]
    public async Task WorkerReportIsStoredOnlyWithTheMachinesDaemonBearer()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton(_auth).AddSingleton(Contexts).AddSingleton<ExecutionEnvironmentWorkerReportStore>();
        await using var app = builder.Build();
        ExecutionEnvironmentWorkerReportEndpoints.MapRoutes(app);
        await app.StartAsync();
        var http = app.GetTestClient();
        HttpRequestMessage Report(string? token)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/v1/execution-environments/daemon/env_1/worker-report")
            {
                Content = System.Net.Http.Json.JsonContent.Create(new
                {
                    operatingSystem = "linux", architecture = "x64", toolchainDigest = "sha256:" + new string('a', 64),
                    capabilities = new[] { "git" }, healthStatus = "healthy", enabled = true, draining = false, workerSlotCapacity = 2,
                }),
            };
            if (token is not null) request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + token);
            return request;
        }

        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.SendAsync(Report(null))).StatusCode);
        var reports = app.Services.GetRequiredService<ExecutionEnvironmentWorkerReportStore>();
        Assert.Null(await reports.GetCurrentAsync(client.AccountId, machineId, "env_1", CancellationToken.None));
        Assert.Equal(System.Net.HttpStatusCode.OK, (await http.SendAsync(Report(_machineToken))).StatusCode);

        var snapshot = await reports.GetCurrentAsync(client.AccountId, machineId, "env_1", CancellationToken.None);
        Assert.Equal(("linux", 2, ExecutionWorkerConnectivity.Connected), (snapshot!.OperatingSystem, snapshot.WorkerSlotCapacity, snapshot.Connectivity));
    }

    // Through the cell's routes: stopping and starting a sandbox answer 202 with the operation's
    // task, which the background-task routes list; a cancellable task is cancelled, and once its
    // producer reports it cancelled it is cleared; an active task is not deleted.
    [Fact]
    public async Task EnvironmentLifecycleAnswers202WithItsTaskAndBackgroundTasksAreListedCancelledAndCleared()
    {
        var (client, machineId) = await ClientWithSessionOnPairedMachineAsync();
        var clientToken = _clientToken!;
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton(_auth).AddSingleton(Contexts).AddSingleton(Events()).AddSingleton<ExecutionEnvironmentStore>().AddSingleton<BackgroundTaskStore>();
        await using var app = builder.Build();
        ExecutionEnvironmentEndpoints.MapRoutes(app);
        BackgroundTaskEndpoints.MapRoutes(app);
        await app.StartAsync();
        var http = app.GetTestClient();
        async Task<System.Text.Json.JsonElement> Send(HttpMethod method, string path, object? body = null, string? token = null, int status = 200)
        {
            using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : System.Net.Http.Json.JsonContent.Create(body) };
            request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + (token ?? clientToken));
            using var response = await http.SendAsync(request);
            Assert.Equal(status, (int)response.StatusCode);
            return System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        }

        var stop = await Send(HttpMethod.Post, "/v1/execution-environments/env_1/stop", new { }, status: 202);
        var stopTask = stop.GetProperty("taskId").GetString()!;
        Assert.Equal(("stopping", stopTask), (stop.GetProperty("environment").GetProperty("lifecycleState").GetString(), stop.GetProperty("environment").GetProperty("operationTaskId").GetString()));
        await app.Services.GetRequiredService<ExecutionEnvironmentStore>().ApplyDaemonStateAsync(client.AccountId, machineId, "env_1", "stopped", "healthy", null, "/data/env_1", null, null, null, stopTask, CancellationToken.None);
        var start = await Send(HttpMethod.Post, "/v1/execution-environments/env_1/start", new { }, status: 202);
        Assert.Equal("starting", start.GetProperty("environment").GetProperty("lifecycleState").GetString());

        var tasks = app.Services.GetRequiredService<BackgroundTaskStore>();
        await tasks.UpsertAsync(client.AccountId, new BackgroundTaskSnapshot("task_dl", "download", null, null, null, null, null, null, "running", "Download", null, null, null, null, null, true, null, null, 1, 1, 1, null, 1), "server");
        var listed = await Send(HttpMethod.Get, "/v1/background-tasks");
        Assert.Equal(new[] { "task_dl", start.GetProperty("taskId").GetString()!, stopTask }.Order(), listed.GetProperty("tasks").EnumerateArray().Select(task => task.GetProperty("id").GetString()!).Order());
        Assert.False((await Send(HttpMethod.Post, "/v1/background-tasks/cancel", new { taskId = stopTask })).GetProperty("ok").GetBoolean());
        Assert.True((await Send(HttpMethod.Post, "/v1/background-tasks/cancel", new { taskId = "task_dl" })).GetProperty("ok").GetBoolean());
        await Send(HttpMethod.Delete, "/v1/background-tasks/task_dl", status: 409);
        var cancelling = (await tasks.FindAsync(client.AccountId, "task_dl"))!;
        await tasks.UpsertAsync(client.AccountId, cancelling with { State = "cancelled", FinishedAt = 2, ProducerVersion = cancelling.ProducerVersion + 1 }, "server");
        Assert.Equal(["task_dl"], (await Send(HttpMethod.Post, "/v1/background-tasks/clear")).GetProperty("cleared").EnumerateArray().Select(id => id.GetString()));
        await Send(HttpMethod.Get, "/v1/background-tasks/task_dl", status: 404);

        // A lifecycle action posted without a body is taken without force.
        await app.Services.GetRequiredService<ExecutionEnvironmentStore>().ApplyDaemonStateAsync(client.AccountId, machineId, "env_1", "running", "healthy", null, "/data/env_1", null, null, null, start.GetProperty("taskId").GetString(), CancellationToken.None);
        await Send(HttpMethod.Post, "/v1/execution-environments/env_1/stop", status: 202);
    }

    // Through the routes: the machine's report of a failed start fails only the start's task; the
    // finished stop task keeps its outcome.
    [Fact]
    public async Task DaemonStateReportFinishesOnlyTheTaskItNames()
    {
        var (client, _) = await ClientWithSessionOnPairedMachineAsync();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton(_auth).AddSingleton(Contexts).AddSingleton(Events()).AddSingleton<ExecutionEnvironmentStore>().AddSingleton<BackgroundTaskStore>();
        await using var app = builder.Build();
        ExecutionEnvironmentEndpoints.MapRoutes(app);
        await app.StartAsync();
        var http = app.GetTestClient();
        async Task<string?> Post(string path, object body, string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = System.Net.Http.Json.JsonContent.Create(body) };
            request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + token);
            using var response = await http.SendAsync(request);
            var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.True(response.IsSuccessStatusCode, json.ToString());
            return json.TryGetProperty("taskId", out var taskId) ? taskId.GetString() : null;
        }

        var stopTask = await Post("/v1/execution-environments/env_1/stop", new { }, _clientToken!);
        await Post("/v1/execution-environments/daemon/env_1/state", new { lifecycleState = "stopped", healthStatus = "healthy", persistentRoot = "/data/env_1", operationTaskId = stopTask }, _machineToken!);
        var startTask = await Post("/v1/execution-environments/env_1/start", new { }, _clientToken!);
        await Post("/v1/execution-environments/daemon/env_1/state", new { lifecycleState = "failed", healthStatus = "unhealthy", persistentRoot = "/data/env_1", operationTaskId = startTask }, _machineToken!);

        var tasks = app.Services.GetRequiredService<BackgroundTaskStore>();
        Assert.Equal(("succeeded", "failed"), ((await tasks.FindAsync(client.AccountId, stopTask!))!.State, (await tasks.FindAsync(client.AccountId, startTask!))!.State));
    }

    // A client issues a session execution grant for its session on the paired machine; the machine
    // writes the session's todos and a decision with it, and without it both are refused.
    [Fact]
    public async Task SessionExecutionGrantLetsTheMachineWriteTodosAndADecision()
    {
        var (client, _) = await ClientWithSessionOnPairedMachineAsync();
        using (var db = Contexts.CreateDbContext())
        {
            db.Projects.Single().ProjectIntelligenceEnabled = true;
            db.Sessions.Single().Active = true;
            db.SessionMessages.Add(new() { Id = "msg_1", AccountId = client.AccountId, SessionId = "ses_1", ContentCiphertext = "c2VhbGVk", ContentType = "text", CreatedAt = 5, UpdatedAt = 5 });
            db.SaveChanges();
        }
        var services = new ServiceCollection().AddSingleton(Contexts).AddSingleton(_database).AddSingleton(new AccountAuthorizationPolicy())
            .AddSingleton<ApplicationAuthorizationService>().AddSingleton<ProjectIntelligenceStore>().AddSingleton<ProjectIntelligenceReadGrantService>()
            .AddSingleton<ProjectIntelligenceSessionExecutionGrantService>().BuildServiceProvider();
        var grants = services.GetRequiredService<ProjectIntelligenceSessionExecutionGrantService>();
        var machine = _auth.ValidateBearer("DPoP " + _machineToken);

        var scope = new Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceScope(client.AccountId, "prj_1");
        Assert.True((await services.GetRequiredService<ProjectIntelligenceStore>().WriteAsync(client, new("work_item", "w1", scope, 0, 1), System.Text.Json.JsonSerializer.SerializeToElement(
            new Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceWorkItemRevision("w1", 1, null, scope, "Store", "task", "running", "manual", null!, [], ExecutionStatus: "running", OwnerSessionId: "ses_1"), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)), "w1")).Ok);
        var issued = await grants.IssueAsync(client, "prj_1", new IssueProjectIntelligenceSessionExecutionGrantRequest("wsp_1", "ses_1", "env_1"), CancellationToken.None);
        using (var db = Contexts.CreateDbContext())
            Assert.Equal("client", db.ProjectIntelligenceSessionExecutionGrants.Single(grant => grant.Id == issued.GrantId).ClientPrincipalKind);
        var todos = new ProjectIntelligenceTodoSnapshotRequest("plan_1", "guided", [new("t1", "Write the test", "in_progress")]);
        Assert.True((await grants.PersistTodoSnapshotAsync(machine, issued.GrantToken, "ses_1", todos, CancellationToken.None)).Ok);
        // A decision is captured against the session's work item, under a grant that supersedes the first.
        var selected = await grants.IssueAsync(client, "prj_1", new IssueProjectIntelligenceSessionExecutionGrantRequest("wsp_1", "ses_1", "env_1", "w1", issued.GrantId), CancellationToken.None);
        var decisions = new ProjectIntelligenceDecisionCaptureService(Contexts, services.GetRequiredService<ProjectIntelligenceStore>(), grants);
        var decision = await decisions.RecordAsync(machine, selected.GrantToken, "ses_1", new("msg_1", "call_1", "Use SQLite", "The cell keeps one file."), CancellationToken.None);
        Assert.Equal("accepted", decision.Code);

        await Assert.ThrowsAsync<ProjectIntelligenceSessionExecutionGrantException>(() => grants.PersistTodoSnapshotAsync(machine, "", "ses_1", todos, CancellationToken.None));
        Assert.NotEqual("accepted", (await decisions.RecordAsync(machine, "", "ses_1", new("msg_2", "call_2", "Use files", "No."), CancellationToken.None)).Code);
    }

    static ControlEventPublisher Events() =>
        new(new ServiceCollection().AddLogging().AddSignalR().Services.BuildServiceProvider()
            .GetRequiredService<Microsoft.AspNetCore.SignalR.IHubContext<ControlHub>>());

    async Task<(AuthorizedAccountContext Client, string MachineId)> ClientWithSessionOnPairedMachineAsync()
    {
        var client = await _auth.CreateAccountAsync(SignedCreate(PublicKeyAuth.GenerateKeyPair(), PublicKeyAuth.GenerateKeyPair()));
        var machineKey = PublicKeyAuth.GenerateKeyPair();
        var machines = new MachinePairingService(_database);
        var pairing = await machines.CreateAsync(new CreateMachinePairingRequest(B64(machineKey.PublicKey), B64(PublicKeyBox.GenerateKeyPair().PublicKey), "box", "linux", "/work"));
        var claimed = await machines.ClaimAsync(pairing.PairingId, client.AccountId, client.DeviceId, new ClaimMachinePairingRequest(pairing.ClaimSecret));
        await machines.ApproveAsync(pairing.PairingId, client.AccountId, client.DeviceId, new ApproveMachinePairingRequest(claimed.VerificationCode, B64(new byte[48])));
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var message = DeviceSignature.BuildCanonicalMessage("dramenex-daemon", now, machineKey.PublicKey, dpop.PublicKey);
        var machineSession = await _auth.OpenDeviceSessionAsync(new DeviceSessionRequest(B64(machineKey.PublicKey), now,
            B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), machineKey.PrivateKey)), "dramenex-daemon", "box", DpopPublicKey: B64(dpop.PublicKey)));
        _machineToken = machineSession.AccessToken;
        _clientToken = client.AccessToken;
        using (var db = Contexts.CreateDbContext())
        {
            db.ExecutionEnvironments.Add(new() { Id = "env_1", AccountId = client.AccountId, Name = "box", MachineId = machineSession.MachineId, CreatedAt = 1, UpdatedAt = 1 });
            db.Projects.Add(new() { Id = "prj_1", AccountId = client.AccountId, Title = "p", CreatedAt = 1, UpdatedAt = 1 });
            db.Workspaces.Add(new() { Id = "wsp_1", AccountId = client.AccountId, ProjectId = "prj_1", ExecutionEnvironmentId = "env_1", Cwd = "/work", Title = "w", State = "ready", CreatedAt = 1, UpdatedAt = 1 });
            db.Sessions.Add(new() { Id = "ses_1", AccountId = client.AccountId, ProjectId = "prj_1", WorkspaceId = "wsp_1", ExecutionEnvironmentId = "env_1", Kind = "code", CreatedAt = 1, UpdatedAt = 1, LastActiveAt = 1 });
            db.SaveChanges();
        }
        return (new AccountAuthorizationPolicy().Create(_auth.ValidateBearer(client.AccessToken)), machineSession.MachineId);
    }

    static string B64(byte[] value) => Base64Codec.Encode(value);

    internal static CreateAccountRequest SignedCreate(KeyPair signing, KeyPair dpop)
    {
        var exchange = PublicKeyBox.GenerateKeyPair().PublicKey;
        var recovery = PublicKeyAuth.GenerateKeyPair().PublicKey;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var message = string.Join("\n", "dramenex-auth-v3-native-create-account", "Ada", now.ToString(),
            B64(signing.PublicKey), B64(exchange), "rc-1", B64(recovery), "1", B64(dpop.PublicKey));
        var signature = PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey);
        return new CreateAccountRequest("Ada", B64(signing.PublicKey), B64(exchange), "rc-1", B64(recovery), 1, now,
            B64(signature), "dramenex-code", "laptop", B64(dpop.PublicKey));
    }
}
