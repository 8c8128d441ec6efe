using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Sodium;
using Xunit;

/// <summary>
/// The built `dramenex cell`, started as a process on a temporary home and a free loopback port, as a
/// user starts it; native accounts sign in as a client of the cell does (an Ed25519 account key and a
/// DPoP key that every request proves). Share one per test class with IClassFixture&lt;RunningCell&gt;;
/// a fixture that needs settings derives: <c>sealed class LlmCell() : RunningCell(("NAME", "value"))</c>.
/// </summary>
public class RunningCell(params (string Name, string Value)[] environment) : IAsyncLifetime
{
    private Process? _process;
    private Task<string>? _output;

    public string Home { get; } = Path.Combine(Path.GetTempPath(), "dramenex-cell-" + Guid.NewGuid().ToString("N"));
    public string Url { get; private set; } = "";
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(100) };

    public async Task InitializeAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "dramenex.dll"), "cell", "--urls", Url })
            start.ArgumentList.Add(argument);
        start.Environment["DRAMENEX_HOME_DIR"] = Home;
        foreach (var (name, value) in environment) start.Environment[name] = value;
        _process = Process.Start(start)!;
        _output = _process.StandardOutput.ReadToEndAsync();
        _ = _process.StandardError.ReadToEndAsync();
        for (var attempt = 0; attempt < 240 && !_process.HasExited; attempt++)
        {
            try
            {
                if ((await Http.GetAsync(Url + "/v1/system/health")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(500);
        }
        throw new InvalidOperationException("the cell did not answer /v1/system/health");
    }

    public async Task DisposeAsync()
    {
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        if (_process is not null) await _process.WaitForExitAsync();
        try { Directory.Delete(Home, recursive: true); } catch (IOException) { }
    }

    /// <summary>Creates a native account through POST /v3/auth/native/accounts and signs it in.</summary>
    public async Task<SignedInAccount> SignInAsync(string name = "Ada", string product = "dramenex-code")
    {
        var signing = PublicKeyAuth.GenerateKeyPair();
        var dpop = PublicKeyAuth.GenerateKeyPair();
        var exchange = PublicKeyBox.GenerateKeyPair().PublicKey;
        var recovery = PublicKeyAuth.GenerateKeyPair().PublicKey;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var recoveryId = "rc-" + Guid.NewGuid().ToString("N")[..12];
        string B64(byte[] value) => Convert.ToBase64String(value);
        var message = string.Join("\n", "dramenex-auth-v3-native-create-account", name, now.ToString(),
            B64(signing.PublicKey), B64(exchange), recoveryId, B64(recovery), "1", B64(dpop.PublicKey));
        var response = await Http.PostAsJsonAsync(Url + "/v3/auth/native/accounts", new
        {
            accountName = name, signingPublicKey = B64(signing.PublicKey), keyExchangePublicKey = B64(exchange),
            recoveryCredentialId = recoveryId, recoveryPublicKey = B64(recovery), recoveryVersion = 1, timestampMs = now,
            signature = B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), signing.PrivateKey)),
            product, label = "laptop", dpopPublicKey = B64(dpop.PublicKey),
        });
        var created = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(response.IsSuccessStatusCode, created.ToString());
        return new SignedInAccount(this, created.GetProperty("accountId").GetString()!, created.GetProperty("accessToken").GetString()!, dpop);
    }

    /// <summary>
    /// Opens the Workflow Designer on a Code account as the Code app does (admission consent, an activation with the
    /// designer's keys, the designer's redeem of the signed nonce) and signs the designer in on that account.
    /// </summary>
    public async Task<SignedInAccount> SignInDesignerAsync(SignedInAccount code)
    {
        var activation = await DesignerActivation.StartAsync(this, code);
        var redeemed = await activation.RedeemAsync();
        Assert.True(redeemed.Status == HttpStatusCode.OK, redeemed.ToString());
        return await activation.SignInAsync();
    }

    public string Log() => _process is { HasExited: true } && _output is not null ? _output.Result : "";
}

/// <summary>A signed-in native account of a <see cref="RunningCell"/>: each request carries its token and a fresh DPoP proof.</summary>
public sealed class SignedInAccount(RunningCell cell, string accountId, string accessToken, KeyPair dpop)
{
    public string AccountId { get; } = accountId;
    public string AccessToken { get; } = accessToken;

    public async Task<CellReply> SendAsync(HttpMethod method, string path, object? body = null, bool signedIn = true)
    {
        using var request = new HttpRequestMessage(method, cell.Url + path);
        if (signedIn)
        {
            request.Headers.TryAddWithoutValidation("Authorization", "DPoP " + AccessToken);
            request.Headers.TryAddWithoutValidation("DPoP", DpopProofService.Create(method.Method, request.RequestUri!, AccessToken, dpop.PublicKey, dpop.PrivateKey));
        }
        if (body is not null) request.Content = body as HttpContent ?? JsonContent.Create(body);
        using var response = await cell.Http.SendAsync(request);
        return new CellReply(response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public Task<CellReply> GetAsync(string path) => SendAsync(HttpMethod.Get, path);
    public Task<CellReply> PostAsync(string path, object? body = null) => SendAsync(HttpMethod.Post, path, body ?? new { });
    public Task<CellReply> PutAsync(string path, object? body = null) => SendAsync(HttpMethod.Put, path, body ?? new { });
    public Task<CellReply> PatchAsync(string path, object? body = null) => SendAsync(HttpMethod.Patch, path, body ?? new { });
    public Task<CellReply> DeleteAsync(string path) => SendAsync(HttpMethod.Delete, path);

    /// <summary>A session of this account (POST /v1/sessions), in the workspace and project when named; answers its id.</summary>
    public async Task<string> CreateSessionAsync(string? workspaceId = null, string? projectId = null)
    {
        var created = await PostAsync("/v1/sessions", new { tag = Guid.NewGuid().ToString("N"), metadata = "bWV0YQ==", workspaceId, projectId });
        Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
        return created.Json.GetProperty("session").GetProperty("id").GetString()!;
    }
}

/// <summary>A project, its workspace and a session in it, made through the cell's routes.</summary>
public sealed record LinkedSession(string ProjectId, string WorkspaceId, string SessionId);

public sealed record CellReply(HttpStatusCode Status, string Body)
{
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    public override string ToString() => $"{(int)Status} {Body}";
}

/// <summary>
/// A <see cref="RunningCell"/> with Ada's own machine linked to her (claim, then approve with the
/// account content key sealed to the host's exchange key), as the cell's local enrollment does, and
/// Bob signed in beside her. AddSessionAsync makes a project, workspace and session of Ada on the
/// machine's execution environment through the project and session routes.
/// </summary>
public class LinkedCell(params (string Name, string Value)[] environment) : RunningCell(environment), IAsyncLifetime
{
    public SignedInAccount Ada { get; private set; } = null!;
    public SignedInAccount Bob { get; private set; } = null!;
    public string EnvironmentId { get; private set; } = "";
    public string MachineId { get; private set; } = "";
    /// <summary>The account content key sealed to the host at approval; its daemon wraps each session's data key to it.</summary>
    public byte[] ContentKey { get; } = SodiumCore.GetRandomBytes(32);

    /// <summary>The repository's root, for the stand-ins in stubs/.</summary>
    public static string Checkout { get; } = Enumerable.Range(0, 8)
        .Select(up => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, string.Concat(Enumerable.Repeat("../", up)))))
        .First(directory => File.Exists(Path.Combine(directory, "Dramenex.slnx")));

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        Ada = await SignInAsync("Ada");
        Bob = await SignInAsync("Bob");
        var claim = (await Ada.PostAsync("/v3/local/machine-pairing/claim")).Json;
        var sealedKey = Dramenex.Crypto.NaClCrypto.EncryptForPublicKey(ContentKey, Convert.FromBase64String(claim.GetProperty("keyExchangePublicKey").GetString()!));
        var approved = await Ada.PostAsync($"/v3/machine-pairings/{claim.GetProperty("pairingId").GetString()}/approve",
            new { verification_code = claim.GetProperty("verificationCode").GetString(), encrypted_content_key = Convert.ToBase64String(sealedKey) });
        Assert.Equal(HttpStatusCode.OK, approved.Status);
        // Claiming again after the approval completes the host's enrollment.
        Assert.Equal("active", (await Ada.PostAsync("/v3/local/machine-pairing/claim")).Json.GetProperty("state").GetString());
        // The host's environment is listed running once its daemon runtime has started.
        for (var attempt = 0; attempt < 120 && EnvironmentId == ""; attempt++)
        {
            var running = (await Ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows").EnumerateArray()
                .FirstOrDefault(row => row.GetProperty("lifecycleState").GetString() == "running");
            if (running.ValueKind == JsonValueKind.Object)
                (EnvironmentId, MachineId) = (running.GetProperty("id").GetString()!, running.GetProperty("machineId").GetString()!);
            else
                await Task.Delay(250);
        }
        Assert.True(EnvironmentId != "", "the linked machine's execution environment never started");
    }

    /// <summary>
    /// Ada's project with its workspace at <paramref name="cwd"/> on the machine's environment (POST
    /// /v1/projects) and an active session in it (POST /v1/sessions, then …/active), made as a client makes them.
    /// </summary>
    public async Task<LinkedSession> AddSessionAsync(string cwd)
    {
        var created = await Ada.PostAsync("/v1/projects", new { title = "p", workspace = new { cwd, executionEnvironmentId = EnvironmentId } });
        Assert.True(created.Status == HttpStatusCode.Created, created.ToString());
        var project = created.Json.GetProperty("project");
        var (projectId, workspaceId) = (project.GetProperty("id").GetString()!, project.GetProperty("initialWorkspaceId").GetString()!);
        var sessionId = await Ada.CreateSessionAsync(workspaceId, projectId);
        Assert.Equal(HttpStatusCode.OK, (await Ada.PostAsync($"/v1/sessions/{sessionId}/active", new { active = true })).Status);
        return new(projectId, workspaceId, sessionId);
    }
}
