using System.Text;
using System.Text.Json;
using Dramenex.Daemon.Rpc;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class FileRpcTests
{
    [Fact]
    public async Task ReadFileAndListDirectory_WorkInTheWorkspace_AndRefuseAPathOutsideIt()
    {
        var root = Directory.CreateTempSubdirectory("dramenex-files-").FullName;
        var workspace = Directory.CreateDirectory(Path.Combine(root, "workspace")).FullName;
        File.WriteAllText(Path.Combine(workspace, "notes.txt"), "hello from the workspace");
        // This file sits one level above the workspace and is the target of the escape attempts
        // below.
        File.WriteAllText(Path.Combine(root, "secret.txt"), "not for the machine RPC");
        var rpc = new RpcHandlerManager("environment:test", new byte[32], NullLogger.Instance);
        using var handlers = CommonRpcHandlers.Install(rpc, workspace, NullLogger.Instance);
        try
        {
            var read = await Call(rpc, "readFile", new { path = "notes.txt" });
            Assert.True(read.GetProperty("success").GetBoolean());
            // File content comes back base64-encoded.
            Assert.Equal("hello from the workspace", Encoding.UTF8.GetString(Convert.FromBase64String(read.GetProperty("content").GetString()!)));

            var list = await Call(rpc, "listDirectory", new { path = "." });
            // Only the workspace's own file is listed, never its sibling outside.
            Assert.Equal(["notes.txt"], list.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()));

            // Both a relative ../ escape and an absolute path outside the workspace must be
            // refused with success false and this message, not an exception.
            foreach (var outside in new[] { "../secret.txt", Path.Combine(root, "secret.txt") })
            {
                var refused = await Call(rpc, "readFile", new { path = outside });
                Assert.False(refused.GetProperty("success").GetBoolean());
                Assert.Contains("outside the session working directory", refused.GetProperty("error").GetString());
            }
        }
        finally
        {
            // Deleting root also removes the workspace inside it.
            Directory.Delete(root, recursive: true);
        }
    }

    private static Task<JsonElement> Call(RpcHandlerManager rpc, string method, object request) =>
        rpc.HandlePlainRequestAsync(method, JsonSerializer.SerializeToElement(request));
}
