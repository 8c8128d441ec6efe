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
    private static JsonObject Node(string json) => JsonNode.Parse(json)!.AsObject();

    private static JsonObject Graph(JsonArray nodes, JsonArray edges) => new()
    {
        ["name"] = "W", ["executionProfile"] = "job", ["trigger"] = new JsonObject { ["kind"] = "manual" },
        ["runInputSchema"] = Node("""{ "type": "object", "properties": { "route": { "type": "string" }, "topic": { "type": "string" } } }"""),
        ["nodes"] = nodes, ["edges"] = edges,
    };

    private static async Task<(string Definition, string Version)> PublishAsync(SignedInAccount designer, string workspace, string slug, JsonObject graph)
    {
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = workspace, slug, name = slug, graph })).Json.GetProperty("id").GetString()!;
        var version = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions");
        Assert.True(version.Status == HttpStatusCode.Created, version.ToString());
        return (definition, version.Json.GetProperty("id").GetString()!);
    }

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

        var toCode = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/test", new { runInputs = new { route = "code", topic = "apples" } });
        Assert.Equal(HttpStatusCode.OK, toCode.Status);
        var traces = Traces(toCode);
        Assert.Equal(("succeeded", true), (traces["route"].GetProperty("state").GetString(), traces["route"].GetProperty("output").GetProperty("branch").GetBoolean()));
        Assert.Equal(("unsupported", "apples"), (traces["calc"].GetProperty("state").GetString(), traces["calc"].GetProperty("input").GetProperty("run").GetProperty("topic").GetString()));
        Assert.Equal(("skipped", "skipped"), (traces["approve"].GetProperty("state").GetString(), traces["done"].GetProperty("state").GetString()));
        Assert.Equal(("calc", "dry_run_node_unsupported"), (toCode.Json.GetProperty("currentNodeId").GetString(), toCode.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));
        Assert.Equal("calc", toCode.Json.GetProperty("branches")[0].GetProperty("selectedNodeId").GetString());

        var toApproval = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/test", new { runInputs = new { route = "review", topic = "pears" } });
        traces = Traces(toApproval);
        Assert.Equal(("succeeded", false), (traces["route"].GetProperty("state").GetString(), traces["route"].GetProperty("output").GetProperty("branch").GetBoolean()));
        Assert.Equal(("unsupported", "pears"), (traces["approve"].GetProperty("state").GetString(), traces["approve"].GetProperty("input").GetProperty("run").GetProperty("topic").GetString()));
        Assert.Equal(("skipped", "skipped"), (traces["calc"].GetProperty("state").GetString(), traces["done"].GetProperty("state").GetString()));
        Assert.Equal(0, (await designer.GetAsync($"/vnext/workflow/definitions/{definition}/versions")).Json.GetProperty("value").GetArrayLength());
    }

    // An instance with a desiredState outside the lifecycle's states and a package import applied without a
    // slug are refused with 400 naming the field, as the request's other invalid fields are.
    [Fact]
    public async Task UnknownDesiredStateAndMissingImportSlugAnswer400()
    {
        var (designer, workspace) = await cell.DesignerAsync();
        var (definition, version) = await PublishAsync(designer, workspace, "packed", Graph([Node("""{ "id": "done", "kind": "log", "level": "info", "message": "ready" }""")], []));

        var instance = await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version, slug = "sideways", trigger = new { kind = "manual" }, desiredState = "sideways" });
        Assert.Equal((HttpStatusCode.BadRequest, "unknown_lifecycle_state"), (instance.Status, instance.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));

        var exported = await designer.PostAsync($"/vnext/workflow/versions/{version}/package-exports", new { packageId = "acme.packed", version = "1.0.0", exportName = "packed", interfaceVersion = 1, approvedMappings = new { } });
        var staged = await designer.PostAsync($"/vnext/workflow/workspaces/{workspace}/package-imports", new { package = exported.Json.GetProperty("package") });
        var applied = await designer.PostAsync($"/vnext/workflow/workspaces/{workspace}/package-imports/{staged.Json.GetProperty("id").GetString()}/apply", new { });
        Assert.Equal((HttpStatusCode.BadRequest, "missing_slug"), (applied.Status, applied.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));
    }
}
