using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>v1 dramenex-action nodes carried by the machine gateway: notify, files (stat) and spawn-session in Ada's workspace on her linked machine.</summary>
public sealed class WorkflowActionNodeTests(CommandCell cell) : IClassFixture<CommandCell>
{
    /// <summary>Saves, deploys and runs a v1 workflow with the one action node in a new workspace of Ada's; returns the finished run and the folder.</summary>
    private async Task<(SignedInAccount Designer, JsonElement Run, string Folder)> RunAsync(object node, Action<string>? prepare = null)
    {
        var folder = Directory.CreateTempSubdirectory("dramenex-action-").FullName;
        prepare?.Invoke(folder);
        var project = await cell.Ada.PostAsync("/v1/projects", new { title = "Actions", workspace = new { cwd = folder, executionEnvironmentId = cell.EnvironmentId } });
        Assert.True(project.Status == HttpStatusCode.Created, project.ToString());
        var workspace = project.Json.GetProperty("project").GetProperty("initialWorkspaceId").GetString();
        var designer = await cell.SignInDesignerAsync(cell.Ada);
        var workflow = $"/v1/workspaces/{workspace}/workflows/act-{Guid.NewGuid().ToString("N")[..8]}";
        var saved = await designer.PutAsync(workflow, new { name = "act", trigger = new { kind = "manual" }, edges = Array.Empty<object>(), nodes = new[] { node } });
        Assert.True(saved.Status == HttpStatusCode.OK, saved.ToString());
        Assert.Equal(HttpStatusCode.OK, (await designer.PostAsync(workflow + "/deploy")).Status);
        var run = $"{workflow}/runs/{(await designer.PostAsync(workflow + "/run", new { })).Json.GetProperty("id").GetString()}";
        for (var attempt = 0; ; attempt++, await Task.Delay(250))
        {
            var read = (await designer.GetAsync(run)).Json;
            if (read.GetProperty("state").GetString() is "succeeded" or "failed" or "cancelled" || attempt == 120) return (designer, read, folder);
        }
    }

    private static JsonElement NodeOutput(JsonElement run)
    {
        Assert.True(run.GetProperty("state").GetString() == "succeeded", run.ToString());
        return JsonDocument.Parse(run.GetProperty("nodes")[0].GetProperty("outputJson").GetString()!).RootElement;
    }

    // A notify node's message is recorded as the run's workflow.notification event, which the account reads from /v1/events.
    [Fact]
    public async Task NotifyNodeRecordsTheRunsNotification()
    {
        var (designer, run, _) = await RunAsync(new { id = "tell", kind = "dramenex-action", action = "notify", message = "build done" });

        var output = NodeOutput(run);
        Assert.True(output.GetProperty("notified").GetBoolean());
        var events = (await designer.GetAsync($"/v1/events?cursor={output.GetProperty("cursor").GetInt64() - 1}")).Json.GetProperty("events");
        var recorded = events.EnumerateArray().Single(item => item.GetProperty("eventId").GetString() == output.GetProperty("eventId").GetString());
        Assert.Equal(("workflow.notification", run.GetProperty("id").GetString(), "build done"),
            (recorded.GetProperty("type").GetString(), recorded.GetProperty("subject").GetProperty("id").GetString(), recorded.GetProperty("data").GetProperty("message").GetString()));
    }

    // A files node stats a path of the workspace's folder on the machine; a missing path fails the run.
    [Fact]
    public async Task FilesNodeStatsThePathInTheWorkspaceFolder()
    {
        var (_, run, folder) = await RunAsync(new { id = "stat", kind = "dramenex-action", action = "files", path = "notes.txt" },
            folder => File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello"));

        var output = NodeOutput(run);
        Assert.Equal((Path.Combine(folder, "notes.txt"), "file", 5L), (output.GetProperty("path").GetString(), output.GetProperty("kind").GetString(), output.GetProperty("size").GetInt64()));

        var (_, missing, _) = await RunAsync(new { id = "stat", kind = "dramenex-action", action = "files", path = "absent.txt" });
        Assert.Equal("failed", missing.GetProperty("state").GetString());
    }

    // A spawn-session node whose target is the machine's environment creates a session in the workflow's project
    // on the project's workspace there, which reads back through GET /v1/sessions/{id}.
    [Fact]
    public async Task SpawnSessionNodeCreatesASessionInTheProject()
    {
        var (designer, run, _) = await RunAsync(new { id = "spawn", kind = "dramenex-action", action = "spawn-session", targetId = cell.EnvironmentId });

        var output = NodeOutput(run);
        var session = await designer.GetAsync($"/v1/sessions/{output.GetProperty("sessionId").GetString()}");
        Assert.True(session.Status == HttpStatusCode.OK, session.ToString());
        Assert.Equal((output.GetProperty("projectId").GetString(), cell.EnvironmentId), (session.Json.GetProperty("projectId").GetString(), session.Json.GetProperty("executionEnvironmentId").GetString()));
    }
}
