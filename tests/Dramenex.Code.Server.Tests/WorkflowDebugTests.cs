using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

public sealed class WorkflowDebugTests(WorkflowCell cell) : IClassFixture<WorkflowCell>
{
    // A draft is started as a debug run with a breakpoint (a repeat of its idempotency key gives the same run), read back
    // (session, admitted source, the draft's debug runs) and stopped; another account is refused.
    [Fact]
    public async Task DraftDebugRunIsStartedReadBackAndStopped()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var other = await cell.SignInAsync("Other", "dramenex-workflow-designer");
        var graph = JsonNode.Parse("""
            { "name": "W", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "n": 21 } } }, { "id": "done", "kind": "log", "level": "info", "message": "ready" } ],
              "edges": [ { "from": "shape", "to": "done", "port": "success" } ] }
            """);
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = account.Workspace, slug = "debugged", name = "debugged", graph })).Json.GetProperty("id").GetString();
        var path = $"/vnext/workflow/definitions/{definition}/draft/debug";
        HttpContent Start()
        {
            var content = JsonContent.Create(new { runInputs = new { }, pauseBeforeNodeIds = new[] { "done" }, confirmSideEffects = true });
            content.Headers.TryAddWithoutValidation("Idempotency-Key", "debug-run-1");
            return content;
        }

        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync(path, Start())).Status);
        var started = await designer.PostAsync(path, Start());
        Assert.Equal(HttpStatusCode.Accepted, started.Status);
        var run = started.Json.GetProperty("run").GetProperty("id").GetString();
        Assert.Equal(run, (await designer.PostAsync(path, Start())).Json.GetProperty("run").GetProperty("id").GetString());

        var session = (await designer.GetAsync($"/vnext/workflow/runs/{run}/debug")).Json.GetProperty("session");
        Assert.Equal((true, "detached", "done"), (session.GetProperty("debugEnabled").GetBoolean(), session.GetProperty("state").GetString(), session.GetProperty("pauseBeforeNodeIds")[0].GetString()));
        var source = (await designer.GetAsync($"/vnext/workflow/runs/{run}/debug/source")).Json;
        Assert.Equal(("draft-snapshot", 2), (source.GetProperty("source").GetProperty("kind").GetString(), source.GetProperty("graph").GetProperty("nodes").GetArrayLength()));
        var listed = (await designer.GetAsync($"{path}/runs")).Json.GetProperty("runs");
        Assert.Equal((1, run), (listed.GetArrayLength(), listed[0].GetProperty("run").GetProperty("id").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/vnext/workflow/runs/{run}/debug")).Status);

        Assert.Equal("cancelled", (await designer.PostAsync($"/vnext/workflow/runs/{run}/cancel")).Json.GetProperty("state").GetString());
        Assert.Equal("cancelled", (await designer.GetAsync($"/vnext/workflow/runs/{run}/debug")).Json.GetProperty("session").GetProperty("state").GetString());
    }
}
