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
    /// <summary>
    /// A GUID-named directory per test class instance; xUnit builds one per test, so no two tests
    /// share a database file.
    /// </summary>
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
        // The directory must exist before the bootstrap creates the database file in it.
        Directory.CreateDirectory(_home);
        // Migrations run before the provider is built, so every context from the factory sees the
        // migrated schema.
        CellDatabaseBootstrap.Ensure(options);
        _services = new ServiceCollection().AddDramenexCellDatabase(options).AddSingleton<WorkflowVNextStore>().BuildServiceProvider();
        using (var db = _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            // Seeded with SQL: the migrated projects table lags the model's project columns.
            db.Accounts.Add(new CellAccount { Id = "acct_1", DisplayName = "One", CreatedAt = DateTimeOffset.UnixEpoch });
            // The account is saved first so its row is in the database before the raw insert,
            // which bypasses the change tracker.
            db.SaveChanges();
            db.Database.ExecuteSql($"INSERT INTO projects (Id, AccountId, Title, CreatedAt, UpdatedAt) VALUES ('proj_1', 'acct_1', 'Project', 1, 1)");
            db.ExecutionEnvironments.Add(new CellExecutionEnvironment { Id = "env_browser", AccountId = "acct_1", Kind = "browser", Name = "Browser", CreatedAt = 1, UpdatedAt = 1 });
            // The workspace points at proj_1 and env_browser, both in place by the second save.
            db.Workspaces.Add(new CellWorkspace { Id = "ws_one", AccountId = "acct_1", ProjectId = "proj_1", Title = "Main", Cwd = "~", State = "ready", ExecutionEnvironmentId = "env_browser", CreatedAt = 1, UpdatedAt = 1 });
            db.SaveChanges();
        }
        _store = _services.GetRequiredService<WorkflowVNextStore>();
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled SQLite connections keep the file open; without clearing them the directory delete
        // can fail.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// Parsed anew on each call, since a JsonNode can have only one parent and callers hand it to
    /// stores and request bodies.
    /// </summary>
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
        // Publishing takes the draft's tag; a definition's first version is number 1.
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "hello-manual", new JsonObject { ["kind"] = "manual" });
        var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);

        Assert.Equal(1, version.VersionNumber);
        Assert.Equal([definition.Id], (await _store.ListDefinitionsAsync("acct_1", "ws_one", ct)).Select(item => item.Id));
        Assert.Equal(version.Id, Assert.Single(await _store.ListVersionsAsync("acct_1", definition.Id, ct)).Id);
        var listed = Assert.Single(await _store.ListRunsAsync("acct_1", instance.Id, ct));
        // The run's execution source is the published version, and run numbers start at 1 per
        // instance.
        Assert.Equal((run.Id, "queued", version.Id, 1L), (listed.Id, listed.State, listed.ExecutionSourceId, listed.RunNumber));
        // A run of another account reads as null rather than throwing.
        Assert.Null(await _store.GetRunAsync("acct_other", run.Id, ct));
    }

    // A draft without nodes saves, but cannot be published; a stale If-Match tag is refused.
    [Fact]
    public async Task PublishRefusesAnInvalidGraphAndAStaleDraftTag()
    {
        var ct = CancellationToken.None;
        // A null graph still creates a definition and a draft; only publishing validates.
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "blank", "Blank", null, null, null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);

        var invalid = await Assert.ThrowsAsync<WorkflowVNextValidationException>(() => _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct));
        Assert.Contains(invalid.Diagnostics, item => item.Code == "missing_nodes");

        // The save with the current tag succeeds and replaces the tag.
        var saved = await _store.SaveDraftAsync("acct_1", definition.Id, draft!.Etag, Graph(), ct);
        // Publishing under the pre-save tag is a conflict; the exception carries the tag the save
        // returned.
        var stale = await Assert.ThrowsAsync<WorkflowVNextConflictException>(() => _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft.Etag, null, null, ct));
        Assert.Equal(saved.Etag, stale.CurrentEtag);
        // An unknown workspace is refused as not found before anything is written.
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
        // The store acts as owner_1; a save is kept only while the run row names that owner with
        // an unexpired lease.
        var checkpoints = new WorkflowVNextMafCheckpointStore(factory, "acct_1", run.Id, run.ExecutionSourceKind, run.ExecutionSourceId, "owner_1", "session_1");
        var state = System.Text.Json.JsonDocument.Parse("""{"step":1}""").RootElement;

        // The run is still queued with no owner, so the save is refused.
        await Assert.ThrowsAsync<WorkflowVNextExecutionLeaseLostException>(async () => await checkpoints.CreateCheckpointAsync("session_1", state));
        using (var db = factory.CreateDbContext())
        {
            // Unix milliseconds a minute ahead, so the lease holds for the rest of the test.
            var until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;
            await db.WorkflowVNextRuns.Where(row => row.Id == run.Id).ExecuteUpdateAsync(updates => updates
                .SetProperty(row => row.State, "running").SetProperty(row => row.ExecutionOwner, "owner_1")
                .SetProperty(row => row.ExecutionLeaseExpiresAt, until), ct);
        }
        var first = await checkpoints.CreateCheckpointAsync("session_1", state);
        // The same state saved again returns the stored id; the index below holds one entry.
        var again = await checkpoints.CreateCheckpointAsync("session_1", state);

        Assert.Equal(first.CheckpointId, again.CheckpointId);
        // The stored state reads back as written: step 1.
        Assert.Equal(1, (await checkpoints.RetrieveCheckpointAsync("session_1", first)).GetProperty("step").GetInt32());
        Assert.Equal([first.CheckpointId], (await checkpoints.RetrieveIndexAsync("session_1")).Select(item => item.CheckpointId));
        Assert.Equal(first.CheckpointId, (await checkpoints.GetLatestCheckpointInfoAsync(ct))!.CheckpointId);
    }

    // The graph runner runs a claimed run's graph on the workflow engine, checkpointing under the
    // run's lease: a linear map-then-log graph returns the map's output, and a condition whose true
    // branch is a map (a general graph plan) runs only the branch its port selects.
    [Fact]
    public async Task GraphRunnerRunsLinearAndBranchingGraphsOfAClaimedRun()
    {
        var ct = CancellationToken.None;
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "hello", "Hello", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "hello-manual", new JsonObject { ["kind"] = "manual" });
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var runner = new WorkflowVNextMafGraphRunner(factory);
        var executed = new List<string>();
        // Map nodes are replayed; every other kind passes its input on as a clone, since a
        // JsonNode can have only one parent.
        WorkflowVNextMafNodeHandler handler = (invocation, _) =>
        {
            // The lock guards the shared list in case the engine calls the handler off the test's
            // thread.
            lock (executed) executed.Add(invocation.NodeId);
            return ValueTask.FromResult(invocation.Node.GetProperty("kind").GetString() == "map"
                ? WorkflowVNextRunDispatcher.ReplaySupportedNode(invocation.Node, invocation.Input)
                : invocation.Input?.DeepClone());
        };
        async Task<JsonNode?> RunAsync(string graph, JsonNode input)
        {
            // Each graph gets its own run, so checkpoints of the linear run cannot carry into the
            // branched one.
            var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);
            using (var db = factory.CreateDbContext())
            {
                var until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;
                // The run is put in the shape a claim leaves it: running, owned by owner_1, lease
                // a minute ahead.
                await db.WorkflowVNextRuns.Where(row => row.Id == run.Id).ExecuteUpdateAsync(updates => updates
                    .SetProperty(row => row.State, "running").SetProperty(row => row.ExecutionOwner, "owner_1")
                    .SetProperty(row => row.ExecutionLeaseExpiresAt, until), ct);
            }
            // Clone detaches the root from this document, which is disposed when RunAsync returns.
            using var document = System.Text.Json.JsonDocument.Parse(graph);
            var request = new WorkflowVNextMafRunRequest("acct_1", run.Id, version.Id, "owner_1", document.RootElement.Clone(), input);
            var result = await runner.ExecuteAsync(request, handler, ct);
            Assert.True(await runner.HasCheckpointAsync(request, ct));
            // The graph's output is under dramenex_payload in the runner's result.
            return result["dramenex_payload"];
        }

        var linear = await RunAsync("""
            {"nodes":[{"id":"shape","kind":"map","map":{"kind":"constant","value":{"greeting":"hi"}}},
                      {"id":"note","kind":"log","level":"info","message":"shaped"}],
             "edges":[{"from":"shape","to":"note","port":"success"}]}
            """, new JsonObject());
        Assert.Equal("hi", linear?["greeting"]?.GetValue<string>());
        // The log runs after the map, as the success edge orders them.
        Assert.Equal(["shape", "note"], executed);

        // The list is shared across both runs, so it is emptied before the second.
        executed.Clear();
        var branched = await RunAsync("""
            {"nodes":[{"id":"check","kind":"condition","condition":{"op":"eq","ref":"$.input.status","value":"ok"}},
                      {"id":"pick","kind":"map","map":{"kind":"property","property":"status"}},
                      {"id":"no","kind":"log","level":"warn","message":"failed"}],
             "edges":[{"from":"check","to":"pick","port":"true"},{"from":"check","to":"no","port":"false"}]}
            """, new JsonObject { ["status"] = "ok" });
        // Status "ok" selects the true port, so pick maps the status property to "ok" and the
        // false branch "no" never runs.
        Assert.Equal("ok", branched?.GetValue<string>());
        Assert.Equal(["check", "pick"], executed);
    }

    // A sub-workflow node starts its child run once under the parent's child owner, runs the child's
    // published graph through the graph runner and records it succeeded; the node's result names
    // the child run and carries its output.
    [Fact]
    public async Task SubworkflowNodeRunsAndCompletesItsChildRun()
    {
        var ct = CancellationToken.None;
        var childGraph = JsonNode.Parse("""
            { "name": "Child", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "done": true } } } ], "edges": [] }
            """)!.AsObject();
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "child", "Child", null, childGraph, null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var child = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "child-manual", new JsonObject { ["kind"] = "manual" });
        // The parent run is a run of the child instance itself; the executor needs only a running
        // run to own the child.
        var parent = await _store.CreateRunAsync("acct_1", child.Id, null, "manual", ct);
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        using (var db = factory.CreateDbContext())
        {
            var until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;
            await db.WorkflowVNextRuns.Where(row => row.Id == parent.Id).ExecuteUpdateAsync(updates => updates
                .SetProperty(row => row.State, "running").SetProperty(row => row.ExecutionOwner, "owner_1")
                .SetProperty(row => row.ExecutionLeaseExpiresAt, until), ct);
        }
        var executor = new WorkflowVNextSubworkflowExecutor(_store, new WorkflowVNextMafGraphRunner(factory));
        // $$ makes single braces literal, so only {{child.Id}} is interpolated.
        using var node = System.Text.Json.JsonDocument.Parse($$"""{"id":"call","kind":"sub-workflow","instanceId":"{{child.Id}}"}""");
        // The invocation's owner must match the parent's execution owner set above.
        var invocation = new WorkflowVNextMafNodeInvocation("acct_1", parent.Id, version.Id, "owner_1", "call", node.RootElement.Clone(), null);
        WorkflowVNextMafNodeHandler handler = (call, _) =>
            ValueTask.FromResult(WorkflowVNextRunDispatcher.ReplaySupportedNode(call.Node, call.Input));

        var result = await executor.ExecuteAsync(invocation, handler, ct);

        var childRunId = result["runId"]!.GetValue<string>();
        // The child's map output, {"done":true}, comes back under result beside the child's run
        // id.
        Assert.True(result["result"]!["done"]!.GetValue<bool>());
        var childRun = await _store.GetRunAsync("acct_1", childRunId, ct);
        Assert.Equal(("succeeded", child.Id), (childRun!.State, childRun.InstanceId));
        using (var db = factory.CreateDbContext())
            Assert.Equal(parent.Id, db.WorkflowVNextRuns.Single(row => row.Id == childRunId).SubworkflowParentRunId);
    }

    // The run dispatcher claims a queued run of a published non-provider graph, runs it through the
    // graph runner with each node routed by kind (the map replayed, the log written to the run's
    // log), and records it succeeded with the graph's output; the next pass finds nothing queued.
    [Fact]
    public async Task RunDispatcherRunsAQueuedPublishedGraph()
    {
        var ct = CancellationToken.None;
        var graph = JsonNode.Parse("""
            { "name": "Note", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "greeting": "hi" } } },
                         { "id": "note", "kind": "log", "level": "info", "message": "shaped" } ],
              "edges": [ { "from": "shape", "to": "note", "port": "success" } ] }
            """)!.AsObject();
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "note", "Note", null, graph, null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "note-manual", new JsonObject { ["kind"] = "manual" });
        var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        // The provider pass is not taken here, so no provider dispatcher is built.
        var dispatcher = new WorkflowVNextRunDispatcher(null!, Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowVNextRunDispatcher>.Instance,
            factory, _store, new WorkflowVNextMafGraphRunner(factory));

        // The first pass claims the one queued run and runs it to the end.
        Assert.Equal(1, await dispatcher.DispatchGraphOnceAsync(ct));
        // The run is no longer queued, so the second pass claims nothing.
        Assert.Equal(0, await dispatcher.DispatchGraphOnceAsync(ct));
        using var db = factory.CreateDbContext();
        var row = db.WorkflowVNextRuns.Single(item => item.Id == run.Id);
        Assert.Equal(("succeeded", "success"), (row.State, row.Outcome));
        Assert.Equal("hi", JsonNode.Parse(row.ResultJson!)!["greeting"]!.GetValue<string>());
        // The log node's message lands in the run's log records under its node id.
        Assert.Equal("shaped", db.WorkflowVNextLogRecords.Single(item => item.RunId == run.Id && item.NodeId == "note").Message);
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
        // A condition whose true and false ports each lead to one log is planned as a condition
        // branch.
        var plan = Assert.IsType<WorkflowVNextRunDispatcher.ConditionBranchPlan>(WorkflowVNextRunDispatcher.GetExecutionPlan(graph.RootElement));
        Assert.Equal("yes", plan.TrueLog.GetProperty("id").GetString());
        // Status "ok" equals the compared value, so the true port is chosen; "down" chooses false.
        Assert.Equal("true", WorkflowVNextRunDispatcher.EvaluateCondition(plan.Condition, new JsonObject { ["status"] = "ok" }).Port);
        Assert.Equal("false", WorkflowVNextRunDispatcher.EvaluateCondition(plan.Condition, new JsonObject { ["status"] = "down" }).Port);
        using var coerced = System.Text.Json.JsonDocument.Parse("""{"condition":{"op":"lt","ref":"$.input.code","value":"300","coercion":"string"}}""");
        // With string coercion the number 200 is compared as "200"; "200" is less than "300" by
        // ordinal order, so the true port is chosen.
        Assert.Equal("true", WorkflowVNextRunDispatcher.EvaluateCondition(coerced.RootElement, new JsonObject { ["code"] = 200 }).Port);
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
        // Half a minute past a whole minute, so the every-minute cron is not yet due on the first
        // pass.
        var start = new DateTimeOffset(2026, 1, 1, 10, 0, 30, TimeSpan.Zero);

        // The first pass only creates the schedule row and queues nothing.
        Assert.Equal(0, await schedules.DispatchOnceAsync(start, ct));
        // A minute later the next whole minute has passed, so exactly one run is queued.
        Assert.Equal(1, await schedules.DispatchOnceAsync(start.AddMinutes(1), ct));
        // Five seconds on, the following minute has not come, so nothing more is queued.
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
        // Running the node again finds the pending task and returns its id instead of creating
        // another.
        var again = await executor.ExecuteAsync(invocation, ct);

        Assert.True(first.Suspended);
        Assert.Equal(first.TaskId, again.TaskId);
        var task = Assert.Single(await _store.ListHumanTasksAsync("acct_1", instance.Id, ct));
        // An approval has two choices, approve and reject, each with its own notification action.
        Assert.Equal(("pending", "approval", 2), (task.Status, task.TaskKind, task.Choices.Count));
        using (var db = _services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
            Assert.Equal(["approve", "reject"], db.WorkflowVNextNotificationActions.Where(row => row.TaskId == task.Id).Select(row => row.ChoiceId).OrderBy(id => id).ToArray());
        var notifications = new WorkflowVNextHumanTaskNotificationDispatcher(_store,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowVNextHumanTaskNotificationDispatcher>.Instance);
        Assert.Equal(0, await notifications.DispatchOnceAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ct));

        // The notification shows to the authorized user only, and its command token answers the task.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var user = new Dramenex.Contracts.Workflow.WorkflowVNextHumanPrincipal("acct_1", "user_1");
        Assert.Equal(task.Id, Assert.Single(await _store.ListHumanTaskNotificationsAsync(user, now, null, ct)).TaskId);
        // The same principal with another user id is not among the authorized users and sees
        // nothing.
        Assert.Empty(await _store.ListHumanTaskNotificationsAsync(user with { UserId = "user_2" }, now, null, ct));
        // Delivery issues the actions' command tokens for the given suite and principal.
        var issued = await _store.DeliverHumanTaskNotificationAsync(
            new WorkflowVNextNotificationDeliverWrite("acct_1", task.Id, "app.suite", "principal_1", "suite-key-1"), now, ct);
        var answer = await _store.RespondNotificationActionAsync("acct_1", user,
            issued.Actions.Single(action => action.ChoiceId == "approve").Token!, task.Version, "answer-1", now, ct);
        Assert.Equal((true, "resolved", "resolved"), (answer.Ok, answer.Task.Status, answer.Notification!.State));
        Assert.Equal("resolved", (await _store.GetHumanTaskAsync("acct_1", task.Id, ct))!.Status);
    }

    // A dispatched run that reaches a human-approval node gives up its claim and waits; answering
    // the task queues it again, and the next dispatch completes it with the approval as the node's output.
    [Fact]
    public async Task DispatchedRunWaitsOnAHumanApprovalAndResumesOnTheAnswer()
    {
        var ct = CancellationToken.None;
        var graph = JsonNode.Parse("""
            { "name": "Ship", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "release": "1.0" } } },
                         { "id": "approve", "kind": "human-approval", "prompt": "Ship it?", "timeoutMs": 60000,
                           "authorized": { "accountId": "acct_1", "userIds": ["user_1"] } },
                         { "id": "shipped", "kind": "log", "level": "info", "message": "approved" } ],
              "edges": [ { "from": "shape", "to": "approve", "port": "success" }, { "from": "approve", "to": "shipped", "port": "true" } ] }
            """)!.AsObject();
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "ship", "Ship", null, graph, null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var version = await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct);
        var instance = await _store.CreateInstanceAsync("acct_1", definition.Id, version.Id, "ship-manual", new JsonObject { ["kind"] = "manual" });
        var run = await _store.CreateRunAsync("acct_1", instance.Id, null, "manual", ct);
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var dispatcher = new WorkflowVNextRunDispatcher(null!, Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowVNextRunDispatcher>.Instance,
            factory, _store, new WorkflowVNextMafGraphRunner(factory), humanTasks: new WorkflowVNextHumanTaskNodeExecutor(_store));

        Assert.Equal(1, await dispatcher.DispatchGraphOnceAsync(ct));
        // A waiting run is not queued, so the second pass claims nothing.
        Assert.Equal(0, await dispatcher.DispatchGraphOnceAsync(ct));
        Assert.Equal("waiting", (await _store.GetRunAsync("acct_1", run.Id, ct))!.State);
        var task = Assert.Single(await _store.ListHumanTasksAsync("acct_1", instance.Id, ct));
        // Answering the task is what queues the run again.
        await _store.RespondHumanTaskAsync("acct_1", task.Id, new Dramenex.Contracts.Workflow.WorkflowVNextHumanPrincipal("acct_1", "user_1"),
            "approve", task.Version, "answer-1", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, ct);

        Assert.Equal(1, await dispatcher.DispatchGraphOnceAsync(ct));
        using var db = factory.CreateDbContext();
        var row = db.WorkflowVNextRuns.Single(item => item.Id == run.Id);
        Assert.Equal(("succeeded", "success"), (row.State, row.Outcome));
        // The run's result is the approval's output, which carries the chosen choice id.
        Assert.Equal("approve", JsonNode.Parse(row.ResultJson!)!["choiceId"]!.GetValue<string>());
        Assert.Equal("approved", db.WorkflowVNextLogRecords.Single(item => item.RunId == run.Id && item.NodeId == "shipped").Message);
    }

    // Two deployed workflows of one account that watch the same platform event type each start a run
    // when that event is replayed.
    [Fact]
    public async Task PlatformEventStartsARunOfEachWorkflowWatchingIt()
    {
        var ct = CancellationToken.None;
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var catalog = new WorkflowCatalogStore(factory);
        var triggers = new WorkflowTriggerRuntime(factory, catalog, new EmptyWorkflowMcpInventory());
        foreach (var slug in new[] { "billing", "ledger" })
        {
            await catalog.SaveAsync("acct_1", "ws_one", slug, JsonNode.Parse("""
                { "name": "Paid", "trigger": { "kind": "event", "source": { "kind": "platform", "id": "dramenex", "collection": "workflow.custom.invoice_paid", "observation": "native_event" } },
                  "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "done": true } } } ], "edges": [] }
                """)!, null, null, ct);
            // Each workflow is deployed and its event trigger registered from the deployed copy.
            await triggers.RegisterFromWorkflowAsync(await catalog.DeployAsync("acct_1", "ws_one", slug, ct), DateTimeOffset.UtcNow, ct);
        }
        await new DomainEventStore(factory).AppendAsync(new DomainEventWrite("acct_1", "workflow.custom.invoice_paid",
            new DomainEventSubject("invoice", "inv_1"), "app.dramenex-workflow-designer", new { amount = 5 }), ct);

        // Replay starts at cursor 0, so the event appended just above is included.
        var started = await triggers.ReplayPlatformEventsAsync("acct_1", 0, DateTimeOffset.UtcNow, ct);

        // Start order is not asserted, so the slugs are sorted before comparing.
        Assert.Equal(["billing", "ledger"], started.Select(run => run.Slug).Order());
    }

    // A workflow whose state schema moves to version 2 keeps its state working in the new namespace.
    [Fact]
    public async Task WorkflowStateIsKeptInTheNamespaceOfTheNewSchemaVersion()
    {
        var ct = CancellationToken.None;
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var workflow = await new WorkflowCatalogStore(factory).SaveAsync("acct_1", "ws_one", "counter", JsonNode.Parse("""
            { "name": "Counter", "trigger": { "kind": "manual" }, "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": 1 } } ], "edges": [] }
            """)!, null, null, ct);
        var state = new WorkflowStateStore(factory);
        using var schema = System.Text.Json.JsonDocument.Parse("""{ "type": "object" }""");
        await state.InitializeAsync("acct_1", "ws_one", workflow.Id, 1, schema.RootElement, ct);
        // Initializing at version 2 moves the workflow's state to the new namespace.
        var second = await state.InitializeAsync("acct_1", "ws_one", workflow.Id, 2, schema.RootElement, ct);
        using var value = System.Text.Json.JsonDocument.Parse("3");

        // The put goes under schema version 2 and reads back from there.
        await state.PutAsync("acct_1", "ws_one", workflow.Id, "count", value.RootElement, ct);

        Assert.Equal(2, second.SchemaVersion);
        Assert.Equal(3, (await state.GetAsync("acct_1", "ws_one", workflow.Id, "count", ct))!.Value.GetInt32());
    }

    // A workflow event matching an active subscription's pinned source becomes one pending delivery;
    // replaying the same events adds no second delivery, and the cursor moves past every event.
    [Fact]
    public async Task AgentEventIsCapturedOnceForItsSubscription()
    {
        var ct = CancellationToken.None;
        var factory = _services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        var definition = await _store.CreateDefinitionAsync("acct_1", "ws_one", "orders", "Orders", null, Graph(), null, ct);
        var draft = await _store.GetDraftAsync("acct_1", definition.Id, ct);
        var versionId = (await _store.PublishSupportedVersionAsync("acct_1", definition.Id, draft!.Etag, null, null, ct)).Id;
        var subscription = new CellWorkflowVNextAgentEventSubscription
        {
            Id = "wfaes_one", AccountId = "acct_1", Status = "active", SourceVersionId = versionId, SourceDefinitionId = definition.Id,
            SourceEventType = "order.placed", SourceSchemaVersion = 1, SessionId = "sess_1", ProjectId = "proj_1", WorkspaceId = "ws_one",
            ExecutionEnvironmentId = "env_browser", TargetId = "env_browser", MachineId = "machine_1", AgentId = "codeAgent",
            GrantPrincipalId = "principal_1", GrantClientDeviceId = "device_1", GrantApplicationId = "app.dramenex-workflow-designer",
            InstructionTemplate = "Handle the order.", PayloadMappingJson = "[]", CreatedAt = 1, UpdatedAt = 1,
        };
        using (var db = factory.CreateDbContext())
        {
            db.Sessions.Add(new CellSession { Id = "sess_1", AccountId = "acct_1", Kind = "code", Tag = "s", Metadata = "{}", ProjectId = "proj_1",
                WorkspaceId = "ws_one", ExecutionEnvironmentId = "env_browser", CreatedAt = 1, LastActiveAt = 1, UpdatedAt = 1 });
            db.WorkflowVNextAgentEventSubscriptions.Add(subscription);
            db.SaveChanges();
        }
        var events = new DomainEventStore(factory);
        // The provenance names the published version as executor, matching the subscription's
        // pinned source.
        var provenance = new Dramenex.Extensions.Abstractions.Events.EventProvenance("workflow", "workflow:" + versionId,
            ExecutorApplicationId: "app.dramenex-workflow-designer", ResourceKind: "workflow-version", ResourceId: versionId).ToJson();
        await events.AppendAsync(new DomainEventWrite("acct_1", "order.placed", new DomainEventSubject("workflow-version", versionId),
            "workflow:" + versionId, new { orderId = "o-1" }, ProvenanceJson: provenance), ct);
        // A second event of another type is appended to prove the capture skips it yet moves the
        // cursor past it.
        await events.AppendAsync(new DomainEventWrite("acct_1", "order.shipped", new DomainEventSubject("workflow-version", versionId),
            "workflow:" + versionId, new { orderId = "o-1" }, ProvenanceJson: provenance), ct);
        // The payload schema requires orderId, which the order.placed payload carries.
        using var schema = System.Text.Json.JsonDocument.Parse("""{ "type": "object", "required": ["orderId"] }""");
        var source = new WorkflowVNextEventSource("workflow", versionId, "order.placed", 1, "workspace", "Order placed",
            "workflow", "workflow:" + versionId, PayloadSchema: schema.RootElement);
        var dispatcher = new WorkflowVNextAgentEventDispatcher(factory, events, null!, null!, null!, null!, null!,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowVNextAgentEventDispatcher>.Instance);

        // Only order.placed matches the subscription's event type, so one delivery is captured.
        Assert.Equal(1, await dispatcher.CaptureEventsAsync(subscription, source, ct));
        // Capturing again adds nothing for events already passed.
        Assert.Equal(0, await dispatcher.CaptureEventsAsync(subscription, source, ct));

        using var check = factory.CreateDbContext();
        var delivery = Assert.Single(check.WorkflowVNextAgentEventDeliveries);
        // The delivery id is computed from account, subscription and event id, so a repeated
        // capture of one event maps to the same row.
        Assert.Equal(("pending", WorkflowVNextAgentEventSubscriptionService.DeliveryId("acct_1", "wfaes_one", delivery.EventId)), (delivery.Status, delivery.Id));
        // Two events were appended, and the cursor stands past both.
        Assert.Equal(2, check.WorkflowVNextAgentEventSubscriptions.Single().Cursor);

        // A blocked subscription's pass leases it, hands nothing over and releases the lease.
        check.WorkflowVNextAgentEventSubscriptions.ExecuteUpdate(setters => setters.SetProperty(row => row.Status, "blocked"));
        Assert.Equal(0, await dispatcher.DispatchOnceAsync(ct));
        // Tracked entities keep their loaded values on requery, so the tracker is cleared to read
        // the new rows.
        check.ChangeTracker.Clear();
        // The delivery is still pending and the lease owner is cleared again.
        Assert.Equal(("pending", null), (check.WorkflowVNextAgentEventDeliveries.Single().Status, check.WorkflowVNextAgentEventSubscriptions.Single().LeaseOwner));
    }
}
