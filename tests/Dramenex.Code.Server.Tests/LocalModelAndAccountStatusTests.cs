using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// Through the running cell with Ada's machine linked: a local LiteRT model chosen as a user chooses
/// it (the engine the stand-in in stubs/litert, built beside the program; the model file installed in
/// the home with its verification receipt), an Anthropic subscription account's status read from the
/// LLM stand-in (stubs/llm/program), and mistakes that the cell answers with their own error codes.
/// </summary>
public sealed class LocalModelAndAccountStatusTests(LocalModelAndAccountStatusTests.LocalModelCell cell) : IClassFixture<LocalModelAndAccountStatusTests.LocalModelCell>
{
    public sealed class LocalModelCell() : LinkedCell(
        ("PATH", $"{Path.Combine(Checkout, "stubs", "browser-worker")}:{Path.Combine(Checkout, "stubs", "screen")}:{Environment.GetEnvironmentVariable("PATH")}"),
        ("DRAMENEX_SCREEN_STANDIN_LOG", Path.Combine(Path.GetTempPath(), "dramenex-screen-" + Guid.NewGuid().ToString("N") + ".log"))), IAsyncLifetime
    {
        private System.Diagnostics.Process? _llm;
        public string LlmBaseUrl { get; private set; } = "";

        public new async Task InitializeAsync()
        {
            // The pinned qwen3-0.6b file as the model store keeps it: its length, and the receipt it
            // writes once the file's SHA-256 matched the pin. The stand-in engine reads no weights.
            var models = Directory.CreateDirectory(Path.Combine(Home, "models", "litert")).FullName;
            var model = Path.Combine(models, "qwen3-0.6b.litertlm");
            using (var file = File.Create(model)) file.SetLength(344_671_744);
            File.WriteAllText(Path.Combine(models, "qwen3-0.6b.receipt.json"), JsonSerializer.Serialize(new
            {
                SchemaVersion = 1, ModelId = "qwen3-0.6b", ByteLength = 344_671_744L,
                Sha256 = "03e7da1eb1108b50dffaa9bb52cc7bcbad2eb0c66ca990267f480c1e545d2856",
                VerifiedAtUtc = DateTimeOffset.UtcNow, LastWriteTimeUtcTicks = File.GetLastWriteTimeUtc(model).Ticks,
            }));
            using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Checkout, "stubs/llm/program/bin/Debug/net10.0/Dramenex.Stubs.Llm.dll"));
            start.ArgumentList.Add(port.ToString());
            _llm = System.Diagnostics.Process.Start(start)!;
            LlmBaseUrl = (await _llm.StandardOutput.ReadLineAsync())!;
            await base.InitializeAsync();
        }

        public new async Task DisposeAsync()
        {
            if (_llm is { HasExited: false }) _llm.Kill(entireProcessTree: true);
            await base.DisposeAsync();
        }
    }

    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    /// <summary>A project and a workspace of Ada on her machine's environment, made through the project routes.</summary>
    private async Task<(string ProjectId, string WorkspaceId, string Cwd)> WorkspaceAsync(string key)
    {
        var projectId = (await cell.Ada.PostAsync("/v1/projects/import/ensure", new { sourceKey = key, title = key })).Json.GetProperty("projectId").GetString()!;
        var cwd = Directory.CreateTempSubdirectory().FullName;
        var workspace = await cell.Ada.PostAsync("/v1/workspaces", new { projectId, title = key, cwd, executionEnvironmentId = cell.EnvironmentId });
        Assert.True(workspace.Status == HttpStatusCode.Created, workspace.ToString());
        return (projectId, workspace.Json.GetProperty("id").GetString()!, cwd);
    }

    // The local provider serves its transport's models with no list saved; the integration is made
    // with neither a model list nor a token payload, and a code-agent session on it runs its turn on
    // the stand-in engine, which streams the prompt's words back.
    [Fact]
    public async Task LocalLiteRtIntegration_MadeWithoutModelsOrPayload_ServesACodeAgentSession()
    {
        var served = await cell.Ada.GetAsync("/v1/llm/providers/local-litert/models");
        Assert.Contains("qwen3-0.6b", served.Body);
        var created = await cell.Ada.PostAsync("/v1/integrations", new { provider = "local-litert", authMethodId = "none", machineId = cell.MachineId });
        Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
        Assert.Equal(["qwen3-0.6b"], created.Json.GetProperty("models").EnumerateArray().Select(model => model.GetString()));

        var (projectId, workspaceId, cwd) = await WorkspaceAsync("litert");
        var started = await cell.Ada.PostAsync("/v1/agent-sessions", new
        {
            execution_environment_id = cell.EnvironmentId, cwd, workspace_id = workspaceId, project_id = projectId,
            integration_account_id = created.Json.GetProperty("id").GetString(), model = "qwen3-0.6b", orchestrator = "none", permission_mode = "bypassPermissions",
        });
        Assert.True(started.Status == HttpStatusCode.OK, started.ToString());
        var sessionId = started.Json.GetProperty("session_id").GetString()!;
        var wrapped = Convert.FromBase64String((await cell.Ada.GetAsync($"/v1/sessions/{sessionId}")).Json.GetProperty("dataEncryptionKey").GetString()!);
        var dataKey = Dramenex.Crypto.NaClCrypto.DecryptFromPublicKey(wrapped[1..], Dramenex.Crypto.AgentSecretDerivation.DeriveContentKeyPair(cell.ContentKey).SecretKey)!;
        var message = Dramenex.Crypto.NaClCrypto.EncryptWithDataKey(new { role = "user", content = new { type = "text", text = "hello local model" } }, dataKey);
        var sent = await cell.Ada.PostAsync($"/v3/sessions/{sessionId}/messages", new { messages = new[] { new { content = Convert.ToBase64String(message), localId = "m-1" } } });
        Assert.Equal(HttpStatusCode.OK, sent.Status);

        List<JsonElement> events = [];
        for (var attempt = 0; attempt < 60 && !events.Any(ev => ev.GetProperty("t").GetString() == "turn-end"); attempt++)
        {
            await Task.Delay(500);
            events = (await cell.Ada.GetAsync($"/v3/sessions/{sessionId}/messages")).Json.GetProperty("messages").EnumerateArray()
                .Select(row => Dramenex.Crypto.NaClCrypto.DecryptWithDataKey<JsonElement>(Convert.FromBase64String(row.GetProperty("content").GetProperty("c").GetString()!), dataKey))
                .Where(body => body.TryGetProperty("data", out var data) && data.TryGetProperty("ev", out _))
                .Select(body => body.GetProperty("data").GetProperty("ev")).ToList();
        }
        Assert.Equal("completed", events.Last(ev => ev.GetProperty("t").GetString() == "turn-end").GetProperty("status").GetString());
        // The stand-in engine streamed back the Qwen prompt the local client rendered.
        Assert.StartsWith("<|im_start|>system", events.First(ev => ev.GetProperty("t").GetString() == "text").GetProperty("text").GetString());
    }

    // A subscription account (Claude through the managed CLIProxy runtime, here the stand-in) reads
    // its usage windows from the runtime it names; a refresh reads them again after the account used
    // the provider. An API-key account stays unsupported.
    [Fact]
    public async Task AnthropicSubscriptionStatus_ReadsItsUsageWindowsFromTheStandIn_AnApiKeyIsUnsupported()
    {
        var subscription = await cell.Ada.PostAsync("/v1/integrations", new
        {
            provider = "cliproxy-anthropic-oauth", authMethodId = "provider-account",
            tokenPayload = JsonSerializer.Serialize(new { oauth = "managed", baseUrl = cell.LlmBaseUrl, apiKey = "proxy-key", managedRuntimeId = new string('a', 32) }),
        });
        Assert.True(subscription.Status == HttpStatusCode.OK, subscription.ToString());
        var statusPath = $"/v1/llm/accounts/{subscription.Json.GetProperty("id").GetString()}/status";

        var status = await cell.Ada.GetAsync(statusPath);
        Assert.True(status.Status == HttpStatusCode.OK, status.ToString());
        Assert.Equal("ok", status.Json.GetProperty("status").GetString());
        var limits = status.Json.GetProperty("limits").EnumerateArray().ToDictionary(limit => limit.GetProperty("id").GetString()!);
        Assert.Equal(0, limits["anthropic.subscription.five_hour"].GetProperty("usedPercent").GetDouble());
        Assert.Equal(100, limits["anthropic.subscription.seven_day"].GetProperty("remainingPercent").GetDouble());

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", "proxy-key");
        await http.PostAsync(cell.LlmBaseUrl + "chat/completions", Json(new { model = "claude-x", messages = new[] { new { role = "user", content = "one two three four five" } } }));
        var refreshed = await cell.Ada.PostAsync(statusPath + "/refresh");
        var fiveHour = refreshed.Json.GetProperty("limits").EnumerateArray().Single(limit => limit.GetProperty("id").GetString() == "anthropic.subscription.five_hour");
        Assert.True(fiveHour.GetProperty("usedPercent").GetDouble() > 0, refreshed.ToString());
        Assert.Equal(JsonValueKind.String, fiveHour.GetProperty("resetsAt").ValueKind);
        Assert.False(string.IsNullOrEmpty(refreshed.Json.GetProperty("identity").GetProperty("upstreamAccountId").GetString()));

        var apiKey = await cell.Ada.PostAsync("/v1/integrations", new { provider = "anthropic", authMethodId = "api-key", tokenPayload = JsonSerializer.Serialize(new { apiKey = "sk-ant" }) });
        Assert.Equal("unsupported", (await cell.Ada.GetAsync($"/v1/llm/accounts/{apiKey.Json.GetProperty("id").GetString()}/status")).Json.GetProperty("status").GetString());
    }

    // A session naming a workspace Ada doesn't have, or Bob's, is not found.
    [Fact]
    public async Task SessionNamingAnUnknownOrAnotherAccountsWorkspace_IsNotFound()
    {
        var (_, workspaceId, _) = await WorkspaceAsync("workspaces");
        foreach (var (account, workspace) in new[] { (cell.Ada, "wsp_missing"), (cell.Bob, workspaceId) })
        {
            var refused = await account.PostAsync("/v1/sessions", new { tag = Guid.NewGuid().ToString("N"), metadata = "m", workspaceId = workspace });
            Assert.Equal(HttpStatusCode.NotFound, refused.Status);
            Assert.Equal("workspace_not_found", refused.Json.GetProperty("error").GetString());
        }
    }

    // The browser engine's refusal of an unknown tab, and a screen click in a frame of no size, are
    // the caller's mistakes.
    [Fact]
    public async Task BrowserNavigateOnAnUnknownTab_AndAScreenClickInAnEmptyFrame_AreRefusedAsBadRequests()
    {
        var (projectId, workspaceId, _) = await WorkspaceAsync("desktop");
        var sessionId = (await cell.Ada.PostAsync("/v1/sessions", new { tag = "desktop", metadata = "m", projectId, workspaceId })).Json.GetProperty("session").GetProperty("id").GetString();
        var target = $"?machine_id={cell.MachineId}&session_id={sessionId}";
        var opened = await cell.Ada.PostAsync("/api/browser/sessions" + target, Json(new { initialUrl = "https://example.test/" }));
        Assert.True(opened.Status == HttpStatusCode.OK, opened.ToString());
        var browserSessionId = opened.Json.GetProperty("browserSessionId").GetString()!;
        var control = await cell.Ada.PostAsync("/api/browser/control" + target, Json(new { browserSessionId, owner = "user", clientId = "t" }));
        var controlToken = control.Json.GetProperty("controlToken").GetString();

        var navigated = await cell.Ada.PostAsync("/api/browser/navigate" + target, Json(new { browserSessionId, controlToken, clientId = "t", tabId = "tab-404", url = "https://example.test/x" }));
        Assert.Equal(HttpStatusCode.BadRequest, navigated.Status);
        Assert.Equal("browser_tab_not_found", navigated.Json.GetProperty("error").GetString());

        var click = await cell.Ada.PostAsync($"/api/screen/click?id={sessionId}&machine_id={cell.MachineId}", Json(new { x = 1, y = 1, frameWidth = 0, frameHeight = 0 }));
        Assert.Equal(HttpStatusCode.BadRequest, click.Status);
        Assert.Equal("The frame size must be positive.", click.Json.GetProperty("error").GetString());
    }
}
