using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Crypto;
using Sodium;
using Xunit;

namespace Dramenex.Cmd.Commands.Tests;

/// <summary>
/// Runs the built <c>dramenex</c> (Dramenex.Code.Server's output folder) as a user would: a started cell, a native
/// account that approves the pairing, and each verb with its own DRAMENEX_HOME_DIR.
/// </summary>
public sealed class BuiltProgramTests
{
    /// <summary>
    /// Needs the Debug net10.0 build of Dramenex.Code.Server in the checkout.
    /// </summary>
    private static readonly string Bin = Path.Combine(FindCheckout(), "Dramenex.Code.Server", "bin", "Debug", "net10.0");

    /// <summary>
    /// Links a machine to a running cell through a real pairing, starts its daemon, and checks that
    /// a sandbox created by the CLI reaches the daemon.
    /// </summary>
    [Fact]
    public async Task LinkedMachineRunsItsDaemonOnTheCellsHub()
    {
        // The fixed port must differ from the ports the other tests here use, 15712 and 15713.
        const string cellUrl = "http://127.0.0.1:15711";
        using var cell = Start(new() { ["DRAMENEX_HOME_DIR"] = TempDir() }, "cell", "--urls", cellUrl);
        using var http = new HttpClient { BaseAddress = new Uri(cellUrl) };
        await WaitAsync(async () => (await http.GetAsync("/v1/system/health")).IsSuccessStatusCode);
        var account = await Account.CreateAsync(http);
        var env = new Dictionary<string, string> { ["DRAMENEX_HOME_DIR"] = TempDir(), ["Dramenex__ServerUrl"] = cellUrl };

        // Stdout is not drained so ReadLineAsync can read it directly. Synchronous and event-based
        // reads cannot be mixed on one stream.
        using var link = Start(env, drainOutput: false, "machine", "link");
        var payload = new Uri(await ReadLineAsync(link, line => line.StartsWith("glixocode:", StringComparison.Ordinal)));
        // Values are unescaped but keys are not. A part without '=' would throw.
        var query = payload.Query.TrimStart('?').Split('&').Select(part => part.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
        var claimed = await account.PostAsync<MachinePairingStatusResponse>(http, $"/v3/machine-pairings/{query["pairingId"]}/claim", new ClaimMachinePairingRequest(query["claimSecret"]));
        // A random 32-byte key is sealed to the key-exchange public key the claim returned.
        var sealedKey = NaClCrypto.EncryptForPublicKey(NaClCrypto.RandomBytes(32), Base64Codec.Decode(claimed.KeyExchangePublicKey!));
        await account.PostAsync<MachinePairingStatusResponse>(http, $"/v3/machine-pairings/{claimed.PairingId}/approve",
            new ApproveMachinePairingRequest(claimed.VerificationCode, Base64Codec.Encode(sealedKey)));
        // The link verb finishes once the pairing is approved.
        Assert.Equal(0, await ExitAsync(link));

        using var daemon = Start(env, "daemon", "start");
        JsonElement status = default;
        // Retries until status prints a JSON object, capturing it for the assertions below.
        await WaitAsync(async () => (await RunAsync(env, "daemon", "status", "--json")) is var (code, output, _) && code == 0 && (status = Json(output)).ValueKind == JsonValueKind.Object);
        Assert.Equal("running", status.GetProperty("kind").GetString());

        var evidence = Json((await RunAsync(env, "evidence")).Output);
        Assert.Equal(("Ready", true, true), (evidence.GetProperty("Status").GetString(), evidence.GetProperty("DaemonRunning").GetBoolean(), evidence.GetProperty("CapabilitiesReady").GetBoolean()));

        // The daemon's loopback /capabilities tells when its control hub connection is up; a
        // sandbox created then reaches it as an execution-environment.changed control event, on
        // which it fetches its desired environments again.
        var state = Json(File.ReadAllText(status.GetProperty("stateFile").GetString()!));
        using var loopback = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{state.GetProperty("daemonLoopbackApiPort").GetInt32()}") };
        loopback.DefaultRequestHeaders.Authorization = new("Bearer", state.GetProperty("daemonLoopbackApiBearerToken").GetString());
        await WaitAsync(async () => Json(await loopback.GetStringAsync("/capabilities")).GetProperty("daemon").GetProperty("connectedToServer").GetBoolean());
        // Split yields one more piece than there are matches. Only the change between counts
        // matters.
        int DesiredFetches() { lock (daemon.Log) return daemon.Log.ToString().Split("GET " + cellUrl + "/v1/execution-environments/daemon/desired").Length; }
        // Lets the connection's own fetch land before the baseline count, so it is not taken for
        // the one the sandbox causes.
        await Task.Delay(2000); // the fetch the connection itself starts
        var before = DesiredFetches();
        var created = await RunAsync(env, "machine", "sandbox", "new", "--name", "Scratch");
        Assert.True(created.Code == 0, created.Output + created.Error);
        Assert.Equal("Scratch", Json(created.Output).GetProperty("environment").GetProperty("name").GetString());
        await WaitAsync(() => Task.FromResult(DesiredFetches() > before));
        var list = await RunAsync(env, "machine", "sandbox", "list");
        Assert.Contains("Scratch", Json(list.Output).GetProperty("executionEnvironments").EnumerateArray().Select(row => row.GetProperty("name").GetString()));

        Assert.Equal(0, (await RunAsync(env, "daemon", "stop")).Code);
        Assert.Equal(0, await ExitAsync(daemon));
    }

    [Fact]
    public async Task EachVerbRefusesItsMistake()
    {
        // Nothing is expected to answer on port 1 of loopback.
        var unlinked = new Dictionary<string, string> { ["DRAMENEX_HOME_DIR"] = TempDir(), ["Dramenex__ServerUrl"] = "http://127.0.0.1:1" };
        var list = await RunAsync(unlinked, "machine", "sandbox", "list");
        Assert.Equal((1, "This machine is not linked. Run dramenex machine link first."), (list.Code, list.Error.Trim()));
        var start = await RunAsync(unlinked, "daemon", "start");
        Assert.Equal(1, start.Code);
        Assert.Contains("dramenex machine link", start.Error);
        var status = await RunAsync(unlinked, "daemon", "status", "--json");
        Assert.Equal("notRunning", Json(status.Output).GetProperty("kind").GetString());

        // The server URL comes from the home's config.json here.
        var home = TempDir();
        // A plain-HTTP URL that is not loopback must be refused by link.
        File.WriteAllText(Path.Combine(home, "config.json"), "{\"ServerUrl\":\"http://cell.example.net\"}");
        var remote = await RunAsync(new() { ["DRAMENEX_HOME_DIR"] = home }, "machine", "link");
        Assert.Equal((1, "Machine linking requires HTTPS, except for an explicit loopback development server."), (remote.Code, remote.Error.Trim()));
    }

    /// <summary>
    /// Each module reads its port from a different setting, given here by name.
    /// </summary>
    [Theory]
    [InlineData("dramenex.machine.remote", "Dramenex__ScreenServerPort", "15712")]
    [InlineData("lanvedor.mcp.memory", "ASPNETCORE_URLS", "http://127.0.0.1:15713")]
    public async Task PlatformServiceStartRunsTheModule(string moduleId, string portSetting, string port)
    {
        var home = TempDir();
        using var started = Start(new() { ["DRAMENEX_HOME_DIR"] = home, [portSetting] = port }, "platform-service", "start", "-m", moduleId);
        // The start verb exits while the module it launched keeps running and records its pid in
        // the state file.
        Assert.Equal(0, await ExitAsync(started));
        var state = Path.Combine(home, "platform-services", moduleId + ".json");
        // Waits for content, not just existence, since the file can appear before it is written.
        await WaitAsync(() => Task.FromResult(File.Exists(state) && new FileInfo(state).Length > 0));
        using var process = Process.GetProcessById(Json(File.ReadAllText(state)).GetProperty("pid").GetInt32());
        // The module outlives the start process, so disposing that process does not stop it.
        process.Kill();
        await process.WaitForExitAsync();
    }

    private sealed class Account(string token, KeyPair dpop)
    {
        public static async Task<Account> CreateAsync(HttpClient http)
        {
            var (signing, dpop) = (PublicKeyAuth.GenerateKeyPair(), PublicKeyAuth.GenerateKeyPair());
            var (exchange, recovery) = (PublicKeyBox.GenerateKeyPair().PublicKey, PublicKeyAuth.GenerateKeyPair().PublicKey);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Newline-joined fields in the order the request carries them; the server must rebuild
            // the same text to verify the signature.
            var message = string.Join("\n", "dramenex-auth-v3-native-create-account", "Ada", now.ToString(), Base64Codec.Encode(signing.PublicKey),
                Base64Codec.Encode(exchange), "rc-1", Base64Codec.Encode(recovery), "1", Base64Codec.Encode(dpop.PublicKey));
            var signature = PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey);
            using var response = await http.PostAsJsonAsync("/v3/auth/native/accounts", new CreateAccountRequest("Ada", Base64Codec.Encode(signing.PublicKey),
                Base64Codec.Encode(exchange), "rc-1", Base64Codec.Encode(recovery), 1, now, Base64Codec.Encode(signature), "dramenex-code", "laptop", Base64Codec.Encode(dpop.PublicKey)));
            var created = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<DeviceSessionResponse>();
            return new Account(created!.AccessToken, dpop);
        }

        public async Task<T> PostAsync<T>(HttpClient http, string path, object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            // The DPoP proof is bound to the method, the absolute URI and this token.
            request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + token);
            request.Headers.TryAddWithoutValidation("DPoP", DpopProofService.Create("POST", new Uri(http.BaseAddress!, path), token, dpop.PublicKey, dpop.PrivateKey));
            using var response = await http.SendAsync(request);
            Assert.True(response.IsSuccessStatusCode, path + ": " + await response.Content.ReadAsStringAsync());
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }
    }

    /// <summary>A started program; its output is drained (stdout only when asked) and it is killed on dispose.</summary>
    private sealed class Running(Process process) : IDisposable
    {
        public Process Process { get; } = process;
        public StringBuilder Log { get; } = new();
        /// <summary>
        /// The whole tree is killed so services the program started end with it.
        /// </summary>
        public void Dispose() { if (!Process.HasExited) Process.Kill(entireProcessTree: true); Process.Dispose(); }
    }

    private static Running Start(Dictionary<string, string> env, params string[] args) => Start(env, drainOutput: true, args);

    private static Running Start(Dictionary<string, string> env, bool drainOutput, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Bin, "dramenex")) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Bin };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Settings other tests of this process put in its environment are not handed on.
        foreach (var key in start.Environment.Keys.Where(key => key.StartsWith("Dramenex__", StringComparison.OrdinalIgnoreCase)).ToArray()) start.Environment.Remove(key);
        foreach (var (key, value) in env) start.Environment[key] = value;
        var running = new Running(Process.Start(start)!);
        // Stderr always goes to Log; stdout goes there only when drained.
        running.Process.ErrorDataReceived += (_, e) => { lock (running.Log) running.Log.AppendLine(e.Data); };
        running.Process.BeginErrorReadLine();
        if (drainOutput)
        {
            running.Process.OutputDataReceived += (_, e) => { lock (running.Log) running.Log.AppendLine(e.Data); };
            running.Process.BeginOutputReadLine();
        }
        return running;
    }

    private static async Task<(int Code, string Output, string Error)> RunAsync(Dictionary<string, string> env, params string[] args)
    {
        using var running = Start(env, drainOutput: false, args);
        // Reading starts before the wait for exit, so a full stdout pipe cannot stall the child.
        var output = running.Process.StandardOutput.ReadToEndAsync();
        var (code, text) = (await ExitAsync(running), await output);
        // The untimed wait lets the asynchronous stderr handlers finish, so Log is complete.
        running.Process.WaitForExit();
        lock (running.Log) return (code, text, running.Log.ToString());
    }

    /// <summary>Waits for the exit only: a service the program started may hold its output open.</summary>
    private static async Task<int> ExitAsync(Running running)
    {
        Assert.True(await Task.Run(() => running.Process.WaitForExit(60_000)), "dramenex did not exit");
        return running.Process.ExitCode;
    }

    private static async Task<string> ReadLineAsync(Running running, Func<string, bool> match)
    {
        // Each read is capped at 60 s. A null line means the output ended without a match.
        while (await running.Process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)) is { } line)
            if (match(line)) return line;
        lock (running.Log) throw new InvalidOperationException("dramenex ended before the line: " + running.Log);
    }

    private static async Task WaitAsync(Func<Task<bool>> condition)
    {
        // Polls every 500 ms for up to 90 s. Errors from a service that is not up yet count as not
        // ready.
        for (var deadline = DateTime.UtcNow.AddSeconds(90); !await Safely(condition); await Task.Delay(500))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
        static async Task<bool> Safely(Func<Task<bool>> condition) { try { return await condition(); } catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException) { return false; } }
    }

    /// <summary>
    /// Clone lets the element outlive its document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    private static string TempDir() => Directory.CreateTempSubdirectory("dramenex-built-").FullName;

    private static string FindCheckout()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Dramenex.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
