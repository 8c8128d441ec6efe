using System.Diagnostics;
using System.Text.Json;
using Dramenex.Contracts.Workflow;
using Xunit;

namespace DramenexWorkflowIsolate.Tests;

public class IsolateProcessTests
{
    [Fact]
    public async Task Good_code_answers_its_value_after_the_ready_line()
    {
        // The outer "input" wraps the object the code sees as input, so input.a is 41 and the
        // answer is 42.
        var (exitCode, ready, answer) = await RunAsync("""{"code":"return input.a + 1;","input":{"input":{"a":41}}}""");

        Assert.Equal(SandboxedTypeScript.IsolateReadyMarker, ready);
        Assert.Equal(0, exitCode);
        Assert.True(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(42, answer.GetProperty("value").GetInt32());
    }

    [Fact]
    public async Task Failing_code_answers_not_ok_with_exit_code_2()
    {
        var (exitCode, ready, answer) = await RunAsync("""{"code":"throw new Error('boom');","input":{}}""");

        Assert.Equal(SandboxedTypeScript.IsolateReadyMarker, ready);
        // Failing code still writes an answer, with ok false, and exits with code 2.
        Assert.Equal(2, exitCode);
        Assert.False(answer.GetProperty("ok").GetBoolean());
    }

    private static async Task<(int ExitCode, string? Ready, JsonElement Answer)> RunAsync(string request)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dramenex-workflow-isolate.dll"));
        using var process = Process.Start(start)!;
        // The ready marker is read before the request is sent, which keeps it apart from the JSON
        // answer.
        var ready = await process.StandardOutput.ReadLineAsync();
        await process.StandardInput.WriteAsync(request);
        // Closing stdin marks the end of the request.
        process.StandardInput.Close();
        // Stdout is drained before waiting for exit, so a full pipe buffer cannot block the child.
        var answer = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Clone gives an element that no longer depends on the parsed document.
        return (process.ExitCode, ready, JsonDocument.Parse(answer).RootElement.Clone());
    }
}
