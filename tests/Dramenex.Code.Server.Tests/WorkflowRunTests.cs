using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

/// <summary>
/// The running cell with the systemd-run stand-in on PATH, the TypeScript toolchain stand-in
/// (stubs/workflow-typescript, built into a temporary bundle) in DRAMENEX_WORKFLOW_TYPESCRIPT_ROOT and
/// the development-layout extension host trust (as ExtensionCell) for the installed tool extension.
/// </summary>
public sealed class WorkflowCell() : RunningCell(
    ("PATH", Path.Combine(Stubs, "systemd-run") + ":" + Environment.GetEnvironmentVariable("PATH")),
    ("DRAMENEX_WORKFLOW_TYPESCRIPT_ROOT", TypeScriptBundle()),
    ("DRAMENEX_EXTENSION_HOST_TRUST", "development-layout"),
    ("DRAMENEX_SUITE_DEVELOPMENT_MODE", "1"),
    ("DRAMENEX_INSTALLED_APPLICATIONS", "app.dramenex-code,app.dramenex-workflow-designer"))
{
    private static string Stubs
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory!.FullName, "stubs", "workflow-typescript"))) directory = directory.Parent;
            return Path.Combine(directory.FullName, "stubs");
        }
    }

    private static string TypeScriptBundle()
    {
        var stub = Path.Combine(Stubs, "workflow-typescript");
        // A new GUID-suffixed temp folder for every cell, so two cells never build into the same
        // bundle folder.
        var parent = Path.Combine(Path.GetTempPath(), "dramenex-workflow-typescript-" + Guid.NewGuid().ToString("N"));
        // Several test classes share this cell kind: one npm ci at a time, or one wipes node_modules under another's build.
        lock (NpmInstall)
        {
            // The install check sits inside the lock. A class that waited therefore sees the
            // finished node_modules and skips npm ci instead of wiping it.
            if (!Directory.Exists(Path.Combine(stub, "node_modules", "typescript"))) Run("npm", "ci", "--no-audit", "--no-fund", "--prefix", stub);
            // The bundle is built for every cell even when the install was reused; only the output
            // folder differs.
            Run("node", Path.Combine(stub, "build-bundle.mjs"), parent);
        }
        return parent;
    }

    /// <summary>
    /// Static, so every WorkflowCell in the test process shares this one lock, whichever test class
    /// created it.
    /// </summary>
    private static readonly object NpmInstall = new();

    private static void Run(string file, params string[] arguments)
    {
        // Only standard output is redirected. Standard error still goes to the test console, where
        // build and install failures show up.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true })!;
        // Output is drained before waiting. If WaitForExit came first, a child that fills the
        // redirected pipe would block and never exit.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the cell's construction, so every test of the fixture's class
        // fails with it.
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>A Code account (the one given, or a new one) with a project workspace made through the routes, and the Workflow Designer opened on it.</summary>
    public async Task<(SignedInAccount Designer, string Workspace)> DesignerAsync(SignedInAccount? code = null)
    {
        // Each call without an account signs in a fresh one, so tests calling DesignerAsync()
        // twice get two separate accounts.
        code ??= await SignInAsync("Des");
        // The tuple is evaluated left to right, so the Designer sign-in happens before the project
        // is created.
        return (await SignInDesignerAsync(code), await WorkspaceAsync(code));
    }

    /// <summary>A project of the account with its first workspace on the account's execution environment (POST /v1/projects).</summary>
    public static async Task<string> WorkspaceAsync(SignedInAccount code)
    {
        // Takes the first listed execution environment, so the account must already have at least
        // one.
        var environment = (await code.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        var project = await code.PostAsync("/v1/projects", new { title = "Project", workspace = new { cwd = "/tmp", executionEnvironmentId = environment } });
        // The response text is the assertion message, so a refused project shows its body.
        Assert.True(project.Status == HttpStatusCode.Created, project.ToString());
        return project.Json.GetProperty("project").GetProperty("initialWorkspaceId").GetString()!;
    }
}

public sealed class WorkflowRunTests(WorkflowCell cell) : IClassFixture<WorkflowCell>
{
    /// <summary>
    /// Chains the nodes in the order given. Each edge leaves a human-approval node on its "true"
    /// port and any other node on "success". Graph(Shape, done) gives the single edge shape→done on
    /// "success"; one node gives no edges.
    /// </summary>
    private static JsonObject Graph(params JsonObject[] nodes)
    {
        var edges = new JsonArray();
        for (var index = 1; index < nodes.Length; index++)
            edges.Add(new JsonObject { ["from"] = nodes[index - 1]["id"]!.GetValue<string>(), ["to"] = nodes[index]["id"]!.GetValue<string>(), ["port"] = nodes[index - 1]["kind"]!.GetValue<string>() == "human-approval" ? "true" : "success" });
        return new JsonObject { ["name"] = "W", ["executionProfile"] = "job", ["trigger"] = new JsonObject { ["kind"] = "manual" }, ["nodes"] = new JsonArray(nodes), ["edges"] = edges };
    }

    private static JsonObject Node(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// A getter, not a field, so each use gets a new JsonObject. A System.Text.Json node can have
    /// only one parent, and reusing one object in two graphs would throw.
    /// </summary>
    private static JsonObject Shape => Node("""{ "id": "shape", "kind": "map", "map": { "kind": "constant", "value": { "n": 21 } } }""");

    /// <summary>Creates and publishes a definition and binds a manual instance; returns (definition, instance).</summary>
    private static async Task<(string Definition, string Instance)> PublishAsync((SignedInAccount Designer, string Workspace) account, string slug, JsonObject graph)
    {
        var designer = account.Designer;
        // The definition response is not checked here. A refused definition surfaces as a missing
        // "id" or as the version assertion below.
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = account.Workspace, slug, name = slug, graph })).Json.GetProperty("id").GetString()!;
        var version = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions");
        Assert.Equal(HttpStatusCode.Created, version.Status);
        // The instance response is not checked either; a caller that needs it running relies on
        // the later run assertions.
        var instance = await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version.Json.GetProperty("id").GetString(), slug, trigger = new { kind = "manual" } });
        return (definition, instance.Json.GetProperty("id").GetString()!);
    }

    private static async Task<JsonElement> RunAsync(SignedInAccount designer, string instance, params string[] until)
    {
        var run = await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs", new { inputs = new { } });
        Assert.Equal(HttpStatusCode.Created, run.Status);
        return await UntilAsync(designer, run.Json.GetProperty("id").GetString()!, until);
    }

    private static async Task<JsonElement> UntilAsync(SignedInAccount designer, string run, params string[] states)
    {
        // Up to 121 reads 250 ms apart, about 30 s. After that the last read is returned whatever
        // its state, and the caller's assertion reports it.
        for (var attempt = 0; ; attempt++)
        {
            var read = (await designer.GetAsync($"/vnext/workflow/runs/{run}")).Json;
            // The states are the ones a test is waiting for. An unexpected terminal state, such as
            // "failed" when only "waiting" is listed, keeps polling until the limit.
            if (states.Contains(read.GetProperty("state").GetString()) || attempt == 120) return read;
            await Task.Delay(250);
        }
    }

    // A published version is exported as a portable package and read as a package source; a caller whose
    // sub-workflow node maps to that export is exported too, imported and applied as a new definition whose
    // node calls the instance chosen for it (of two; without a choice apply is refused); another account is refused.
    [Fact]
    public async Task PackageExportedAndImportedAsANewDefinition()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var (definition, instance) = await PublishAsync(account, "packed", Graph(Shape, Node("""{ "id": "done", "kind": "log", "level": "info", "message": "ready" }""")));
        // The definition has exactly one published version, so [0] is that version.
        var version = (await designer.GetAsync($"/vnext/workflow/definitions/{definition}/versions")).Json.GetProperty("value")[0].GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.OK, (await designer.GetAsync($"/vnext/workflow/versions/{version}/package-source")).Status);
        // The first export has no sub-workflow nodes, so it approves no mappings.
        var exported = await designer.PostAsync($"/vnext/workflow/versions/{version}/package-exports", new { packageId = "acme.packed", version = "1.0.0", exportName = "packed", interfaceVersion = 1, approvedMappings = new { } });
        Assert.Equal(HttpStatusCode.Created, exported.Status);
        var export = exported.Json.GetProperty("export").GetProperty("id").GetString()!;
        var listed = (await designer.GetAsync($"/vnext/workflow/workspaces/{account.Workspace}/package-exports")).Json.GetProperty("items");
        Assert.Equal(export, listed[0].GetProperty("id").GetString());

        // The caller's node points at the first instance and the exported version, so its mapping
        // below can name the first export.
        var (caller, _) = await PublishAsync(account, "caller", Graph(Node($$"""{ "id": "sub", "kind": "sub-workflow", "subWorkflow": "{{instance}}", "instanceId": "{{instance}}", "versionId": "{{version}}" }""")));
        var callerVersion = (await designer.GetAsync($"/vnext/workflow/definitions/{caller}/versions")).Json.GetProperty("value")[0].GetProperty("id").GetString();
        var callerPackage = await designer.PostAsync($"/vnext/workflow/versions/{callerVersion}/package-exports", new { packageId = "acme.caller", version = "1.0.0", exportName = "caller", interfaceVersion = 1, approvedMappings = new Dictionary<string, string> { ["sub"] = export } });
        Assert.Equal(HttpStatusCode.Created, callerPackage.Status);
        var staged = await designer.PostAsync($"/vnext/workflow/workspaces/{account.Workspace}/package-imports", new { package = callerPackage.Json.GetProperty("package") });
        Assert.Equal(HttpStatusCode.Created, staged.Status);
        var import = $"/vnext/workflow/workspaces/{account.Workspace}/package-imports/{staged.Json.GetProperty("id").GetString()}";
        Assert.True((await designer.PostAsync(import + "/resolve")).Json.GetProperty("canApply").GetBoolean());
        // Apply is refused here because two instances now exist for the sub-workflow node. Without
        // compositeInstances there is no single instance to bind.
        Assert.Equal(HttpStatusCode.BadRequest, (await designer.PostAsync(import + "/apply", new { slug = "caller-copy" })).Status);
        // A second instance of the same definition and version. It is the one chosen for the node,
        // so the assertion below can tell it apart from the first.
        var chosen = (await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version, slug = "packed-two", trigger = new { kind = "manual" } })).Json.GetProperty("id").GetString();
        var applied = await designer.PostAsync(import + "/apply", new { slug = "caller-copy", compositeInstances = new Dictionary<string, string> { ["sub"] = chosen! } });
        Assert.Equal(HttpStatusCode.OK, applied.Status);
        var created = applied.Json.GetProperty("definition").GetProperty("id").GetString();
        Assert.NotEqual(caller, created);
        Assert.Equal("caller", (await designer.GetAsync($"/vnext/workflow/definitions/{created}")).Json.GetProperty("name").GetString());
        var node = (await designer.GetAsync($"/vnext/workflow/definitions/{created}/draft")).Json.GetProperty("graph").GetProperty("nodes")[0];
        Assert.Equal(("sub-workflow", chosen, version), (node.GetProperty("kind").GetString(), node.GetProperty("instanceId").GetString(), node.GetProperty("versionId").GetString()));
        // The import has already been applied once, so a second apply conflicts even with a valid
        // choice.
        Assert.Equal(HttpStatusCode.Conflict, (await designer.PostAsync(import + "/apply", new { slug = "caller-again", compositeInstances = new Dictionary<string, string> { ["sub"] = instance } })).Status);

        var other = (await cell.DesignerAsync()).Designer;
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync($"/vnext/workflow/versions/{version}/package-exports", new { packageId = "x", version = "1.0.0", exportName = "x", interfaceVersion = 1, approvedMappings = new { } })).Status);
        // Only "not OK" is asserted for another account reading the import, so any refusal status
        // passes.
        Assert.NotEqual(HttpStatusCode.OK, (await other.GetAsync(import)).Status);
    }

    // A published instance is run now and read back with its output; another account reads it as missing.
    [Fact]
    public async Task RunNowRunsThePublishedInstanceAndReadsItBack()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var (_, instance) = await PublishAsync(account, "hello", Graph(Shape, Node("""{ "id": "done", "kind": "log", "level": "info", "message": "ready" }""")));

        var run = await RunAsync(designer, instance, "succeeded", "failed");
        // 21 comes straight from Shape's constant; the log node does not change the result.
        Assert.Equal(("succeeded", 21), (run.GetProperty("state").GetString(), run.GetProperty("result").GetProperty("n").GetInt32()));
        var listed = (await designer.GetAsync($"/vnext/workflow/instances/{instance}/runs")).Json.GetProperty("items");
        Assert.Equal(run.GetProperty("id").GetString(), listed[0].GetProperty("id").GetString());
        var other = await cell.SignInAsync("Other");
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/vnext/workflow/runs/{run.GetProperty("id").GetString()}")).Status);
    }

    // A finished run's inspection shows its node attempts and output; a log written to it is exported; its slug resolves.
    [Fact]
    public async Task RunInspectionLogExportAndSlug()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var (_, instance) = await PublishAsync(account, "seen", Graph(Shape, Node("""{ "id": "done", "kind": "log", "level": "info", "message": "ready" }""")));
        var run = (await RunAsync(designer, instance, "succeeded", "failed")).GetProperty("id").GetString();

        var inspection = (await designer.GetAsync($"/api/workflow/vnext/runs/{run}/inspection")).Json;
        // nodes[0] is Shape, the first node of the graph.
        Assert.Equal(("succeeded", "succeeded", 21), (inspection.GetProperty("state").GetString(), inspection.GetProperty("nodes")[0].GetProperty("state").GetString(), inspection.GetProperty("safeOutput").GetProperty("n").GetInt32()));
        Assert.Equal(HttpStatusCode.Created, (await designer.PostAsync($"/api/workflow/vnext/runs/{run}/logs", new { message = "noted" })).Status);
        Assert.Contains("noted", (await designer.GetAsync($"/api/workflow/vnext/runs/{run}/logs/export?format=ndjson")).Body);
        Assert.Equal(instance, (await designer.GetAsync($"/api/workflow/vnext/slugs/seen?workspaceId={account.Workspace}")).Json.GetProperty("instanceId").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await (await cell.SignInAsync("Other")).GetAsync($"/api/workflow/vnext/runs/{run}/inspection")).Status);
    }

    // A run waiting on a human approval resumes when the task is answered; another waiting run is cancelled.
    [Fact]
    public async Task AnsweredHumanTaskResumesTheRunAndAWaitingRunIsCancelled()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        // The approval is restricted to the designer's own account and the Workflow Designer app,
        // so the same account can answer it below.
        var approve = Node($$"""{ "id": "approve", "kind": "human-approval", "prompt": "Ship it?", "timeoutMs": 60000, "authorized": { "accountId": "{{designer.AccountId}}", "appIds": ["app.dramenex-workflow-designer"] } }""");
        var (_, instance) = await PublishAsync(account, "ship", Graph(approve, Node("""{ "id": "shipped", "kind": "log", "level": "info", "message": "approved" }""")));

        var run = await RunAsync(designer, instance, "waiting", "failed");
        Assert.Equal("waiting", run.GetProperty("state").GetString());
        var task = (await designer.GetAsync($"/vnext/workflow/instances/{instance}/human-tasks")).Json.GetProperty("actions")[0].GetProperty("id").GetString();
        // A response without an idempotency key is refused and must not answer the task. The keyed
        // response right after still resumes the run.
        Assert.Equal(HttpStatusCode.BadRequest, (await designer.PostAsync($"/vnext/workflow/human-tasks/{task}/respond", new { choiceId = "approve" })).Status);
        Assert.True((await designer.PostAsync($"/vnext/workflow/human-tasks/{task}/respond", new { choiceId = "approve", idempotencyKey = "answer-1" })).Json.GetProperty("resumed").GetBoolean());
        Assert.Equal("succeeded", (await UntilAsync(designer, run.GetProperty("id").GetString()!, "succeeded", "failed")).GetProperty("state").GetString());

        // The same instance runs again and parks on a new approval task, which is cancelled
        // instead of answered.
        var second = await RunAsync(designer, instance, "waiting", "failed");
        var cancelled = await designer.PostAsync($"/vnext/workflow/runs/{second.GetProperty("id").GetString()}/cancel");
        Assert.Equal("cancelled", cancelled.Json.GetProperty("state").GetString());
    }

    // A run parked on a signal wait resumes once the wait is signalled with an idempotency key.
    [Fact]
    public async Task SignalledWaitResumesTheRun()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var (_, instance) = await PublishAsync(account, "hold", Graph(Shape, Node("""{ "id": "hold", "kind": "wait", "wait": { "kind": "signal", "signal": "resume" } }"""),
            Node("""{ "id": "done", "kind": "log", "level": "info", "message": "resumed" }""")));

        var run = (await RunAsync(designer, instance, "waiting", "failed")).GetProperty("id").GetString();
        var wait = (await designer.GetAsync($"/vnext/workflow/runs/{run}/waits")).Json.GetProperty("items")[0].GetProperty("id").GetString();
        var path = $"/vnext/workflow/instances/{instance}/waits/{wait}/signal";
        // A signal without the Idempotency-Key header is refused. The key goes in the header, not
        // the body.
        Assert.Equal(HttpStatusCode.BadRequest, (await designer.PostAsync(path, new { signal = "resume" })).Status);
        var keyed = JsonContent.Create(new { signal = "resume" });
        keyed.Headers.TryAddWithoutValidation("Idempotency-Key", "signal-1");
        Assert.Equal(HttpStatusCode.OK, (await designer.PostAsync(path, keyed)).Status);
        Assert.Equal("succeeded", (await UntilAsync(designer, run!, "succeeded", "failed")).GetProperty("state").GetString());
    }

    // A run parked on a duration wait resumes by itself once the wait is due, and the instance's inspection listed its timer meanwhile.
    [Fact]
    public async Task DurationWaitResumesTheRunWhenDue()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        // The 3000 ms wait is well inside UntilAsync's 30 s polling window, so the run is due
        // before polling gives up.
        var (_, instance) = await PublishAsync(account, "pause", Graph(Shape, Node("""{ "id": "hold", "kind": "wait", "wait": { "kind": "duration", "durationMs": 3000 } }"""),
            Node("""{ "id": "done", "kind": "log", "level": "info", "message": "later" }""")));

        var run = (await RunAsync(designer, instance, "waiting", "failed")).GetProperty("id").GetString();
        // Read while the run is still waiting, when its timer is listed. After it fires the timer
        // may no longer be listed.
        Assert.Equal("duration", (await designer.GetAsync($"/api/workflow/vnext/instances/{instance}/inspection")).Json.GetProperty("timers")[0].GetProperty("waitKind").GetString());
        Assert.Equal("succeeded", (await UntilAsync(designer, run!, "succeeded", "failed")).GetProperty("state").GetString());
    }

    // A TypeScript step with a type error is refused at check and at publish; a well-typed one (and
    // an untyped custom-code step) runs.
    [Fact]
    public async Task TypeScriptStepIsCheckedAtPublishAndCodeStepsRun()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        // The code is serialized as a JSON string so its quotes and operators are escaped inside
        // the node literal. inputSchema declares n as a required number.
        JsonObject Code(string code) => Node($$"""{ "id": "calc", "kind": "custom-code", "codeLanguage": "typescript", "code": {{JsonSerializer.Serialize(code)}}, "inputSchema": { "type": "object", "properties": { "n": { "type": "number" } }, "required": ["n"] } }""");
        // Assigning the numeric input n to a string variable is the type error. TS2322 is
        // TypeScript's "type is not assignable" diagnostic.
        var bad = Graph(Shape, Code("const n: string = input.n; return n;"));
        // The draft is accepted despite the type error; only check and publish reject it.
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = account.Workspace, slug = "typed", name = "typed", graph = bad })).Json.GetProperty("id").GetString();

        var check = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/typescript/check", new { graph = bad, nodeId = "calc" });
        Assert.Equal("TS2322", check.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString());
        var refused = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions");
        Assert.Equal((HttpStatusCode.BadRequest, "TS2322"), (refused.Status, refused.Json.GetProperty("diagnostics")[0].GetProperty("code").GetString()));

        // The same node id "calc" as the bad graph, but in a new definition.
        var (_, typed) = await PublishAsync(account, "typed-ok", Graph(Shape, Code("const n: number = input.n; return { doubled: n * 2 };")));
        // 42 = Shape's 21 doubled by the typed step.
        Assert.Equal(42, (await RunAsync(designer, typed, "succeeded", "failed")).GetProperty("result").GetProperty("doubled").GetInt32());
        // No codeLanguage, so no type check applies; 63 = 21 × 3.
        var (_, plain) = await PublishAsync(account, "plain", Graph(Shape, Node("""{ "id": "calc", "kind": "custom-code", "code": "return { tripled: input.n * 3 };" }""")));
        Assert.Equal(63, (await RunAsync(designer, plain, "succeeded", "failed")).GetProperty("result").GetProperty("tripled").GetInt32());
    }

    // An instance is paused (no run is admitted) and resumed, stopped and started, cloned, and the clone deleted; a draft is tested.
    [Fact]
    public async Task InstanceLifecycleAndDraftTest()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var (definition, instance) = await PublishAsync(account, "cycle", Graph(Shape));

        // enable returns the instance at its top level; the /api routes below wrap it in
        // "instance".
        Assert.Equal("running", (await designer.PostAsync($"/vnext/workflow/instances/{instance}/enable")).Json.GetProperty("desiredState").GetString());
        Assert.Equal(HttpStatusCode.OK, (await designer.PostAsync($"/api/workflow/vnext/instances/{instance}/pause")).Status);
        // While paused, a run request conflicts. It is sent with no body.
        Assert.Equal(HttpStatusCode.Conflict, (await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs")).Status);
        var resumed = await designer.PostAsync($"/api/workflow/vnext/instances/{instance}/resume");
        Assert.Equal("running", resumed.Json.GetProperty("instance").GetProperty("desiredState").GetString());
        Assert.Equal("stopped", (await designer.PostAsync($"/api/workflow/vnext/instances/{instance}/stop")).Json.GetProperty("instance").GetProperty("desiredState").GetString());
        Assert.Equal("running", (await designer.PostAsync($"/api/workflow/vnext/instances/{instance}/start")).Json.GetProperty("instance").GetProperty("desiredState").GetString());
        var clone = (await designer.PostAsync($"/vnext/workflow/instances/{instance}/clone", new { slug = "cycle-copy" })).Json.GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.OK, (await designer.DeleteAsync($"/vnext/workflow/instances/{clone}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await designer.GetAsync($"/vnext/workflow/instances/{clone}")).Status);

        // The draft test runs without publishing a version.
        var test = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/test", new { runInputs = new { } });
        Assert.Equal(("workflow-draft-test", "succeeded"), (test.Json.GetProperty("documentKind").GetString(), test.Json.GetProperty("outcome").GetString()));
    }
    // A secret the version's run inputs declare is put (a handle comes back, never the value), read as configured,
    // named by a run and revoked, after which a run naming it is refused; an undeclared field and another account
    // are refused, and the value is in none of the cell's files.
    [Fact]
    public async Task InputSecretIsPutNamedByARunAndRevoked()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var graph = Graph(Shape);
        // x-secret marks token as a secret field. Only fields declared this way accept a put;
        // "other" below is refused.
        graph["runInputSchema"] = Node("""{ "type": "object", "properties": { "token": { "type": "string", "x-secret": true } } }""");
        var (definition, instance) = await PublishAsync(account, "keyed", graph);
        var version = (await designer.GetAsync($"/vnext/workflow/definitions/{definition}/versions")).Json.GetProperty("value")[0].GetProperty("id").GetString();
        var path = $"/vnext/workflow/definitions/{definition}/versions/{version}/input-secrets/run";
        // A distinctive value, so the file scan on the last line cannot match unrelated text.
        const string value = "plain-input-secret-7f3a";

        var put = await designer.PutAsync(path, new { field = "token", value });
        var handle = put.Json.GetProperty("handle").GetString();
        Assert.Equal(("secret-handle", true), (put.Json.GetProperty("kind").GetString(), put.Json.GetProperty("configured").GetBoolean()));
        var read = await designer.GetAsync($"{path}/{handle}?field=token");
        Assert.Equal((true, false), (read.Json.GetProperty("configured").GetBoolean(), read.Json.GetProperty("revoked").GetBoolean()));
        var undeclared = await designer.PutAsync(path, new { field = "other", value });
        Assert.Equal((HttpStatusCode.BadRequest, "workflow_input_secret_field_not_declared"), (undeclared.Status, undeclared.Json.GetProperty("error").GetString()));
        // The run names the secret only by its handle, never by its value.
        var inputs = new { inputs = new { token = new { kind = "secret-handle", handle } } };
        var run = await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs", inputs);
        Assert.Equal(HttpStatusCode.Created, run.Status);
        Assert.Equal("succeeded", (await UntilAsync(designer, run.Json.GetProperty("id").GetString()!, "succeeded", "failed")).GetProperty("state").GetString());

        Assert.True((await designer.PostAsync($"{path}/{handle}/revoke", new { field = "token" })).Json.GetProperty("revoked").GetBoolean());
        Assert.True((await designer.GetAsync($"{path}/{handle}?field=token")).Json.GetProperty("revoked").GetBoolean());
        var refused = await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs", inputs);
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Contains("revoked_input_reference", refused.Body);
        // A different account reading the same handle sees it as missing, not forbidden.
        var bob = (await cell.DesignerAsync()).Designer;
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"{path}/{handle}?field=token")).Status);
        Assert.DoesNotContain(value, put.Body + read.Body);
        // Every file under the cell's home is read as text and must not contain the secret value.
        Assert.DoesNotContain(Directory.EnumerateFiles(cell.Home, "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains(value));
    }

    // A wasm extension declaring a read-only workflow tool is installed, accepted and started (by another account of
    // the cell); once the designer grants its tool.invoke, the tool is listed as an extension node, bound through the
    // route to a draft node, read back, its secret input configured and published, and a run of the published version returns the tool's output
    // (the secret placeholder resolved, no plain value in the run or its logs), as does a draft-debug run; the draft exported as a package and imported with the tool as
    // the node's selection gives a definition whose node is bound to it. A stale selection, an unknown node and
    // another account are refused.
    [Fact]
    public async Task ExtensionNodeBindingIsSetOnTheDraftNodeAndReadBack()
    {
        var account = await cell.DesignerAsync();
        var designer = account.Designer;
        var graph = Graph(Node("""{ "id": "tool", "kind": "workflow-extension-node" }"""));
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = account.Workspace, slug = "bind", name = "bind", graph })).Json.GetProperty("id").GetString()!;
        var path = $"/vnext/workflow/definitions/{definition}/draft/nodes/tool";
        // Before any extension exists, an unknown selection on a known node conflicts. An unknown
        // node is 404 further down.
        Assert.Equal(HttpStatusCode.Conflict, (await designer.PutAsync(path + "/extension-binding", new { selectionId = "wsel_none" })).Status);

        // The extension is installed and started by a separate account. The designer only grants
        // tool.invoke for it, which is enough for the node to list the tool.
        var owner = await cell.SignInAsync("Eve");
        var folder = Path.Combine(cell.Home, "wasm-catalog", "test.search");
        Directory.CreateDirectory(folder);
        // The component digest on the next lines is computed from exactly these bytes, so the
        // manifest stays consistent if they change.
        byte[] wasm = [0x00, 0x61, 0x73, 0x6d, 0x0d, 0x00, 0x01, 0x00];
        const string world = "dramenex:contribution/contribution@1.0.0";
        var component = new { id = "tool", runtime = "wasm-component", artifact = "tool/component.wasm", world, digest = "sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(wasm)) };
        var schema = new { type = "object", properties = new { q = new { type = "string" } } };
        // license is marked x-secret, so it is configured as a secret below instead of passed in
        // plain.
        var input = JsonNode.Parse("""{ "type": "object", "properties": { "q": { "type": "string" }, "license": { "type": "string", "x-secret": true } } }""");
        var tools = new[] { new { id = "search", component = "tool", title = "Search", description = "Searches", safety = "readonly", inputSchema = input, outputSchema = schema } };
        // The archive is complete only once this using block disposes it. The module file below
        // hashes pkg.zip after that, so this order matters.
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, "pkg.zip"), System.IO.Compression.ZipArchiveMode.Create))
        {
            // The component entry's stream is closed before the manifest entry is opened. A
            // ZipArchive in Create mode allows only one open entry at a time.
            using (var entry = zip.CreateEntry("tool/component.wasm").Open()) entry.Write(wasm);
            using var manifest = new StreamWriter(zip.CreateEntry("dramenex.extension.json").Open());
            manifest.Write(JsonSerializer.Serialize(new { schemaVersion = 2, id = "test.search", version = "1.0.0", components = new[] { component }, contributions = new { tools },
                permissions = new { requested = new[] { new { id = "tool.invoke", scope = new { tools = new[] { "search" } }, reason = "its tool" } } } }));
        }
        File.WriteAllText(Path.Combine(folder, "dramenex.module.json"), JsonSerializer.Serialize(new
        {
            manifestVersion = 1, id = "test.search", name = "Search", version = "1.0.0", kind = "extension", runtime = new { kind = "wasm-component", version = world },
            components = new[] { new { id = "tool", runtime = "wasm-component", entry = new { command = "component.wasm" } } },
            artifacts = new[] { new { rid = "any", url = "pkg.zip", sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "pkg.zip")))) } },
        }));
        const string extension = "/api/extensions/management/installed/test.search";
        // The source is the wasm-catalog folder; the extension lives in its test.search subfolder.
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync("/api/extensions/management/sources", new { name = "Wasm", url = Path.GetDirectoryName(folder) })).Status);
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync(extension + "/install")).Status);
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync(extension + "/accept-policy", new { capabilityGrants = new[] { new { capability = "tool.invoke" } } })).Status);
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync(extension + "/start")).Status);
        // The grant must name the digest of the package actually active for the owner.
        var digest = (await owner.GetAsync("/api/extensions/installed/test.search/account")).Json.GetProperty("activeDigest").GetString();
        // Scoped to the single search tool, the same scope the manifest requests.
        Assert.Equal(HttpStatusCode.OK, (await designer.PutAsync("/v1/extensions/capability-grants", new { packageId = "test.search", packageDigest = digest, contributionId = "search", capability = "tool.invoke", scope = new { tools = new[] { "search" } } })).Status);

        var choice = (await designer.GetAsync("/vnext/workflow/extension-nodes?definitionId=" + definition)).Json.GetProperty("choices")[0];
        Assert.Equal(("test.search", "search"), (choice.GetProperty("package_id").GetString(), choice.GetProperty("contribution_id").GetString()));
        // Binding uses the selection id from the choices list; a stale id was refused before the
        // install.
        var bound = await designer.PutAsync(path + "/extension-binding", new { selectionId = choice.GetProperty("selection_id").GetString() });
        Assert.Equal(HttpStatusCode.OK, bound.Status);
        var binding = bound.Json.GetProperty("binding_id").GetString();
        var node = (await designer.GetAsync($"/vnext/workflow/definitions/{definition}/draft")).Json.GetProperty("graph").GetProperty("nodes")[0];
        Assert.Equal(binding, node.GetProperty("bindingId").GetString());
        var read = await designer.GetAsync(path + "/extension-configuration");
        Assert.Equal((binding, "search"), (read.Json.GetProperty("bindingId").GetString(), read.Json.GetProperty("contributionId").GetString()));
        // The plain license value is stored as the node's secret; the run and log checks below
        // assert it never comes back.
        Assert.Equal(HttpStatusCode.OK, (await designer.PutAsync(path + "/extension-configuration", new { bindingId = binding, configuration = new { }, secrets = new { license = "plain-license-value" } })).Status);

        var version = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions");
        Assert.Equal(HttpStatusCode.Created, version.Status);
        var instance = (await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version.Json.GetProperty("id").GetString(), slug = "bind-run", trigger = new { kind = "manual" } })).Json.GetProperty("id").GetString()!;
        // The run input is only the "secret-ref:license" placeholder, resolved to the configured
        // secret for the guest.
        var started = await designer.PostAsync($"/vnext/workflow/instances/{instance}/runs", new { inputs = new { license = "secret-ref:license" } });
        Assert.True(started.Status == HttpStatusCode.Created, started.Body);
        var run = await UntilAsync(designer, started.Json.GetProperty("id").GetString()!, "succeeded", "failed");
        Assert.True(run.GetProperty("state").GetString() == "succeeded", run.GetRawText());
        // The guest gets the secret as a lease handle, so the echoed input keeps the placeholder the configured secret resolved.
        Assert.Equal(("search", "secret-ref:license"), (run.GetProperty("result").GetProperty("contributionId").GetString(), run.GetProperty("result").GetProperty("echo").GetProperty("license").GetString()));
        // Both the run read and its exported logs are scanned for the plain secret value.
        Assert.DoesNotContain("plain-license-value", run.GetRawText() + (await designer.GetAsync($"/api/workflow/vnext/runs/{run.GetProperty("id").GetString()}/logs/export?format=ndjson")).Body);
        // The draft debug run needs confirmSideEffects and an Idempotency-Key header, like the
        // keyed signal above.
        var debug = JsonContent.Create(new { runInputs = new { license = "secret-ref:license" }, pauseBeforeNodeIds = Array.Empty<string>(), confirmSideEffects = true });
        debug.Headers.TryAddWithoutValidation("Idempotency-Key", "bind-debug");
        var debugRun = await UntilAsync(designer, (await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/debug", debug)).Json.GetProperty("run").GetProperty("id").GetString()!, "succeeded", "failed");
        Assert.True(debugRun.GetProperty("state").GetString() == "succeeded", debugRun.GetRawText());

        // Maps the draft node id "tool" to the extension selection. It is used both as the
        // export's approved mapping and as the import's selection.
        var selection = new Dictionary<string, string> { ["tool"] = choice.GetProperty("selection_id").GetString()! };
        var published = await designer.PostAsync($"/vnext/workflow/versions/{version.Json.GetProperty("id").GetString()}/package-exports", new { packageId = "acme.published", version = "1.0.0", exportName = "tool", interfaceVersion = 1, approvedMappings = selection });
        Assert.True(published.Status == HttpStatusCode.Created, published.Body);
        // The published package references the extension package by id.
        Assert.Contains("test.search", published.Json.GetProperty("package").GetRawText());
        // This package is exported from the draft, not from the published version above.
        var package = (await designer.PostAsync($"/vnext/workflow/definitions/{definition}/draft/package-export", new { packageId = "acme.tool", version = "1.0.0", exportName = "tool", interfaceVersion = 1, approvedMappings = selection })).Json.GetProperty("package");
        var import = (await designer.PostAsync($"/vnext/workflow/workspaces/{account.Workspace}/package-imports", new { package })).Json.GetProperty("id").GetString();
        // extensionSelections binds the imported node to the same tool, so the copy's node reads
        // back contribution "search".
        var applied = await designer.PostAsync($"/vnext/workflow/workspaces/{account.Workspace}/package-imports/{import}/apply", new { slug = "bind-copy", extensionSelections = selection });
        var copy = applied.Json.GetProperty("definition").GetProperty("id").GetString();
        Assert.Equal("search", (await designer.GetAsync($"/vnext/workflow/definitions/{copy}/draft/nodes/tool/extension-configuration")).Json.GetProperty("contributionId").GetString());
        // A selection that exists, on a node id that does not, is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await designer.PutAsync($"/vnext/workflow/definitions/{definition}/draft/nodes/missing/extension-binding", new { selectionId = choice.GetProperty("selection_id").GetString() })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await ((await cell.DesignerAsync()).Designer).GetAsync(path + "/extension-configuration")).Status);
    }
}
