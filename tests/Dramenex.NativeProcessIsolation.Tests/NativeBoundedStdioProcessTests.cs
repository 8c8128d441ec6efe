using System.Text;
using Dramenex.NativeProcessIsolation;
using Xunit;

namespace Dramenex.NativeProcessIsolation.Tests;

public sealed class NativeBoundedStdioProcessTests
{
    /// <summary>This machine has no systemd user manager: the stand-in in stubs/systemd-run runs the scope.</summary>
    private static void UseSystemdRunStandIn()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output until a directory holding stubs/systemd-run is found.
        while (directory is not null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", "systemd-run")))
            directory = directory.Parent;
        var stub = Path.Combine(directory!.FullName, "stubs", "systemd-run");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Tests share the process PATH, so the stub is prepended only once however often this
        // runs.
        if (!path.StartsWith(stub + ":", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", stub + ":" + path);
    }

    [Fact]
    public async Task StartsShortCommandWithBoundedOutputAndReportsItsExit()
    {
        if (!OperatingSystem.IsLinux()) return;
        UseSystemdRunStandIn();

        // The limit is 256L * 1024 * 1024 = 268,435,456 bytes.
        using var process = NativeBoundedStdioProcess.Start(
            "/bin/sh",
            ["-c", "read line; echo \"got $line\"; echo oops >&2; exit 7"],
            "/",
            new Dictionary<string, string> { ["PATH"] = "/usr/bin:/bin" },
            256L * 1024 * 1024);
        await process.StandardInput.WriteAsync("ping\n"u8.ToArray());
        // Closing stdin sends end of file, so the script's read returns after "ping".
        process.StandardInput.Close();
        // Both streams are drained before waiting, so a full pipe cannot stall the child.
        var output = new StreamReader(process.StandardOutput, Encoding.UTF8).ReadToEndAsync();
        var errors = new StreamReader(process.StandardError, Encoding.UTF8).ReadToEndAsync();

        Assert.Equal(7, await process.WaitForExitAsync());
        Assert.Equal("got ping\n", await output);
        Assert.Equal("oops\n", await errors);
        Assert.True(await process.WaitForScopeEmptyAsync(TimeSpan.FromSeconds(5)));
        Assert.True(NativeBoundedStdioProcess.GetHostLaunchReadiness().IsReady);
    }

    [Fact]
    public async Task KillEndsTheProcessAndItsChildren()
    {
        if (!OperatingSystem.IsLinux()) return;
        UseSystemdRunStandIn();

        using var process = NativeBoundedStdioProcess.Start(
            "/bin/sh", ["-c", "sleep 30 & sleep 30"], "/", new Dictionary<string, string>(), 256L * 1024 * 1024);
        // Polls up to 100 × 20 ms = 2 s until the shell and both sleeps (3 processes) are in the
        // scope.
        for (var i = 0; i < 100 && process.GetActiveScopeProcessCount() < 3; i++)
            await Task.Delay(20);
        Assert.Equal(3, process.GetActiveScopeProcessCount());

        process.Kill();

        // 137 is 128 + 9, the shell convention for a process ended by SIGKILL.
        Assert.Equal(137, await process.WaitForExitAsync());
        Assert.True(await process.WaitForScopeEmptyAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void RefusesRelativeExecutableAndOutOfRangeLimits()
    {
        var environment = new Dictionary<string, string>();
        // There is no Linux guard here: argument checks run before any launch. "sh" is relative,
        // and a zero fifth or sixth argument is out of range.
        Assert.Throws<ArgumentException>(() => NativeBoundedStdioProcess.Start("sh", [], "/", environment, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeBoundedStdioProcess.Start("/bin/sh", [], "/", environment, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeBoundedStdioProcess.Start("/bin/sh", [], "/", environment, 1, 0));
    }
}
