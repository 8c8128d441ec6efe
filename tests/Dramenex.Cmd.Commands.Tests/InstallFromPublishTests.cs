using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace Dramenex.Cmd.Commands.Tests;

/// <summary>
/// The README's install: Dramenex.Code.Server published as one self-contained file, `dramenex install --apply` from that publish, then
/// the installed `dramenex doctor`.
/// </summary>
public sealed class InstallFromPublishTests
{
    [Fact]
    public async Task TheProgramInstalledFromTheSingleFilePublishRunsDoctor()
    {
        // Walks up from the test output folder to the checkout root, the first ancestor holding
        // Dramenex.slnx. With no such ancestor the walk ends in a null reference.
        var checkout = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(checkout.FullName, "Dramenex.slnx"))) checkout = checkout.Parent!;
        var publish = Directory.CreateTempSubdirectory("dramenex-publish-").FullName;
        var installDir = Path.Combine(Directory.CreateTempSubdirectory("dramenex-install-").FullName, "bin");
        var home = Directory.CreateTempSubdirectory("dramenex-install-home-").FullName;

        // Publishes for the running host's runtime identifier so the produced single file can be
        // started here.
        var published = await RunAsync("dotnet", home, "publish", Path.Combine(checkout.FullName, "Dramenex.Code.Server"), "-c", "Release",
            "-r", RuntimeInformation.RuntimeIdentifier, "--self-contained", "-p:PublishSingleFile=true",
            "-p:IncludeNativeLibrariesForSelfExtract=true", "-o", publish,
            // Its own bin and obj, so the publish's restore leaves the checkout's build of the other tests alone.
            "--artifacts-path", Directory.CreateTempSubdirectory("dramenex-publish-artifacts-").FullName);
        Assert.True(published.Code == 0, published.Output);
        // The published single file installs itself: it is both the program being run and the
        // --source folder.
        var installed = await RunAsync(Path.Combine(publish, "dramenex"), home, "install", "--source", publish, "--install-dir", installDir, "--apply");
        Assert.True(installed.Code == 0, installed.Output);
        var doctor = await RunAsync(Path.Combine(installDir, "dramenex"), home, "doctor");

        Assert.True(doctor.Code == 0, doctor.Output);
        Assert.Contains("doctor report", doctor.Output);
        Assert.Contains("home dir    : " + home, doctor.Output);
    }

    private static async Task<(int Code, string Output)> RunAsync(string program, string home, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Every process, publish included, gets the same temp home, so doctor's "home dir" line
        // can be compared with it.
        start.Environment["DRAMENEX_HOME_DIR"] = home;
        using var process = Process.Start(start)!;
        // Both streams are drained concurrently before waiting for exit, so a full stderr pipe
        // cannot stall the child while stdout is being read.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + await error);
    }
}
