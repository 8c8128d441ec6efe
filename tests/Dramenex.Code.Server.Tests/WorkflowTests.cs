using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public sealed partial class WorkflowTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "code-server-workflow-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;
    private readonly WorkflowVNextStore _store;

    public WorkflowTests()
    {
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        };
        Directory.CreateDirectory(_home);
        CellDatabaseBootstrap.Ensure(options);
        _services = new ServiceCollection().AddDramenexCellDatabase(options).AddSingleton<WorkflowVNextStore>().BuildServiceProvider();
        using (var db = _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            // Seeded with SQL: the migrated projects table lags the model's project columns.
            db.Accounts.Add(new CellAccount { Id = "acct_1", DisplayName = "One", CreatedAt = DateTimeOffset.UnixEpoch });
            db.SaveChanges();
            db.Database.ExecuteSql($"INSERT INTO projects (Id, AccountId, Title, CreatedAt, UpdatedAt) VALUES ('proj_1', 'acct_1', 'Project', 1, 1)");
            db.ExecutionEnvironments.Add(new CellExecutionEnvironment { Id = "env_browser", AccountId = "acct_1", Kind = "browser", Name = "Browser", CreatedAt = 1, UpdatedAt = 1 });
            db.Workspaces.Add(new CellWorkspace { Id = "ws_one", AccountId = "acct_1", ProjectId = "proj_1", Title = "Main", Cwd = "~", State = "ready", ExecutionEnvironmentId = "env_browser", CreatedAt = 1, UpdatedAt = 1 });
            db.SaveChanges();
        }
        _store = _services.GetRequiredService<WorkflowVNextStore>();
    }

    public void Dispose()
    {
        _services.Dispose();
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private static JsonObject Graph() => JsonNode.Parse("""
        { "name": "Hello", "executionProfile": "job", "trigger": { "kind": "manual" },
          "nodes": [ { "id": "start", "kind": "log", "message": "ready", "level": "information" } ], "edges": [] }
        """)!.AsObject();

    // A definition is created with its draft, the draft is published as version 1, an instance binds
    // that version, and a queued run of it is listed, all on the migrated cell database.
    [Fact]
    public async Task DefinitionIsPublishedBoundAndRun()
    {
        var ct = CancellationToken.None;
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "hello", "Hello", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "hello-manual", new JsonObject { ["kind"] = "manual" });
        var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);

        Assert.Equal(1, version.VersionNumber);
        Assert.Equal([definition.Id], (await _store.ListDefinitionsAsync("acct_1", "ws_one", ct)).Select(item => item.Id));
        Assert.Equal(version.Id, Assert.Single(await _store.ListVersionsAsync("acct_1", definition.Id, ct)).Id);
        var listed = Assert.Single(await _store.ListRunsAsync("acct_1", instance.Id, ct));
        Assert.Equal((run.Id, "queued", version.Id, 1L), (listed.Id, listed.State, listed.ExecutionSourceId, listed.RunNumber));
        Assert.Null(await _store.GetRunAsync("acct_other", run.Id, ct));
    }

    // A draft without nodes saves, but cannot be published; a stale If-Match tag is refused.
    [Fact]
    public async Task PublishRefusesAnInvalidGraphAndAStaleDraftTag()
    {
        var ct = CancellationToken.None;
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "blank", "Blank", null, null, null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);

        var invalid = await Assert.ThrowsAsync<WorkflowVNextValidationException>(() => _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct));
        Assert.Contains(invalid.Diagnostics, item => item.Code == "missing_nodes");

        var saved = await _store.SaveDraftAsync("acct_1", definition.Id, draft!.Etag, Graph(), ct);
        var stale = await Assert.ThrowsAsync<WorkflowVNextConflictException>(() => _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft.Etag, null, null, ct));
        Assert.Equal(saved.Etag, stale.CurrentEtag);
        await Assert.ThrowsAsync<WorkflowVNextNotFoundException>(() => _store.CreateDefinitionAsync("acct_1", "ws_missing", "x", "X", null, null, null, ct));
    }
    // The graph runner's checkpoints: a save is kept only while the run holds its execution lease,
    // is read back in chain order, and a repeated save of the same state returns the stored id.
    [Fact]
    public async Task CheckpointIsSavedUnderTheRunLeaseAndReadBack()
    {
        var ct = CancellationToken.None;
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "hello", "Hello", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "hello-manual", new JsonObject { ["kind"] = "manual" });
        var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var checkpoints = new WorkflowVNextMafCheckpointStore(factory, "acct_1", run.Id, run.ExecutionSourceKind, run.ExecutionSourceId, "owner_1", "session_1");
        var state = System.Text.Json.JsonDocument.Parse("""{"step":1}""").RootElement;

        await Assert.ThrowsAsync<WorkflowVNextExecutionLeaseLostException>(async () => await checkpoints.CreateCheckpointAsync("session_1", state));
        using (var db = factory.CreateDbContext())
        {
            var until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;
            await db.WorkflowVNextRuns.Where(row => row.Id == run.Id).ExecuteUpdateAsync(updates => updates
                .SetProperty(row => row.State, "running").SetProperty(row => row.ExecutionOwner, "owner_1")
                .SetProperty(row => row.ExecutionLeaseExpiresAt, until), ct);
        }
        var first = await checkpoints.CreateCheckpointAsync("session_1", state);
        var again = await checkpoints.CreateCheckpointAsync("session_1", state);

        Assert.Equal(first.CheckpointId, again.CheckpointId);
        Assert.Equal(1, (await checkpoints.RetrieveCheckpointAsync("session_1", first)).GetProperty("step").GetInt32());
        Assert.Equal([first.CheckpointId], (await checkpoints.RetrieveIndexAsync("session_1")).Select(item => item.CheckpointId));
        Assert.Equal(first.CheckpointId, (await checkpoints.GetLatestCheckpointInfoAsync(ct))!.CheckpointId);
    }

    [Fact]
    public void Dispatcher_plans_a_condition_branch_and_chooses_its_port()
    {
        using var graph = System.Text.Json.JsonDocument.Parse("""
            {"nodes":[
              {"id":"check","kind":"condition","condition":{"op":"eq","ref":"$.input.status","value":"ok"}},
              {"id":"yes","kind":"log","level":"info","message":"passed"},
              {"id":"no","kind":"log","level":"warn","message":"failed"}],
             "edges":[{"from":"check","to":"yes","port":"true"},{"from":"check","to":"no","port":"false"}]}
            """);
        var plan = Assert.IsType<WorkflowVNextRunDispatcher.ConditionBranchPlan>(WorkflowVNextRunDispatcher.GetExecutionPlan(graph.RootElement));
        Assert.Equal("yes", plan.TrueLog.GetProperty("id").GetString());
        Assert.Equal("true", WorkflowVNextRunDispatcher.EvaluateCondition(plan.Condition, new JsonObject { ["status"] = "ok" }).Port);
        Assert.Equal("false", WorkflowVNextRunDispatcher.EvaluateCondition(plan.Condition, new JsonObject { ["status"] = "down" }).Port);
    }
    // A schedule trigger gets its schedule row on the first pass and queues one run once its cron
    // time has passed; the next pass before the following minute queues nothing.
    [Fact]
    public async Task ScheduleTriggerQueuesARunWhenDue()
    {
        var ct = CancellationToken.None;
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "hello", "Hello", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "hello-every-minute",
            new JsonObject { ["kind"] = "schedule", ["cron"] = "* * * * *", ["timezone"] = "UTC" });
        var schedules = new WorkflowVNextScheduleDispatcher(_services.GetRequiredService<IDbContextFactory<CellDbContext>>(), _store,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowVNextScheduleDispatcher>.Instance);
        var start = new DateTimeOffset(2026, 1, 1, 10, 0, 30, TimeSpan.Zero);

        Assert.Equal(0, await schedules.DispatchOnceAsync(start, ct));
        Assert.Equal(1, await schedules.DispatchOnceAsync(start.AddMinutes(1), ct));
        Assert.Equal(0, await schedules.DispatchOnceAsync(start.AddMinutes(1).AddSeconds(5), ct));
        var run = Assert.Single(await _store.ListRunsAsync("acct_1", instance.Id, ct));
        Assert.Equal(("queued", "schedule"), (run.State, run.TriggerKind));
    }
    // A human-approval node of a running run creates one pending task that suspends the node and
    // issues an actionable notification per choice; running the node again reuses the task, and the
    // notification dispatcher finds nothing left to deliver.
    [Fact]
    public async Task HumanApprovalNodeSuspendsOnOneNotifiedTask()
    {
        var ct = CancellationToken.None;
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "hello", "Hello", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "hello-manual", new JsonObject { ["kind"] = "manual" });
        var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);
        using (var db = _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
            await db.WorkflowVNextRuns.Where(row => row.Id == run.Id).ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.State, "running").SetProperty(row => row.ExecutionOwner, "owner-1")
                .SetProperty(row => row.ExecutionLeaseExpiresAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000), ct);
        using var node = System.Text.Json.JsonDocument.Parse("""
            { "id": "approve", "kind": "human-approval", "prompt": "Ship it?", "timeoutMs": 60000,
              "authorized": { "accountId": "acct_1", "userIds": ["user_1"] } }
            """);
        var executor = new WorkflowVNextHumanTaskNodeExecutor(_store);
        var invocation = new WorkflowVNextMafNodeInvocation("acct_1", run.Id, version.Id, "owner-1", "approve", node.RootElement, new JsonObject());

        var first = await executor.ExecuteAsync(invocation, ct);
        var again = await executor.ExecuteAsync(invocation, ct);

        Assert.True(first.Suspended);
        Assert.Equal(first.TaskId, again.TaskId);
        var task = Assert.Single(await _store.ListHumanTasksAsync("acct_1", instance.Id, ct));
        Assert.Equal(("pending", "approval", 2), (task.Status, task.TaskKind, task.Choices.Count));
        using (var db = _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
            Assert.Equal(["approve", "reject"], db.WorkflowVNextNotificationActions.Where(row => row.TaskId == task.Id).Select(row => row.ChoiceId).OrderBy(id => id).ToArray());
        var notifications = new WorkflowVNextHumanTaskNotificationDispatcher(_store,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowVNextHumanTaskNotificationDispatcher>.Instance);
        Assert.Equal(0, await notifications.DispatchOnceAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct));
    }
}
