using System.Net;
using System.Text.Json;
using Dramenex.Cell.Db;
using Xunit;

/// <summary>The cell's project, workspace, session, analytics and integration routes (BundledLocalRuntime.ProjectAndSessionRoutes), through the running cell.</summary>
public sealed class ProjectRouteTests(ProjectRouteTests.Cell cell) : IClassFixture<ProjectRouteTests.Cell>
{
    public sealed class Cell() : RunningCell();

    /// <summary>
    /// The fixture's cell is shared by every test in the class, so each test ensures a project
    /// under its own source key.
    /// </summary>
    private static async Task<string> EnsureProjectAsync(SignedInAccount account, string key) =>
        (await account.PostAsync("/v1/projects/import/ensure", new { sourceKey = key, title = "Shop" })).Json.GetProperty("projectId").GetString()!;

    private static async Task<string> CreateSessionAsync(SignedInAccount account, string projectId) =>
        (await account.PostAsync("/v1/sessions", new { tag = "t-" + Guid.NewGuid().ToString("N"), metadata = "m", projectId })).Json.GetProperty("session").GetProperty("id").GetString()!;

    [Fact]
    public async Task ProjectAndWorkspace_AreCreatedListedAndDeleted_AndRefusedToAnotherAccount()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var projectId = await EnsureProjectAsync(ada, "shop");
        // The first environment listed for Ada is used.
        var environmentId = (await ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        var workspace = await ada.PostAsync("/v1/workspaces", new { projectId, title = "main", cwd = "/tmp", executionEnvironmentId = environmentId });
        Assert.Equal(HttpStatusCode.Created, workspace.Status);
        var workspaceId = workspace.Json.GetProperty("id").GetString();

        Assert.Contains(projectId, (await ada.GetAsync("/v1/projects")).Body);
        Assert.Contains(workspaceId!, (await ada.GetAsync("/v1/workspaces")).Body);
        Assert.Equal(environmentId, (await ada.GetAsync($"/v1/projects/{projectId}/environments")).Json.GetProperty("items")[0].GetProperty("executionEnvironmentId").GetString());
        Assert.DoesNotContain(projectId, (await bob.GetAsync("/v1/projects")).Body);
        Assert.DoesNotContain(workspaceId!, (await bob.GetAsync("/v1/workspaces")).Body);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/v1/projects/{projectId}")).Status);
        // Bob's delete is not an error status. It answers with a null "deleted" and leaves Ada's
        // project in place.
        Assert.Equal(JsonValueKind.Null, (await bob.DeleteAsync($"/v1/projects/{projectId}")).Json.GetProperty("deleted").ValueKind);

        // The workspace is deleted before the project, and each delete reports a count of 1.
        Assert.Equal(1, (await ada.DeleteAsync($"/v1/workspaces/{workspaceId}")).Json.GetProperty("deleted").GetProperty("workspaces").GetInt32());
        Assert.Equal(1, (await ada.DeleteAsync($"/v1/projects/{projectId}")).Json.GetProperty("deleted").GetProperty("projects").GetInt32());
        Assert.DoesNotContain(projectId, (await ada.GetAsync("/v1/projects")).Body);
    }

    [Fact]
    public async Task Session_IsCreatedAndArchived_AndAnotherAccountCannotArchiveIt()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var sessionId = await CreateSessionAsync(ada, await EnsureProjectAsync(ada, "sessions"));

        // Another account gets 404 for the session, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.PostAsync($"/v1/sessions/{sessionId}/archive", new { archived = true })).Status);
        Assert.True((await ada.PostAsync($"/v1/sessions/{sessionId}/archive", new { archived = true })).Json.GetProperty("archived").GetBoolean());
        Assert.True((await ada.GetAsync($"/v1/sessions/{sessionId}")).Json.GetProperty("archived").GetBoolean());
    }

    [Fact]
    public async Task Session_WithoutTag_IsRefused()
    {
        var ada = await cell.SignInAsync("Ada");
        var reply = await ada.PostAsync("/v1/sessions", new { metadata = "m" });
        Assert.Equal(HttpStatusCode.BadRequest, reply.Status);
        Assert.Contains("tag_required", reply.Body);
    }

    [Fact]
    public async Task PostedUsage_IsSeenInTheAnalyticsSummary_OfItsAccountOnly()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var sessionId = await CreateSessionAsync(ada, await EnsureProjectAsync(ada, "usage"));
        var usage = new { kind = "Usage", sessionId, provider = "openai", model = "gpt-test", promptTokens = 100, completionTokens = 20, costMicros = 500 };

        // Bob cannot post usage against Ada's session, and the call answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.PostAsync("/v1/analytics/events", usage)).Status);
        Assert.True((await ada.PostAsync("/v1/analytics/events", usage)).Json.GetProperty("accepted").GetBoolean());
        CellReply summary = null!;
        // The summary fills in after the event is accepted. The loop polls up to 40 times 250 ms
        // apart, about 10 seconds.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            summary = await ada.GetAsync("/v1/analytics/summary");
            if (summary.Json.GetProperty("items").GetArrayLength() > 0) break;
            await Task.Delay(250);
        }
        var item = Assert.Single(summary.Json.GetProperty("items").EnumerateArray());
        Assert.Equal("gpt-test", item.GetProperty("model").GetString());
        // 100 prompt tokens plus 20 completion tokens make 120.
        Assert.Equal(120, item.GetProperty("totalTokens").GetInt64());
        Assert.Equal(0, (await bob.GetAsync("/v1/analytics/summary")).Json.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Integration_IsCreated_AndListedForItsAccountOnly()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var created = await ada.PostAsync("/v1/integrations", new { provider = "openai", label = "work", authMethodId = "api-key", tokenPayload = "{\"apiKey\":\"sk-test\"}" });
        Assert.Equal(HttpStatusCode.OK, created.Status);
        var id = created.Json.GetProperty("id").GetString()!;

        Assert.Contains(id, (await ada.GetAsync("/v1/integrations")).Body);
        Assert.DoesNotContain(id, (await bob.GetAsync("/v1/integrations")).Body);
        // The provider grant's audit event, whose actor names no principal row, is stored as the system's.
        using var db = new CellDbContext(CellDbContextFactory.CreateOptions(CellDatabaseOptions.Resolve(cell.Home)));
        // The audit event is written after the reply, so a separate context on the cell's database
        // polls for it for up to about 10 seconds.
        for (var attempt = 0; attempt < 40 && !db.SecurityAuditEvents.Any(row => row.AccountId == ada.AccountId && row.EventType == "authorization.grant"); attempt++) await Task.Delay(250);
        Assert.Equal("system", db.SecurityAuditEvents.Single(row => row.AccountId == ada.AccountId && row.EventType == "authorization.grant").ActorKind);
    }

    [Fact]
    public async Task CreatedProject_IsListed_ItsWorkspaceRead_AndRefusedToAnotherAccount()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var environmentId = (await ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        // A project posted without a workspace is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await ada.PostAsync("/v1/projects", new { title = "Lab" })).Status);
        var created = await ada.PostAsync("/v1/projects", new { title = "Lab", description = "notes", workspace = new { cwd = "/tmp", executionEnvironmentId = environmentId } });
        Assert.Equal(HttpStatusCode.Created, created.Status);
        var projectId = created.Json.GetProperty("project").GetProperty("id").GetString()!;
        var workspaceId = created.Json.GetProperty("project").GetProperty("initialWorkspaceId").GetString()!;

        Assert.Contains(projectId, (await ada.GetAsync("/v1/projects")).Body);
        Assert.Equal(projectId, (await ada.GetAsync($"/v1/workspaces/{workspaceId}")).Json.GetProperty("projects")[0].GetProperty("id").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/v1/workspaces/{workspaceId}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.PostAsync("/v1/workspaces", new { projectId, title = "x", cwd = "/tmp", executionEnvironmentId = environmentId })).Status);
        Assert.Equal(1, (await ada.DeleteAsync($"/v1/projects/{projectId}")).Json.GetProperty("deleted").GetProperty("projects").GetInt32());
        Assert.DoesNotContain(projectId, (await ada.GetAsync("/v1/projects")).Body);
    }

    [Fact]
    public async Task KeyValue_IsSetAndRead_AndAStaleMutationConflicts()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        // Versions start at 0 and rise by one on each set. After two sets the current version is
        // 1, so the mutation below that expects 0 conflicts.
        Assert.Equal(0, (await ada.PostAsync("/v1/kv", new { key = "theme", value = "dark" })).Json.GetProperty("version").GetInt32());
        Assert.Equal(1, (await ada.PostAsync("/v1/kv", new { key = "theme", value = "light" })).Json.GetProperty("version").GetInt32());

        Assert.Equal("light", (await ada.GetAsync("/v1/kv/theme")).Json.GetProperty("value").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync("/v1/kv/theme")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await ada.PostAsync("/v1/kv/mutate", new { mutations = new[] { new { key = "theme", value = "red", version = 0 } } })).Status);
    }

    [Fact]
    public async Task UsageSnapshot_IsReadBack_ForItsAccountOnly()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var sessionId = await CreateSessionAsync(ada, await EnsureProjectAsync(ada, "usage-read"));
        // 7 prompt tokens plus 3 completion tokens make 10.
        await ada.PostAsync("/v1/analytics/events", new { kind = "usage.snapshot.observed", sessionId, model = "gpt-test", promptTokens = 7, completionTokens = 3 });
        CellReply usage = null!;
        for (var attempt = 0; attempt < 40; attempt++)
        {
            usage = await ada.GetAsync("/v1/usage");
            if (usage.Json.GetProperty("items").GetArrayLength() > 0) break;
            await Task.Delay(250);
        }
        var item = Assert.Single(usage.Json.GetProperty("items").EnumerateArray());
        Assert.Equal(sessionId, item.GetProperty("sessionId").GetString());
        Assert.Equal(10, item.GetProperty("usage").GetProperty("totalTokens").GetInt64());
        Assert.Equal(0, (await bob.GetAsync("/v1/usage")).Json.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Bootstrap_CreatesProjectAndWorkspace_ReusesThemForThePath_AndRefusesAnotherAccountsEnvironment()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var environmentId = (await ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        var body = new { canonicalProjectPath = "/tmp/boot-shop", identity = new { folderName = "boot-shop" }, workspace = new { executionEnvironmentId = environmentId } };
        var created = (await ada.PostAsync("/v1/projects/bootstrap", body)).Json;
        Assert.False(created.GetProperty("reusedWorkspace").GetBoolean());
        var projectId = created.GetProperty("projectId").GetString()!;

        // The same canonical path again returns the same project and workspace, and marks the
        // workspace as reused.
        var again = (await ada.PostAsync("/v1/projects/bootstrap", body)).Json;
        Assert.True(again.GetProperty("reusedWorkspace").GetBoolean());
        Assert.Equal(projectId, again.GetProperty("projectId").GetString());
        Assert.Equal(created.GetProperty("workspaceId").GetString(), again.GetProperty("workspaceId").GetString());
        Assert.Contains(projectId, (await ada.GetAsync("/v1/projects")).Body);
        // Bob posts Ada's environment id and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await bob.PostAsync("/v1/projects/bootstrap", body)).Status);
    }

    [Fact]
    public async Task Materialization_IsCreatedAndListed_AndRefusedToAnotherAccount()
    {
        var ada = await cell.SignInAsync("Ada");
        var bob = await cell.SignInAsync("Bob");
        var projectId = await EnsureProjectAsync(ada, "materialize");
        var environmentId = (await ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        var body = new { executionEnvironmentId = environmentId, targetRootPath = "/tmp/materialized-shop", title = "Copy shop" };
        var created = await ada.PostAsync($"/v1/projects/{projectId}/materializations", body);
        Assert.Equal(HttpStatusCode.OK, created.Status);
        // The materialization's id is the id of the workspace it creates.
        var workspaceId = created.Json.GetProperty("materialization").GetProperty("id").GetString()!;
        // The materialization is only queued; the test does not wait for it to run.
        Assert.Equal("queued", created.Json.GetProperty("task").GetProperty("state").GetString());

        var listed = Assert.Single((await ada.GetAsync($"/v1/projects/{projectId}/materializations")).Json.GetProperty("items").EnumerateArray());
        Assert.Equal(workspaceId, listed.GetProperty("id").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await bob.PostAsync($"/v1/projects/{projectId}/materializations", body)).Status);
    }
}
