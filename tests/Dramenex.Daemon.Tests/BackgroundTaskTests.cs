using Xunit;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Tests;

public class BackgroundTaskTests
{
    [Fact]
    public async Task CancellingTheTask_StopsTheHistoryScan_AndARestartMarksOpenTasksInterrupted()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-daemon-tasks-").FullName;
        try
        {
            var paths = DramenexPaths.ForHomeDir(home);
            var journal = NewJournal(paths);
            await journal.StartAsync(CancellationToken.None);
            // The scan body waits until its token is cancelled, so only a cancellation request can
            // end it.
            var scans = new ImportScanJobs(
                async ct => { await Task.Delay(Timeout.Infinite, ct); return new ImportScanResult([], []); },
                journal,
                NullLogger.Instance);

            var scanId = await scans.StartAsync();
            var taskId = Assert.Single(journal.Snapshot()).Id;
            Assert.Equal(DaemonBackgroundTaskStates.Running, journal.Snapshot()[0].State);

            Assert.True(await journal.RequestCancellationAsync(taskId));
            // Cancellation completes asynchronously, so this polls until the journal records it.
            await WaitUntil(() => journal.Snapshot()[0].State == DaemonBackgroundTaskStates.Cancelled);
            Assert.True(scans.GetStatus(scanId)!.Cancelled);
            // A second request for a task that has already finished answers false.
            Assert.False(await journal.RequestCancellationAsync(taskId));

            // This task is started and never finished, so a fresh journal over the same paths must
            // load it as Interrupted while the earlier task stays Cancelled.
            await journal.StartAsync("shell.command", "cmd-1", "Background shell command", canCancel: true);
            var restarted = NewJournal(paths);
            await restarted.StartAsync(CancellationToken.None);
            Assert.Equal(
                [DaemonBackgroundTaskStates.Cancelled, DaemonBackgroundTaskStates.Interrupted],
                restarted.Snapshot().Select(task => task.State));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    private static DaemonBackgroundTaskJournal NewJournal(DramenexPaths paths) =>
        new(paths, new SettingsStore(paths, NullLogger<SettingsStore>.Instance), NullLogger<DaemonBackgroundTaskJournal>.Instance);

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms, about 5 seconds. The final assert makes a timeout fail
        // the test rather than pass silently.
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(25);
        }

        Assert.True(condition());
    }
}
