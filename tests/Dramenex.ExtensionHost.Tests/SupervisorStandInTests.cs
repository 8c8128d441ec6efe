using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Xunit;

namespace Dramenex.ExtensionHost.Tests;

/// <summary>
/// Starts the runner stand-in (stubs/extension-host) through ExtensionHostSupervisor, as the
/// program does: a pinned manifest beside the runner, a launch token, a Unix socket handshake.
/// </summary>
public sealed class SupervisorStandInTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory, which Dispose
    /// removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dramenex-ext-test-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private ExtensionHostOptions Layout()
    {
        // The runner is copied from the test output, and the user execute bit is set so it can be
        // started.
        var runner = Path.Combine(_dir, "dramenex-extension-host");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "runner", "dramenex-extension-host"), runner);
        File.SetUnixFileMode(runner, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var component = Path.Combine(_dir, "component.wasm");
        // The content only has to hash to the digest pinned below.
        File.WriteAllBytes(component, [0x00, 0x61, 0x73, 0x6d]);
        // Hashes are taken from the copies in _dir, so the manifest, the digest and the trust pin
        // all describe the exact files the supervisor finds.
        var runnerSha = RunnerArtifactResolver.Sha256File(runner);
        var componentSha = RunnerArtifactResolver.Sha256File(component);
        var manifest = new RunnerManifest(HostProtocol.RunnerVersion, HostProtocol.WasmtimeVersion, HostProtocol.Version,
            [new RunnerFile("dramenex-extension-host", runnerSha, RunnerArtifactResolver.CurrentRid, new FileInfo(runner).Length)],
            new RunnerFile("component.wasm", componentSha));
        // The manifest is written beside the runner, as the program lays it out.
        File.WriteAllText(Path.Combine(_dir, "manifest.json"), JsonSerializer.Serialize(manifest, RunnerArtifactResolver.Json));
        return new ExtensionHostOptions
        {
            HostExecutable = runner,
            ComponentPath = component,
            ComponentDigest = "sha256:" + componentSha,
            RunnerTrust = RunnerTrustAnchor.FromPins([new RunnerPin(RunnerArtifactResolver.CurrentRid, runnerSha)]),
        };
    }

    [Fact]
    public async Task Session_starts_the_runner_handshakes_and_invokes_and_a_wrong_token_is_refused()
    {
        await using var supervisor = new ExtensionHostSupervisor(Layout());
        // One 30 s budget bounds the start, the handshake and every call in the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        using var session = await supervisor.GetSessionAsync("acct-a", "sess-1", timeout.Token);
        Assert.Contains(supervisor.Diagnostics, line => line.StartsWith("handshake runner=0.2.0", StringComparison.Ordinal));

        var result = await session.InvokeLlmAsync("describe", timeout.Token, "{\"q\":1}");
        using (var echo = JsonDocument.Parse(result))
        {
            Assert.Equal("describe", echo.RootElement.GetProperty("operation").GetString());
            Assert.Equal("{\"q\":1}", echo.RootElement.GetProperty("payload").GetString());
        }

        // A second client that does not hold the launch token is refused at the handshake.
        using var intruder = HostPipe.Connect(supervisor.ActiveEndpoint!, TimeSpan.FromSeconds(5));
        await HostProtocol.WriteAsync(intruder, HostMessage.Handshake(new string('0', 64)), HostProtocol.DefaultMaxFrame, timeout.Token);
        var refusal = await HostProtocol.ReadAsync(intruder, HostProtocol.DefaultMaxFrame, timeout.Token);
        // The refusal arrives as an error frame with a code, not as a dropped connection.
        Assert.Equal("error", refusal!.Type);
        Assert.Equal("handshake_rejected", refusal.Code);
    }

    // An account evicted while its package has no runner slot (none yet, or ended idle) gets no
    // session from the slot made next.
    [Fact]
    public async Task An_evicted_account_gets_no_session_from_a_slot_made_later()
    {
        await using var supervisor = new ExtensionHostSupervisor(Layout());
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The account is evicted before any slot exists for its package.
        supervisor.EvictAccount("acct-a");

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => supervisor.GetSessionAsync("acct-a", "sess-1", timeout.Token));
        // The message is the AccountEvicted code, a colon, and the account id.
        Assert.Equal($"{InvokeContextIdentity.AccountEvicted}:acct-a", refused.Message);
    }

    // A component is prepared on the runner (its digest checked there) and a contribution invoked
    // against the preparation answers the guest's output; an unknown preparation is refused.
    [Fact]
    public async Task Contribution_runs_against_a_prepared_component()
    {
        var options = Layout();
        await using var supervisor = new ExtensionHostSupervisor(options);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var session = await supervisor.GetSessionAsync("acct-a", "sess-1", timeout.Token);

        // Both the path and digest pair and the handle are passed; the handle names the
        // preparation.
        var prepared = await session.PrepareComponentAsync(options.ComponentPath!, options.ComponentDigest!, timeout.Token);
        var result = await session.InvokeContributionAsync("{\"kind\":\"tools\",\"contributionId\":\"echo\",\"input\":{\"q\":1}}",
            timeout.Token, options.ComponentPath, options.ComponentDigest, preparationHandle: prepared.PreparationHandle);

        using (var output = JsonDocument.Parse(result))
            Assert.Equal(1, output.RootElement.GetProperty("echo").GetProperty("q").GetInt32());
        // After release the handle is unknown, so the same invocation is refused; any exception
        // type is accepted.
        await session.ReleasePreparedComponentAsync(prepared.PreparationHandle, timeout.Token);
        await Assert.ThrowsAnyAsync<Exception>(() => session.InvokeContributionAsync("{}", timeout.Token, options.ComponentPath,
            options.ComponentDigest, preparationHandle: prepared.PreparationHandle));
    }
}
