using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>
/// Draft tests of graphs beyond a plain chain, a lone workflow-agent node run on the LLM stand-in
/// (stubs/llm/program), and the instance and package-import mistakes that answer 400.
/// </summary>
public sealed class WorkflowGraphTests(WorkflowCell cell) : IClassFixture<WorkflowCell>
{
    /// <summary>
    /// This is parsed as a JsonObject so it can sit in a JsonArray of nodes or edges.
    /// </summary>
    private static JsonObject Node(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// The run input schema declares route and topic as strings, the inputs these tests send.
    /// </summary>
    private static JsonObject Graph(JsonArray nodes, JsonArray edges) => new()
    {
        ["name"] = "W", ["executionProfile"] = "job", ["trigger"] = new JsonObject { ["kind"] = "manual" },
        ["runInputSchema"] = Node("""{ "type": "object", "properties": { "route": { "type": "string" }, "topic": { "type": "string" } } }"""),
        ["nodes"] = nodes, ["edges"] = edges,
    };

    /// <summary>
    /// Publishing must answer 201 with the version id; otherwise the assert shows the whole reply.
    /// </summary>
    private static async Task<(string Definition, string Version)> PublishAsync(SignedInAccount designer, string workspace, string slug, JsonObject graph)
    {
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = workspace, slug, name = slug, graph })).Json.GetProperty("id").GetString()!;
        var version = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions");
        Assert.True(version.Status == HttpStatusCode.Created, version.ToString());
        return (definition, version.Json.GetProperty("id").GetString()!);
    }

    /// <summary>
    /// Traces are keyed by node id, and ToDictionary throws if a trace repeats an id.
    /// </summary>
    private static Dictionary<string, JsonElement> Traces(CellReply test) =>
        test.Json.GetProperty("nodes").EnumerateArray().ToDictionary(node => node.GetProperty("nodeId").GetString()!);

    // A draft whose condition (on the tested run input) routes to a custom-code step or an approval step is tested with two inputs:
    // the condition and the selected step are traced with the input each took, the step the tester can't run
    // is marked unsupported on that node and the other branch skipped; no version is made.
    [Fact]
    public async Task DraftWithCodeAndApprovalStepsIsTestedNodeByNode()
    {
        var (designer, workspace) = await cell.DesignerAsync();
        var graph = Graph(
            [Node("""{ "id": "route", "kind": "condition", "condition": { "ref": "$.input.run.route", "op": "eq", "value": "code" } }"""),
             Node("""{ "id": "calc", "kind": "custom-code", "code": "return { topic: input.topic };" }"""),
             Node($$"""{ "id": "approve", "kind": "human-approval", "prompt": "Ship it?", "timeoutMs": 60000, "authorized": { "accountId": "{{designer.AccountId}}", "appIds": ["app.dramenex-workflow-designer"] } }"""),
             Node("""{ "id": "done", "kind": "log", "level": "info", "message": "approved" }""")],
            [Node("""{ "from": "route", "to": "calc", "port": "true" }"""), Node("""{ "from": "route", "to": "approve", "port": "false" }"""),
             Node("""{ "from": "approve", "to": "done", "port": "true" }""")]);
        var created = await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = workspace, slug = "routed", name = "routed", graph });
        Assert.True(created.Status == HttpStatusCode.Created, created.ToString());
        var definition = created.Json.GetProperty("id").GetString();

        // route = code makes the condition true and takes the true port to calc.
        var toCode = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/test", new { runInputs = new { route = "code", topic = "apples" } });
        Assert.Equal(HttpStatusCode.OK, toCode.Status);
        var traces = Traces(toCode);
        Assert.Equal(("succeeded", true), (traces["route"].GetProperty("state").GetString(), traces["route"].GetProperty("output").GetProperty("branch").GetBoolean()));
        // The custom-code step is marked unsupported but still traced with its input, whose
        // run.topic is the tested input.
        Assert.Equal(("unsupported", "apples"), (traces["calc"].GetProperty("state").GetString(), traces["calc"].GetProperty("input").GetProperty("run").GetProperty("topic").GetString()));
        // approve is off the taken branch, and done is reached only through approve, so both are
        // skipped.
        Assert.Equal(("skipped", "skipped"), (traces["approve"].GetProperty("state").GetString(), traces["done"].GetProperty("state").GetString()));
        // The test stops at the unsupported node: it becomes the current node and the first
        // diagnostic.
        Assert.Equal(("calc", "dry_run_node_unsupported"), (toCode.Json.GetProperty("currentNodeId").GetString(), toCode.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));
        Assert.Equal("calc", toCode.Json.GetProperty("branches")[0].GetProperty("selectedNodeId").GetString());

        // Any route other than code makes the condition false and selects approve, which is also
        // unsupported. done stays skipped because approve didn't run.
        var toApproval = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/test", new { runInputs = new { route = "review", topic = "pears" } });
        traces = Traces(toApproval);
        Assert.Equal(("succeeded", false), (traces["route"].GetProperty("state").GetString(), traces["route"].GetProperty("output").GetProperty("branch").GetBoolean()));
        Assert.Equal(("unsupported", "pears"), (traces["approve"].GetProperty("state").GetString(), traces["approve"].GetProperty("input").GetProperty("run").GetProperty("topic").GetString()));
        Assert.Equal(("skipped", "skipped"), (traces["calc"].GetProperty("state").GetString(), traces["done"].GetProperty("state").GetString()));
        // Testing a draft makes no version.
        Assert.Equal(0, (await designer.GetAsync($"/vnext/workflow/definitions/{definition}/versions")).Json.GetProperty("value").GetArrayLength());
    }

    // A parallel fork's branches are each evaluated on the fork's input and the all-join takes their outputs in
    // stable-id order, which the log after it passes on.
    [Fact]
    public async Task DraftTestJoinsParallelBranches()
    {
        var (designer, workspace) = await cell.DesignerAsync();
        // b is declared and wired before a, so the join's a-then-b order comes from stable-id
        // ordering, not from declaration order.
        var graph = Graph(
            [Node("""{ "id": "fork", "kind": "parallel", "parallel": { "role": "fork", "maxConcurrency": 2 } }"""),
             Node("""{ "id": "b", "kind": "map", "map": { "kind": "property", "property": "run" } }"""),
             Node("""{ "id": "a", "kind": "map", "map": { "kind": "constant", "value": 7 } }"""),
             Node("""{ "id": "join", "kind": "parallel", "parallel": { "role": "join", "forkNodeId": "fork", "joinPolicy": "all", "resultOrdering": "stable-id" } }"""),
             Node("""{ "id": "done", "kind": "log", "level": "info", "message": "joined" }""")],
            [Node("""{ "from": "fork", "to": "b" }"""), Node("""{ "from": "fork", "to": "a" }"""),
             Node("""{ "from": "b", "to": "join" }"""), Node("""{ "from": "a", "to": "join" }"""), Node("""{ "from": "join", "to": "done" }""")]);
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = workspace, slug = "forked", name = "forked", graph })).Json.GetProperty("id").GetString();

        var test = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/test", new { runInputs = new { topic = "figs" } });
        Assert.True(test.Json.GetProperty("outcome").GetString() == "succeeded", test.Body);
        var joined = Traces(test)["done"].GetProperty("output").GetProperty("branches");
        // Worked order: a gives the constant 7, and b gives the run input object, whose topic is
        // figs.
        Assert.Equal(("a", 7), (joined[0].GetProperty("nodeId").GetString(), joined[0].GetProperty("output").GetInt32()));
        Assert.Equal(("b", "figs"), (joined[1].GetProperty("nodeId").GetString(), joined[1].GetProperty("output").GetProperty("topic").GetString()));
    }

    // A published workflow whose only node is a workflow-agent node runs through the graph dispatcher on the
    // LLM stand-in, twice, each answer computed from that run's input.
    [Fact]
    public async Task LoneWorkflowAgentNodeRunsOnTheStandInLlm()
    {
        var code = await cell.SignInAsync("Ada");
        var (designer, workspace) = await cell.DesignerAsync(code);
        // This runs the built stub assembly from the checkout, so it must already be built in
        // Debug for net10.0.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(LinkedCell.Checkout, "stubs/llm/program/bin/Debug/net10.0/Dramenex.Stubs.Llm.dll"));
        start.ArgumentList.Add("0");
        // The using only releases the handle. The finally kills the whole process tree so the
        // process does not outlive a failed assertion.
        using var llm = System.Diagnostics.Process.Start(start)!;
        try
        {
            // The stub's first line on stdout is taken as its base URL.
            var baseUrl = await llm.StandardOutput.ReadLineAsync();
            // The host's custom provider serves the model a Code client names; the Code account makes the provider
            // account on the stand-in and grants it to the workflow runtime.
            Assert.Equal(HttpStatusCode.OK, (await code.PutAsync("/v1/llm/providers/openai-compatible/models", new { models = new[] { "stand-in" } })).Status);
            // tokenPayload is a JSON string, not a nested object.
            var created = await code.PostAsync("/v1/integrations", new { provider = "openai-compatible", label = "stand-in", authMethodId = "endpoint", tokenPayload = JsonSerializer.Serialize(new { baseUrl, apiKey = "sk-stand-in" }) });
            Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
            var provider = created.Json.GetProperty("id").GetString();
            // The provider is granted to the workflow runtime before any run uses it.
            var granted = await code.PutAsync($"/v1/integrations/{provider}/workflow-runtime-access");
            Assert.True(granted.Status == HttpStatusCode.OK, granted.ToString());

            var agent = Node($$"""{ "id": "ask", "kind": "agent", "agent": "workflow-agent", "providerAccountId": "{{provider}}", "model": "stand-in", "prompt": "Name the topic.", "tools": [], "inputBindings": { "topic": "$.input.topic" } }""");
            var (definition, version) = await PublishAsync(designer, workspace, "asker", Graph([agent], []));
            var instance = (await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version, slug = "asker", trigger = new { kind = "manual" } })).Json.GetProperty("id").GetString();
            // Both runs use one instance, and each answer is checked for its own topic, so an
            // answer can't carry over from the first run.
            foreach (var topic in new[] { "apples", "pears" })
            {
                var started = await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs", new { inputs = new { topic } });
                Assert.Equal(HttpStatusCode.Created, started.Status);
                JsonElement run;
                // This has the same bound as elsewhere: at most 121 reads, 250 ms apart. On
                // timeout, the state assert shows the raw run.
                for (var attempt = 0; ; attempt++)
                {
                    run = (await designer.GetAsync($"/vnext/workflow/runs/{started.Json.GetProperty("id").GetString()}")).Json;
                    if (run.GetProperty("state").GetString() is "succeeded" or "failed" || attempt == 120) break;
                    await Task.Delay(250);
                }
                Assert.True(run.GetProperty("state").GetString() == "succeeded", run.GetRawText());
                // The match is on the compact JSON form, with no spaces around the colon.
                Assert.Contains($"\"topic\":\"{topic}\"", run.GetProperty("result").GetProperty("text").GetString());
            }
        }
        finally
        {
            llm.Kill(entireProcessTree: true);
        }
    }

    // An instance with a desiredState outside the lifecycle's states and a package import applied without a
    // slug are refused with 400 naming the field, as the request's other invalid fields are.
    [Fact]
    public async Task UnknownDesiredStateAndMissingImportSlugAnswer400()
    {
        var (designer, workspace) = await cell.DesignerAsync();
        var (definition, version) = await PublishAsync(designer, workspace, "packed", Graph([Node("""{ "id": "done", "kind": "log", "level": "info", "message": "ready" }""")], []));

        // A desiredState outside the lifecycle's states gives 400, with the code in the first
        // diagnostic.
        var instance = await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version, slug = "sideways", trigger = new { kind = "manual" }, desiredState = "sideways" });
        Assert.Equal((HttpStatusCode.BadRequest, "unknown_lifecycle_state"), (instance.Status, instance.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));

        // The export is taken from the published version, and its package is staged as an import.
        var exported = await designer.PostAsync($"/vnext/workflow/versions/{version}/package-exports", new { packageId = "acme.packed", version = "1.0.0", exportName = "packed", interfaceVersion = 1, approvedMappings = new { } });
        var staged = await designer.PostAsync($"/vnext/workflow/workspaces/{workspace}/package-imports", new { package = exported.Json.GetProperty("package") });
        // Applying the staged import with an empty body gives 400 missing_slug.
        var applied = await designer.PostAsync($"/vnext/workflow/workspaces/{workspace}/package-imports/{staged.Json.GetProperty("id").GetString()}/apply", new { });
        Assert.Equal((HttpStatusCode.BadRequest, "missing_slug"), (applied.Status, applied.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));
    }
}
