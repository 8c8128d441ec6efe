using System.Diagnostics;
using Xunit;

namespace Dramenex.NativeProcessIsolation.OwnerWatch.Tests;

public sealed class OwnerWatchProgramTests
{
    /// <summary>
    /// Runs the built dramenex-owner-watch. Wrong arguments exit with 72 (70 off Linux).
    /// </summary>
    [Fact]
    public async Task RefusesWrongArgumentsWithItsDocumentedExitCode()
    {
        // This argument list must be refused. The expected exit code depends on the OS.
        string[] arguments = ["--dramenex-owner-watch-v1", "1", "2", "unit", "socket", "token", "1", "1", "-x", "/bin/true"];
        // Each ArgumentList entry reaches the program as one argument, with no shell quoting.
        var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dramenex-owner-watch.dll"));
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)!;
        await process.WaitForExitAsync();

        Assert.Equal(OperatingSystem.IsLinux() ? 72 : 70, process.ExitCode);
    }
}
