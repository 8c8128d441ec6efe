using System.Collections.Concurrent;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class TerminalRpcTests
{
    [Fact]
    public async Task PtyStart_RunsInTheWorkspace_AndRefusesACwdOutsideIt()
    {
        var root = Directory.CreateTempSubdirectory("dramenex-pty-").FullName;
        var workspace = Directory.CreateDirectory(Path.Combine(root, "workspace")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(root, "outside")).FullName;
        var events = new ConcurrentQueue<PtyEvent>();
        using var hub = new PtyHub(NullLogger.Instance, events.Enqueue);
        try
        {
            // With enforceBoundary, a cwd outside the workspace is refused and no shell starts.
            var refused = await hub.StartAsync(new PtyStartRequest(Cwd: outside, Shell: "/bin/sh"), workspace, enforceBoundary: true, CancellationToken.None);
            Assert.False(refused.Success);
            Assert.Contains("outside the session working directory", refused.Error);

            // No Cwd is given, so the shell should start in the workspace itself.
            var started = await hub.StartAsync(new PtyStartRequest(Shell: "/bin/sh", SessionId: "s1"), workspace, enforceBoundary: true, CancellationToken.None);
            Assert.True(started.Success, started.Error);
            Assert.Equal(workspace, started.Cwd);
            await hub.WriteAsync(new PtyWriteRequest(started.PtyId!, "pwd; exit\n"), CancellationToken.None);

            // Polls at most 200 times at 25 ms each, about 5 s. If no exit arrives, Assert.Single
            // below fails.
            for (var i = 0; i < 200 && !events.Any(e => e.Event == "exit"); i++)
            {
                await Task.Delay(25);
            }

            Assert.Contains(workspace, string.Concat(events.Where(e => e.Event == "output").Select(e => e.Data)));
            var exit = Assert.Single(events, e => e.Event == "exit");
            Assert.Equal(("pty", started.PtyId, "s1"), (exit.Type, exit.PtyId, exit.SessionId));
            // Once the shell has exited, its pty id no longer accepts writes.
            Assert.False((await hub.WriteAsync(new PtyWriteRequest(started.PtyId!, "x"), CancellationToken.None)).Success);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
