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
}

public sealed record CellReply(HttpStatusCode Status, string Body)
{
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    public override string ToString() => $"{(int)Status} {Body}";
}
