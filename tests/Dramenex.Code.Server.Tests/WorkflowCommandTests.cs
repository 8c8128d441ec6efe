using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// Ada's linked machine with the Workflow Designer installed on the host (development mode), so the Code app opens
/// the designer on her account; her project and workspace are made through POST /v1/projects.
/// </summary>
public sealed class CommandCell() : LinkedCell(
    ("DRAMENEX_SUITE_DEVELOPMENT_MODE", "1"),
    ("DRAMENEX_INSTALLED_APPLICATIONS", "app.dramenex-code,app.dramenex-workflow-designer"),
    ("ASPNETCORE_CONTENTROOT", Settings))
{
    /// <summary>The cell's content root, whose appsettings.json the cell reads (and reads again when it changes).</summary>
    public static string Settings { get; } = Directory.CreateTempSubdirectory("dramenex-settings-").FullName;
}

/// <summary>Workflow steps that run a command on the linked machine: the v1 run-command node and the vNext target-command node.</summary>
public sealed class WorkflowCommandTests(CommandCell cell) : IClassFixture<CommandCell>
{
    private const string Hello = "echo hello-$((6*7)); pwd";

    /// <summary>A workspace of Ada's on the machine's environment, and the designer signed in on her account.</summary>
    private async Task<(SignedInAccount Designer, string Workspace, string Folder)> WorkspaceAsync()
    {
        var folder = Directory.CreateTempSubdirectory("dramenex-command-").FullName;
        var project = await cell.Ada.PostAsync("/v1/projects", new { title = "Commands", workspace = new { cwd = folder, executionEnvironmentId = cell.EnvironmentId } });
        Assert.True(project.Status == HttpStatusCode.Created, project.ToString());
        return (await cell.SignInDesignerAsync(cell.Ada), project.Json.GetProperty("project").GetProperty("initialWorkspaceId").GetString()!, folder);
    }

    /// <summary>Saves, deploys and runs a v1 workflow whose first node runs the command and whose next node ("then") maps a constant; returns the run's path.</summary>
    private static async Task<string> StartV1Async(SignedInAccount designer, string workspace, string targetId, string command)
    {
        var slug = "cmd-" + Guid.NewGuid().ToString("N")[..8];
        var saved = await designer.PutAsync($"/v1/workspaces/{workspace}/workflows/{slug}", new
        {
            name = slug, trigger = new { kind = "manual" }, edges = Array.Empty<object>(),
            nodes = new object[] { new { id = "run", kind = "dramenex-action", action = "run-command", targetId, command }, new { id = "then", kind = "map", map = new { kind = "constant", value = 1 } } },
        });
        Assert.True(saved.Status == HttpStatusCode.OK, saved.ToString());
        Assert.Equal(HttpStatusCode.OK, (await designer.PostAsync($"/v1/workspaces/{workspace}/workflows/{slug}/deploy")).Status);
        var run = await designer.PostAsync($"/v1/workspaces/{workspace}/workflows/{slug}/run", new { });
        return $"/v1/workspaces/{workspace}/workflows/{slug}/runs/{run.Json.GetProperty("id").GetString()}";
    }

    /// <summary>Publishes a vNext definition whose target-command node runs the command (target.command granted) and runs it; returns the run's path.</summary>
    private static async Task<string> StartVNextAsync(SignedInAccount designer, string workspace, string targetId, string command, int? timeoutMs = null)
    {
        var slug = "tc-" + Guid.NewGuid().ToString("N")[..8];
        var graph = new
        {
            name = slug, executionProfile = "job", trigger = new { kind = "manual" }, edges = Array.Empty<object>(),
            nodes = new[] { timeoutMs is null ? new { id = "cmd", kind = "target-command", targetId, command } : (object)new { id = "cmd", kind = "target-command", targetId, command, timeoutMs } },
        };
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = workspace, slug, name = slug, graph })).Json.GetProperty("id").GetString();
        var version = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions", new { permissions = new[] { new { name = "target.command", scope = targetId } } });
        Assert.True(version.Status == HttpStatusCode.Created, version.ToString());
        var instance = await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version.Json.GetProperty("id").GetString(), slug, trigger = new { kind = "manual" } });
        var run = await designer.PostAsync($"/vnext/workflow/instances/{instance.Json.GetProperty("id").GetString()}/runs", new { inputs = new { } });
        return $"/vnext/workflow/runs/{run.Json.GetProperty("id").GetString()}";
    }

    private static async Task<JsonElement> FinishedAsync(SignedInAccount designer, string run)
    {
        for (var attempt = 0; ; attempt++)
        {
            var read = (await designer.GetAsync(run)).Json;
            if (read.GetProperty("state").GetString() is "succeeded" or "failed" or "cancelled" || attempt == 160) return read;
            await Task.Delay(250);
        }
    }

    /// <summary>The execution's command and output read back through GET /v1/executions/{id} and …/output.</summary>
    private static async Task AssertExecutionAsync(SignedInAccount designer, string executionId, string folder)
    {
        var execution = (await designer.GetAsync($"/v1/executions/{executionId}")).Json;
        Assert.Equal((Hello, "succeeded", 0), (execution.GetProperty("command").GetString(), execution.GetProperty("state").GetString(), execution.GetProperty("exitCode").GetInt32()));
        var output = (await designer.GetAsync($"/v1/executions/{executionId}/output")).Json.GetProperty("chunks");
        Assert.Equal($"hello-42\n{folder}\n", string.Concat(output.EnumerateArray().Where(chunk => chunk.GetProperty("stream").GetString() == "stdout").Select(chunk => chunk.GetProperty("text").GetString())));
    }

    // A v1 run-command node runs on the environment's machine in the workspace's folder; the node's output and
    // the execution hold the command and its output.
    [Fact]
    public async Task V1RunCommandNodeRunsOnTheMachineInTheWorkspaceFolder()
    {
        var (designer, workspace, folder) = await WorkspaceAsync();
        var run = await FinishedAsync(designer, await StartV1Async(designer, workspace, cell.EnvironmentId, Hello));

        Assert.Equal("succeeded", run.GetProperty("state").GetString());
        var node = JsonDocument.Parse(run.GetProperty("nodes")[0].GetProperty("outputJson").GetString()!).RootElement;
        Assert.Equal($"hello-42\n{folder}\n", node.GetProperty("stdout").GetString());
        await AssertExecutionAsync(designer, node.GetProperty("executionId").GetString()!, folder);
    }

    // A vNext target-command node (target.command granted at publish) runs on the machine in the workspace's folder;
    // the run's result and the execution hold its output.
    [Fact]
    public async Task VNextTargetCommandNodeRunsOnTheMachineInTheWorkspaceFolder()
    {
        var (designer, workspace, folder) = await WorkspaceAsync();
        var run = await FinishedAsync(designer, await StartVNextAsync(designer, workspace, cell.EnvironmentId, Hello));

        Assert.True(run.GetProperty("state").GetString() == "succeeded", run.ToString());
        var result = run.GetProperty("result");
        Assert.Equal($"hello-42\n{folder}\n", result.GetProperty("stdout").GetString());
        await AssertExecutionAsync(designer, result.GetProperty("commandId").GetString()!, folder);
    }

    // A running command cancelled through POST /v1/executions/{id}/cancel stops at once: the execution ends
    // cancelled, its run fails and the process on the machine is gone (it never touches its marker). A v1 run
    // cancelled through POST …/runs/{id}/cancel stops cooperatively: its command ends, its next node never runs
    // and the run ends cancelled.
    [Theory]
    [InlineData("v1", "execution")]
    [InlineData("vnext", "execution")]
    [InlineData("v1", "run")]
    public async Task RunningCommandCancelledStops(string runtime, string through)
    {
        var (designer, workspace, folder) = await WorkspaceAsync();
        const string Command = "sleep 3; touch cancelled-marker";
        var run = runtime == "v1"
            ? await StartV1Async(designer, workspace, cell.EnvironmentId, Command)
            : await StartVNextAsync(designer, workspace, cell.EnvironmentId, Command);
        string? executionId = null;
        for (var attempt = 0; executionId is null && attempt < 120; attempt++, await Task.Delay(250))
            foreach (var item in (await designer.GetAsync("/v1/events")).Json.GetProperty("events").EnumerateArray().Where(item => item.GetProperty("type").GetString() == "execution.updated"))
            {
                var execution = (await designer.GetAsync($"/v1/executions/{item.GetProperty("subject").GetProperty("id").GetString()}")).Json;
                if (execution.GetProperty("command").GetString() == Command && execution.GetProperty("state").GetString() == "running") executionId = execution.GetProperty("id").GetString();
            }
        Assert.NotNull(executionId);

        var stopwatch = Stopwatch.StartNew();
        Assert.Equal(HttpStatusCode.OK, (await designer.PostAsync(through == "run" ? run + "/cancel" : $"/v1/executions/{executionId}/cancel")).Status);
        var finished = await FinishedAsync(designer, run);
        if (through == "run")
        {
            Assert.Equal(("cancelled", "cancelled"), (finished.GetProperty("state").GetString(), finished.GetProperty("nodes")[1].GetProperty("state").GetString()));
            return;
        }

        Assert.Equal("failed", finished.GetProperty("state").GetString());
        Assert.Equal("cancelled", (await designer.GetAsync($"/v1/executions/{executionId}")).Json.GetProperty("state").GetString());
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(15), stopwatch.Elapsed.ToString());
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.False(File.Exists(Path.Combine(folder, "cancelled-marker")));
    }

    // A target-command node's timeoutMs reaches the machine: the command is killed when it runs out and the run fails.
    [Fact]
    public async Task VNextTargetCommandStopsAtItsTimeout()
    {
        var (designer, workspace, folder) = await WorkspaceAsync();
        var run = await FinishedAsync(designer, await StartVNextAsync(designer, workspace, cell.EnvironmentId, "sleep 4; touch timeout-marker", timeoutMs: 1000));

        Assert.Equal("failed", run.GetProperty("state").GetString());
        await Task.Delay(TimeSpan.FromSeconds(5));
        Assert.False(File.Exists(Path.Combine(folder, "timeout-marker")));
    }

    // A durable-v1 target.command node bound to one pinned source, run while a session's terminal holds the project's
    // writer lease on the machine's environment (a linux-mxc-bwrap-v1 host in the cell's settings): its attempt "build" 1
    // is the current source-preparation context, so the machine's source preparation asks the cell to authorize the
    // pinned fetch; the cell refuses it (the pin names no registered https repository on port 443 with a DNS host) and
    // the run fails source_preparation_denied, its node attempt denied with it.
    [Fact]
    public async Task NativeCommandStepReachesTheMachinesSourcePreparation()
    {
        var folder = Directory.CreateTempSubdirectory("dramenex-native-").FullName;
        var session = await cell.AddSessionAsync(folder);
        var terminal = await cell.Ada.PostAsync($"/v1/machines/{cell.MachineId}/pty-start", new { sessionId = session.SessionId, workspaceId = session.WorkspaceId, cwd = folder, windowId = "w1" });
        Assert.True(terminal.Status == HttpStatusCode.OK, terminal.ToString());
        File.WriteAllText(Path.Combine(CommandCell.Settings, "appsettings.json"), JsonSerializer.Serialize(new { ExecutionNativeHostPolicy = new { Targets = new[] { new
        {
            ExplicitEnabled = true, AllowsHostProcess = true, AccountId = cell.Ada.AccountId, cell.MachineId, TargetId = cell.EnvironmentId,
            TargetOperatingSystem = "linux", IsolationProfile = "linux-mxc-bwrap-v1", ContainerRuntimeId = "mxc-bwrap",
            ExpectedToolchainDigest = "sha256:" + new string('0', 64), ProcessMemoryLimitBytes = 1L << 30, AllowedCanonicalDirectories = new[] { "/bin" },
            ClaimLeaseMilliseconds = 30_000, HeartbeatIntervalMilliseconds = 10_000, MaximumOutputBytesPerStream = 65_536,
        } } } }));
        // The cell reads the file again when its watcher sees it change, or at its next poll (every 4 s) where it polls.
        await Task.Delay(TimeSpan.FromSeconds(6));
        var designer = await cell.SignInDesignerAsync(cell.Ada);
        const string Commit = "0123456789abcdef0123456789abcdef01234567";
        var empty = new { type = "object", properties = new { }, additionalProperties = false };
        var graph = new
        {
            name = "native", executionProfile = "job", trigger = new { kind = "manual" }, edges = Array.Empty<object>(),
            nodes = new[] { new { id = "build", kind = "sdk-action", operation = "target.command", targetId = cell.EnvironmentId, executionProfile = "durable-v1", argv = new[] { "/bin/sh", "-c", "echo native-$((6*7))" } } },
            nativeExecution = new
            {
                contractVersion = 1,
                recipes = new[] { new { id = "sh", version = "1", content = new { executable = "sh", argv = new[] { "-c", "echo native-$((6*7))" }, workingDirectory = ".", timeoutMs = 60_000, toolchainRef = new { id = "sh", version = "1" }, outputs = new { }, resources = Array.Empty<object>() } } },
                graphInterfaces = new[] { new { id = "io", version = "1", content = new { inputs = empty, outputs = empty } } },
                sourcePins = new[] { new { repositoryId = "repo", commitSha = Commit, submodulePolicy = "deny", lfsPolicy = "deny" } },
                stages = new[] { new { id = "run", version = "1", jobRef = new { id = "ci", version = "1" }, recipeRef = new { id = "sh", version = "1" }, interfaceRef = new { id = "io", version = "1" }, sourcePins = new[] { new { repositoryId = "repo", commitSha = Commit } } } },
                jobs = new[] { new { id = "ci", version = "1", stageRefs = new[] { new { id = "run", version = "1" } } } },
                bindings = new[] { new { nodeId = "build", jobRef = new { id = "ci", version = "1" }, stageRef = new { id = "run", version = "1" } } },
            },
        };
        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new { workspaceId = session.WorkspaceId, slug = "native", name = "native", graph })).Json.GetProperty("id").GetString();
        var version = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions", new { permissions = new[] { new { name = "target.command", scope = cell.EnvironmentId } } });
        Assert.True(version.Status == HttpStatusCode.Created, version.ToString());
        var instance = await designer.PostAsync("/vnext/workflow/instances", new { definitionId = definition, versionId = version.Json.GetProperty("id").GetString(), slug = "native", trigger = new { kind = "manual" } });
        var path = $"/vnext/workflow/runs/{(await designer.PostAsync($"/vnext/workflow/instances/{instance.Json.GetProperty("id").GetString()}/runs", new { inputs = new { } })).Json.GetProperty("id").GetString()}";
        var run = await FinishedAsync(designer, path);

        Assert.True(run.GetProperty("state").GetString() == "failed" && run.GetProperty("error").GetProperty("code").GetString() == "source_preparation_denied", run.ToString());
        var attempt = (await designer.GetAsync(path + "/attempts")).Json.GetProperty("attempts").EnumerateArray().Single(row => row.GetProperty("nodeId").GetString() == "build");
        Assert.Equal((1, "denied", "source_preparation_denied"), (attempt.GetProperty("attemptNumber").GetInt32(), attempt.GetProperty("state").GetString(), attempt.GetProperty("error").GetProperty("code").GetString()));
    }

    // An empty command is refused: a v1 run fails before any execution, a vNext version is not published.
    [Fact]
    public async Task EmptyCommandIsRefused()
    {
        var (designer, workspace, _) = await WorkspaceAsync();
        var v1 = await FinishedAsync(designer, await StartV1Async(designer, workspace, cell.EnvironmentId, ""));
        Assert.Equal(("failed", "missing_enumerated_resource"), (v1.GetProperty("state").GetString(), v1.GetProperty("errorCode").GetString()));

        var definition = (await designer.PostAsync("/vnext/workflow/definitions", new
        {
            workspaceId = workspace, slug = "empty", name = "empty",
            graph = new { name = "empty", executionProfile = "job", trigger = new { kind = "manual" }, edges = Array.Empty<object>(), nodes = new[] { new { id = "cmd", kind = "target-command", targetId = cell.EnvironmentId, command = "" } } },
        })).Json.GetProperty("id").GetString();
        var refused = await designer.PostAsync($"/vnext/workflow/definitions/{definition}/versions", new { permissions = new[] { new { name = "target.command", scope = cell.EnvironmentId } } });
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Contains("missing_command", refused.Body);
    }
}
