using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// Project intelligence processes from the started cell, on the LLM stand-in: a project (its folder
/// holding a README and a Makefile, a git repository), workspace and session of Ada's linked machine made through the routes, project
/// intelligence enabled and the workflow runtime granted the stand-in integration, as a client does.
/// </summary>
public sealed class ProjectIntelligenceProcessTests(ChatCell cell) : IClassFixture<ChatCell>
{
    private async Task<(string ProjectId, string SessionId)> ProjectAsync(string title)
    {
        // Each call gets its own new temporary folder, so every project reads a separate
        // repository.
        var folder = Directory.CreateTempSubdirectory("dramenex-pi-").FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "README.md"), "# Shop\nA small shop for sellers. Build it with make.\n");
        await File.WriteAllTextAsync(Path.Combine(folder, "Makefile"), "all:\n\ttrue\n");
        // Project intelligence reads the folder as a repository on its branch.
        ExecutionSourceGatewayTests.Git(folder, "init", "-q", "-b", "main");
        ExecutionSourceGatewayTests.Git(folder, "add", ".");
        // The -c options give this one commit an author identity, so it succeeds on a machine with
        // no git user configured.
        ExecutionSourceGatewayTests.Git(folder, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "-m", "one");
        var created = await cell.Ada.PostAsync("/v1/projects", new { title, workspace = new { cwd = folder, executionEnvironmentId = cell.EnvironmentId } });
        Assert.True(created.Status == HttpStatusCode.Created, created.ToString());
        var project = created.Json.GetProperty("project");
        var projectId = project.GetProperty("id").GetString()!;
        var session = await cell.Ada.PostAsync("/v1/sessions", new { tag = "pi-" + title, metadata = "m", projectId, workspaceId = project.GetProperty("initialWorkspaceId").GetString() });
        var sessionId = session.Json.GetProperty("session").GetProperty("id").GetString()!;
        // Each of these three setup steps must answer OK, so a setup failure stops the test before
        // any process is started.
        Assert.Equal(HttpStatusCode.OK, (await cell.Ada.PostAsync($"/v1/sessions/{sessionId}/active", new { active = true })).Status);
        Assert.Equal(HttpStatusCode.OK, (await cell.Ada.PatchAsync($"/v1/projects/{projectId}", new { projectIntelligenceEnabled = true })).Status);
        Assert.Equal(HttpStatusCode.OK, (await cell.Ada.PutAsync($"/v1/integrations/{cell.IntegrationId}/workflow-runtime-access", new { })).Status);
        return (projectId, sessionId);
    }

    /// <summary>
    /// The operation id comes from the mode, so "review" always starts as "op-review".
    /// </summary>
    private Task<CellReply> StartAsync(string projectId, string sessionId, string mode) =>
        cell.Ada.PostAsync($"/v1/projects/{projectId}/intelligence/processes", new { mode, sessionId, operationId = "op-" + mode, providerAccountId = cell.IntegrationId, model = "stand-in" });

    // Runs the process to its end, answering each question it asks through the human-task routes.
    private async Task<JsonElement> RunAsync(string projectId, string sessionId, string mode, Dictionary<string, object> answers)
    {
        var started = await StartAsync(projectId, sessionId, mode);
        Assert.True(started.Status == HttpStatusCode.OK, started.ToString());
        var (runId, instanceId) = (started.Json.GetProperty("id").GetString(), started.Json.GetProperty("instanceId").GetString());
        var answered = new HashSet<string>();
        // The loop makes at most 240 polls 500 ms apart, so a process gets about two minutes
        // before the TimeoutException.
        for (var attempt = 0; attempt < 240; attempt++)
        {
            var run = (await cell.Ada.GetAsync($"/vnext/workflow/runs/{runId}")).Json;
            var state = run.GetProperty("state").GetString();
            // Any state other than these three is final, and the run is returned as-is for the
            // caller to assert on.
            if (state is not ("queued" or "running" or "waiting")) return run;
            if (state == "waiting")
                foreach (var task in (await cell.Ada.GetAsync($"/vnext/workflow/instances/{instanceId}/human-tasks")).Json.GetProperty("actions").EnumerateArray())
                {
                    var taskId = task.GetProperty("id").GetString()!;
                    // A task already answered can show up again on a later poll. HashSet.Add
                    // returns false for it, so each task is answered only once.
                    if (!answered.Add(taskId)) continue;
                    // Answers are looked up by the task's node id. A question with no entry throws
                    // KeyNotFoundException, so the dictionary must cover every question the mode
                    // asks.
                    var reply = await cell.Ada.PostAsync($"/vnext/workflow/human-tasks/{taskId}/respond", answers[task.GetProperty("nodeId").GetString()!]);
                    Assert.True(reply.Json.GetProperty("resumed").GetBoolean(), reply.ToString());
                }
            await Task.Delay(500);
        }
        throw new TimeoutException($"the {mode} process did not end");
    }

    /// <summary>
    /// Records are filtered by kind on the client, and only their payloads are returned.
    /// </summary>
    private async Task<List<JsonElement>> RecordsAsync(string projectId, string kind) =>
        [.. (await cell.Ada.GetAsync($"/v1/projects/{projectId}/intelligence/records")).Json.GetProperty("records").EnumerateArray()
            .Where(record => record.GetProperty("recordKind").GetString() == kind).Select(record => record.GetProperty("payload"))];

    [Fact]
    public async Task Onboarding_AsksItsQuestions_DraftsOnTheStandIn_AndTheAcceptedBaselineReadsBack()
    {
        var (projectId, sessionId) = await ProjectAsync("onboarding");
        // Each text answer gets a fresh 32-hex-digit key, while the skip and accept replies use
        // fixed keys.
        object Answer(string text) => new { choiceId = "answer", value = text, idempotencyKey = Guid.NewGuid().ToString("N") };
        var run = await RunAsync(projectId, sessionId, "onboarding", new()
        {
            ["purpose"] = Answer("A shop for small sellers."), ["areas"] = new { choiceId = "skip", idempotencyKey = "areas" },
            ["rules"] = Answer("Keep it small."), ["procedures"] = Answer("Run make."),
            ["confirm"] = new { choiceId = "accept", idempotencyKey = "confirm" },
        });

        Assert.True(run.GetProperty("state").GetString() == "succeeded", run.ToString());
        var draft = Assert.Single(await RecordsAsync(projectId, "mapping_draft"));
        Assert.Equal("accepted", draft.GetProperty("status").GetString());
        // The compose agent's summary is the stand-in's answer to the source page it read.
        Assert.StartsWith("Tool result:", draft.GetProperty("summary").GetString());
        var claims = await RecordsAsync(projectId, "claim");
        Assert.Contains(claims, claim => claim.GetProperty("value").GetString() == "A shop for small sellers." && claim.GetProperty("lifecycle").GetString() == "active");
        // Three claims, as many as the text answers given above.
        Assert.Equal(3, draft.GetProperty("claimIds").GetArrayLength());
        Assert.Single(await RecordsAsync(projectId, "publication_manifest"));
        // The skipped question is still recorded, with the status answered.
        Assert.Contains(await RecordsAsync(projectId, "clarification"), question => question.GetProperty("stageId").GetString() == "areas" && question.GetProperty("status").GetString() == "answered");
        var activity = (await cell.Ada.GetAsync($"/v1/projects/{projectId}/intelligence/activity")).Json.GetProperty("items").EnumerateArray().ToList();
        Assert.Contains(activity, item => item.GetProperty("kind").GetString() == "claim_updated");
    }

    [Fact]
    public async Task Review_InspectsAndChallengesOnTheStandIn_RunsToItsEnd_AndAnUnknownModeIsRefused()
    {
        var (projectId, sessionId) = await ProjectAsync("review");
        var run = await RunAsync(projectId, sessionId, "review", new() { ["featureReview"] = new { choiceId = "skip", idempotencyKey = "features" } });

        Assert.True(run.GetProperty("state").GetString() == "succeeded", run.ToString());
        var mapping = Assert.Single(await RecordsAsync(projectId, "mapping_run"));
        // The Makefile is read but not interpreted, so its coverage, and with it the mapping run, stays partial.
        Assert.Equal("partial", mapping.GetProperty("status").GetString());
        // Order() sorts the stage ids, so the assertion does not depend on the order in which
        // records are listed.
        Assert.Equal(["discover", "review"], (await RecordsAsync(projectId, "mapping_stage")).Select(stage => stage.GetProperty("stageId").GetString()).Order());
        var activity = (await cell.Ada.GetAsync($"/v1/projects/{projectId}/intelligence/activity")).Json.GetProperty("items").EnumerateArray();
        Assert.Contains(activity, item => item.GetProperty("kind").GetString() == "source_captured");

        // This runs on the same project after the review has finished. "audit" is not a mode, so
        // the start is refused with 400.
        var unknown = await StartAsync(projectId, sessionId, "audit");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
    }
}
