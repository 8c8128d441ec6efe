using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// A session made through the routes on Ada's linked machine, as a new user makes it: the machine's
/// daemon, calling the cell with its own token, reconciles the environment, so the session's
/// terminal and files work, the environment stops and starts, and a sandbox made with the CLI is
/// provisioned and destroyed.
/// </summary>
public sealed class LinkedSessionTests(LinkedSessionTests.Cell cell) : IClassFixture<LinkedSessionTests.Cell>
{
    // The machine's sandbox runtime is the podman stand-in (stubs/podman).
    public sealed class Cell() : LinkedCell(
        ("PATH", $"{Path.Combine(Checkout, "stubs", "podman")}:{Environment.GetEnvironmentVariable("PATH")}"),
        ("DRAMENEX_PODMAN_STANDIN_DIR", Directory.CreateTempSubdirectory("dramenex-podman-").FullName));

    // The environment's lifecycle state once it is no longer one of the given states ("gone" once it is not listed).
    async Task<string> StateAfterAsync(string environmentId, params string[] states)
    {
        for (var attempt = 0; ; attempt++)
        {
            var environment = await cell.Ada.GetAsync($"/v1/execution-environments/{environmentId}");
            var state = environment.Status == HttpStatusCode.NotFound ? "gone" : environment.Json.GetProperty("lifecycleState").GetString()!;
            if (!states.Contains(state) || attempt == 120) return state;
            await Task.Delay(500);
        }
    }

    // A terminal is started in the session's workspace, written to and killed; the workspace is
    // listed and its file read.
    [Fact]
    public async Task SessionMadeThroughTheRoutes_RunsATerminalAndReadsItsFiles()
    {
        var cwd = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(cwd, "notes.txt"), "first line");
        var session = await cell.AddSessionAsync(cwd);
        var machine = $"/v1/machines/{cell.MachineId}";

        var started = await cell.Ada.PostAsync(machine + "/pty-start", new { sessionId = session.SessionId, workspaceId = session.WorkspaceId, cwd, windowId = "w1" });
        Assert.True(started.Status == HttpStatusCode.OK && started.Json.GetProperty("success").GetBoolean(), started.ToString());
        var ptyId = started.Json.GetProperty("ptyId").GetString();
        var written = await cell.Ada.PostAsync(machine + "/pty-write", new { ptyId, data = "echo hi\n" });
        Assert.True(written.Status == HttpStatusCode.OK && written.Json.GetProperty("success").GetBoolean(), written.ToString());
        var killed = await cell.Ada.PostAsync(machine + "/pty-kill", new { ptyId, signal = "SIGTERM" });
        Assert.True(killed.Status == HttpStatusCode.OK && killed.Json.GetProperty("success").GetBoolean(), killed.ToString());

        var listed = await cell.Ada.PostAsync(machine + "/list-directory", new { sessionId = session.SessionId, path = cwd });
        Assert.Equal("notes.txt", Assert.Single(listed.Json.GetProperty("entries").EnumerateArray()).GetProperty("name").GetString());
        var read = await cell.Ada.PostAsync(machine + "/read-file", new { sessionId = session.SessionId, path = Path.Combine(cwd, "notes.txt") });
        Assert.Equal("first line", read.Json.GetProperty("content").GetString());
    }

    // The machine's own environment stops (its daemon reports it stopped) and starts again.
    [Fact]
    public async Task LinkedEnvironment_StopsAndStartsAgain()
    {
        var stop = await cell.Ada.PostAsync($"/v1/execution-environments/{cell.EnvironmentId}/stop");
        Assert.True(stop.Status == HttpStatusCode.Accepted, stop.ToString());
        Assert.Equal("stopped", await StateAfterAsync(cell.EnvironmentId, "stopping"));

        var start = await cell.Ada.PostAsync($"/v1/execution-environments/{cell.EnvironmentId}/start");
        Assert.True(start.Status == HttpStatusCode.Accepted, start.ToString());
        Assert.Equal("running", await StateAfterAsync(cell.EnvironmentId, "starting"));
    }

    // `dramenex machine sandbox new` on the cell's machine makes a sandbox that its daemon provisions
    // on the container runtime (the stand-in); `dramenex machine sandbox destroy` then removes it.
    [Fact]
    public async Task SandboxMadeByTheCli_LeavesProvisioningAndIsDestroyed()
    {
        var created = await RunAsync("machine", "sandbox", "new", "--name", "Scratch");
        Assert.True(created.Code == 0, created.Output + created.Error);
        var sandboxId = JsonDocument.Parse(created.Output).RootElement.GetProperty("environment").GetProperty("id").GetString()!;
        Assert.Equal("running", await StateAfterAsync(sandboxId, "provisioning"));

        var destroyed = await RunAsync("machine", "sandbox", "destroy", "--environment", sandboxId);
        Assert.True(destroyed.Code == 0, destroyed.Output + destroyed.Error);
        Assert.Contains(await StateAfterAsync(sandboxId, "running", "destroying"), new[] { "destroyed", "gone" });
    }

    async Task<(int Code, string Output, string Error)> RunAsync(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dramenex.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["DRAMENEX_HOME_DIR"] = cell.Home;
        start.Environment["Dramenex__ServerUrl"] = cell.Url;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }
}
