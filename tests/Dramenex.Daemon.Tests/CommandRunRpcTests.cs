using System.Text.Json;
using Dramenex.Daemon.Rpc;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.Daemon.Tests;

/// <summary>The cell's remote run-command ("command.run", its DaemonRunCommandRequest) on the machine's bash handler.</summary>
public class CommandRunRpcTests
{
    [Fact]
    public async Task CommandRun_RunsTheCellsCommandInTheWorkspace_AndAnswersItsExitCode()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-run-").FullName;
        var rpc = new RpcHandlerManager("environment:test", new byte[32], NullLogger.Instance);
        using var handlers = CommonRpcHandlers.Install(rpc, workspace, NullLogger.Instance);
        try
        {
            // pwd prints the directory with a trailing newline, hence Trim. Equality shows the
            // command ran in the requested working directory.
            var line = await Call(rpc, new { machineId = "m", commandName = "pwd", workingDirectory = workspace, args = Array.Empty<string>(), environment = new { }, timeoutSeconds = 10 });
            Assert.Equal(0, line.GetProperty("exitCode").GetInt32());
            Assert.Equal(workspace, line.GetProperty("stdout").GetString()!.Trim());

            // A non-zero exit must come back as the exitCode value, not as an error. timedOut
            // stays false because the command ends well inside the 10-second limit.
            var program = await Call(rpc, new { machineId = "m", commandName = "sh", workingDirectory = workspace, args = new[] { "-c", "exit 3" }, environment = new { }, timeoutSeconds = 10 });
            Assert.Equal(3, program.GetProperty("exitCode").GetInt32());
            Assert.False(program.GetProperty("timedOut").GetBoolean());
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }

    private static Task<JsonElement> Call(RpcHandlerManager rpc, object request) =>
        rpc.HandlePlainRequestAsync("command.run", JsonSerializer.SerializeToElement(request));
}
