using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Cmd;
using Dramenex.Installation.Products;
using Xunit;

namespace Dramenex.Cmd.Commands.Tests;

public sealed class CmdApplicationTests
{
    [Fact]
    public async Task UnknownVerbIsAUsageError()
    {
        // Exit code 1 is what the verb parser returns for an unrecognised verb, the same code the
        // failing verbs below return.
        Assert.Equal(1, await CmdApplication.RunAsync(["no-such-verb"]));
    }

    [Fact]
    public async Task PlatformServiceStartRefusesAnUnknownModule()
    {
        var (code, _, error) = await RunAsync("platform-service", "start", "-m", "no.such.module");
        Assert.Equal(1, code);
        Assert.Contains("Unknown platform service module: no.such.module", error);
    }

    [Fact]
    public async Task StackStatusReportsTheProductManifestOfTheInstallFolder()
    {
        var installDir = TempDir();
        File.WriteAllText(
            Path.Combine(installDir, ProductInstallManifest.ManifestFileName),
            JsonSerializer.Serialize(
                ProductInstallManifest.DramenexCodeTemplate("1.2.3"),
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } }));

        var (code, output, _) = await RunAsync("stack", "status", "--install-dir", installDir);

        Assert.Equal(0, code);
        using var status = JsonDocument.Parse(output);
        Assert.Equal("dramenex-code", status.RootElement.GetProperty("productId").GetString());
        Assert.Equal("1.2.3", status.RootElement.GetProperty("version").GetString());
    }

    [Fact]
    public async Task InstallWithoutApplyPlansAndChangesNothing()
    {
        // The "bin" folder under a fresh temp folder is never created here, so its absence
        // afterwards shows the dry run wrote nothing.
        var installDir = Path.Combine(TempDir(), "bin");

        var (code, output, error) = await RunAsync("install", "--source", TempDir(), "--install-dir", installDir);

        // The message carries both streams so a failure shows what the verb printed.
        Assert.True(code == 0, output + error);
        Assert.Contains("(dry run)", output);
        Assert.Contains("OK  Dry run completed (no changes made).", output);
        Assert.False(Directory.Exists(installDir));
    }

    [Fact]
    public async Task EvidenceReportsAnOfflineDaemonAndNoAccountAsNotReady()
    {
        // The test relies on nothing answering on loopback port 1, so the daemon and the server
        // both read as unreachable. These variables are process-wide, so the finally clears them
        // before the other tests run.
        Environment.SetEnvironmentVariable("Dramenex__DaemonLoopbackApiPort", "1");
        Environment.SetEnvironmentVariable("Dramenex__ServerUrl", "http://127.0.0.1:1");
        try
        {
            var (code, output, error) = await RunAsync("evidence");

            Assert.True(code == 1, output + error);
            using var evidence = JsonDocument.Parse(output);
            Assert.False(evidence.RootElement.GetProperty("Ready").GetBoolean());
            Assert.Equal("DaemonOffline", evidence.RootElement.GetProperty("Status").GetString());
            Assert.False(evidence.RootElement.GetProperty("AccountLinked").GetBoolean());
        }
        finally
        {
            Environment.SetEnvironmentVariable("Dramenex__DaemonLoopbackApiPort", null);
            Environment.SetEnvironmentVariable("Dramenex__ServerUrl", null);
        }
    }

    [Fact]
    public async Task DoctorReportsTheHomeAndTheMissingSignIn()
    {
        Environment.SetEnvironmentVariable("Dramenex__ServerUrl", "http://127.0.0.1:1");
        try
        {
            var (code, output, error) = await RunAsync("doctor");

            Assert.True(code == 0, output + error);
            // RunAsync sets DRAMENEX_HOME_DIR to a fresh temp folder before running the verb, so
            // reading it afterwards gives this run's home.
            Assert.Contains("home dir    : " + Environment.GetEnvironmentVariable("DRAMENEX_HOME_DIR"), output);
            Assert.Contains("auth        : missing", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("Dramenex__ServerUrl", null);
        }
    }

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dramenex-cmd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        // Each run gets its own empty home, so no sign-in or state carries over from another test
        // or from the developer's own home.
        Environment.SetEnvironmentVariable("DRAMENEX_HOME_DIR", TempDir());
        var output = new StringWriter();
        var error = new StringWriter();
        // Console writers are process-wide. They are restored in finally so a throwing verb cannot
        // leave later tests writing into these buffers.
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = await CmdApplication.RunAsync(args);
            // Console.SetOut wraps the writers in a writer that locks itself on each write; install's
            // progress lines can still be written from the thread pool after the verb returns.
            lock (Console.Out) lock (Console.Error) return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }
    }
}
