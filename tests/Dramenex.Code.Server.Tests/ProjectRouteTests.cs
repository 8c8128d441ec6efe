using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>The cell's project, workspace, session, analytics and integration routes (BundledLocalRuntime.2.Projects), through the running cell.</summary>
public sealed class ProjectRouteTests(ProjectRouteTests.Cell cell) : IClassFixture<ProjectRouteTests.Cell>
{
    public sealed class Cell() : RunningCell();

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
        var environmentId = (await ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        var workspace = await ada.PostAsync("/v1/workspaces", new { projectId, title = "main", cwd = "/tmp", executionEnvironmentId = environmentId });
        Assert.Equal(HttpStatusCode.Created, workspace.Status);
        var workspaceId = workspace.Json.GetProperty("id").GetString();

        Assert.Contains(projectId, (await ada.GetAsync("/v1/projects")).Body);
        Assert.Contains(workspaceId!, (await ada.GetAsync("/v1/workspaces")).Body);
        Assert.DoesNotContain(projectId, (await bob.GetAsync("/v1/projects")).Body);
        Assert.DoesNotContain(workspaceId!, (await bob.GetAsync("/v1/workspaces")).Body);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/v1/projects/{projectId}")).Status);
        Assert.Equal(JsonValueKind.Null, (await bob.DeleteAsync($"/v1/projects/{projectId}")).Json.GetProperty("deleted").ValueKind);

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

        Assert.Equal(HttpStatusCode.NotFound, (await bob.PostAsync("/v1/analytics/events", usage)).Status);
        Assert.True((await ada.PostAsync("/v1/analytics/events", usage)).Json.GetProperty("accepted").GetBoolean());
        CellReply summary = null!;
        for (var attempt = 0; attempt < 40; attempt++)
        {
            summary = await ada.GetAsync("/v1/analytics/summary");
            if (summary.Json.GetProperty("items").GetArrayLength() > 0) break;
            await Task.Delay(250);
        }
        var item = Assert.Single(summary.Json.GetProperty("items").EnumerateArray());
        Assert.Equal("gpt-test", item.GetProperty("model").GetString());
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
    }
}
