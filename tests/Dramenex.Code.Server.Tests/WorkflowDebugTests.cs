using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

public sealed class WorkflowDebugTests(WorkflowCell cell) : IClassFixture<WorkflowCell>
{
    private static async Task<JsonElement> UntilAsync(SignedInAccount designer, string? run, string state)
    {
        for (var attempt = 0; ; attempt++)
        {
            var read = (await designer.GetAsync($"/vnext/workflow/runs/{run}")).Json;
            // The && binds tighter than ||, so at attempt 120 (the 121st read) the last read is
            // returned whatever its state. That is at most 120 waits of 250 ms, about 30 s, and
            // the caller's state assertion then shows the timeout. A failed run also returns at
            // once.
            if (read.GetProperty("state").GetString() is var current && (current == state || current == "failed") || attempt == 120) return read;
            await Task.Delay(250);
        }
    }

    // A draft is started as a debug run with a breakpoint (a repeat of its idempotency key gives the same run) and pauses
    // before the breakpoint node; it is read back (session, admitted source, the draft's debug runs), an unknown command
    // is refused, a step runs the node and pauses before the next, a resume runs it to success; another account is
    // refused; a second debug run is stopped.
    [Fact]
    public async Task DraftDebugRunPausesAtItsBreakpointStepsResumesAndIsStopped()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var other = (await cell.DesignerAsync()).Designer;
        var graph = JsonNode.Parse("""
            { "name": "W", "executionProfile": "job", "trigger": { "kind": "manual" },
              "nodes": [ { "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "n": 21 } } }, { "id": "mid", "kind": "log", "level": "info", "message": "mid" }, { "id": "done", "kind": "log", "level": "info", "message": "ready" } ],
              "edges": [ { "from": "shape", "to": "mid", "port": "success" }, { "from": "mid", "to": "done", "port": "success" } ] }
            """);
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = account.Workspace, slug = "debugged", name = "debugged", graph })).Json.GetProperty("id").GetString();
        var path = $"/vnext/workflow/definitions/{definition}/draft/debug";
        // Each call makes new content carrying the given Idempotency-Key. The run pauses before
        // mid.
        HttpContent Start(string key)
        {
            var content = JsonContent.Create(new { runInputs = new { }, pauseBeforeNodeIds = new[] { "mid" }, confirmSideEffects = true });
            content.Headers.TryAddWithoutValidation("Idempotency-Key", key);
            return content;
        }

        // Another account can't see the definition and gets 404. Its attempt does not claim the
        // key, since the designer's start with the same key is accepted next.
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync(path, Start("debug-run-1"))).Status);
        var started = await designer.PostAsync(path, Start("debug-run-1"));
        Assert.Equal(HttpStatusCode.Accepted, started.Status);
        var run = started.Json.GetProperty("run").GetProperty("id").GetString();
        // A repeat of the key returns the first run rather than starting another.
        Assert.Equal(run, (await designer.PostAsync(path, Start("debug-run-1"))).Json.GetProperty("run").GetProperty("id").GetString());

        Assert.Equal("waiting", (await UntilAsync(designer, run, "waiting")).GetProperty("state").GetString());
        var session = (await designer.GetAsync($"/vnext/workflow/runs/{run}/debug")).Json.GetProperty("session");
        Assert.Equal((true, "paused", "mid"), (session.GetProperty("debugEnabled").GetBoolean(), session.GetProperty("state").GetString(), session.GetProperty("lastBoundary").GetProperty("nodeId").GetString()));
        var source = (await designer.GetAsync($"/vnext/workflow/runs/{run}/debug/source")).Json;
        Assert.Equal(("draft-snapshot", 3), (source.GetProperty("source").GetProperty("kind").GetString(), source.GetProperty("graph").GetProperty("nodes").GetArrayLength()));
        var listed = (await designer.GetAsync($"{path}/runs")).Json.GetProperty("runs");
        // Only one run is listed, so the repeated start made none.
        Assert.Equal((1, run), (listed.GetArrayLength(), listed[0].GetProperty("run").GetProperty("id").GetString()));
        // Another account is answered 404 rather than 403 on both the debug read and a debug
        // command.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/vnext/workflow/runs/{run}/debug")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync($"/vnext/workflow/runs/{run}/debug", new { command = "resume" })).Status);

        // An unknown command is answered in the body with ok false and an error code; only the
        // body is checked.
        var refused = (await designer.PostAsync($"/vnext/workflow/runs/{run}/debug", new { command = "jump" })).Json;
        Assert.Equal((false, "unknown_debug_command"), (refused.GetProperty("ok").GetBoolean(), refused.GetProperty("error").GetProperty("code").GetString()));
        Assert.True((await designer.PostAsync($"/vnext/workflow/runs/{run}/debug", new { command = "step", nodeId = "mid" })).Json.GetProperty("ok").GetBoolean());
        Assert.Equal("waiting", (await UntilAsync(designer, run, "waiting")).GetProperty("state").GetString());
        // After the step, the boundary moves from mid to done, the node after it.
        Assert.Equal("done", (await designer.GetAsync($"/vnext/workflow/runs/{run}/debug")).Json.GetProperty("session").GetProperty("lastBoundary").GetProperty("nodeId").GetString());
        Assert.True((await designer.PostAsync($"/vnext/workflow/runs/{run}/debug", new { command = "resume" })).Json.GetProperty("ok").GetBoolean());
        var finished = await UntilAsync(designer, run, "succeeded");
        // 21 is the shape node's constant, and the two log nodes after it leave it as the run's
        // result.
        Assert.Equal(("succeeded", 21), (finished.GetProperty("state").GetString(), finished.GetProperty("result").GetProperty("n").GetInt32()));

        // A new key starts a separate debug run. It is cancelled without any debug command, and
        // its debug session reports cancelled too.
        var second = (await designer.PostAsync(path, Start("debug-run-2"))).Json.GetProperty("run").GetProperty("id").GetString();
        Assert.Equal("cancelled", (await designer.PostAsync($"/vnext/workflow/runs/{second}/cancel")).Json.GetProperty("state").GetString());
        Assert.Equal("cancelled", (await designer.GetAsync($"/vnext/workflow/runs/{second}/debug")).Json.GetProperty("session").GetProperty("state").GetString());
    }
}
