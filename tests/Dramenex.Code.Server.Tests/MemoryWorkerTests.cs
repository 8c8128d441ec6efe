using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Sodium;
using Xunit;

/// <summary>
/// The memory MCP worker a cell started in bundled local mode supervises on 127.0.0.1:13050
/// (CoreMcpMemoryHostedService), called as the daemon calls it: SharedMcpServer's context and the daemon's per-call token;
/// and the session digest of the cell's linked machine, whose accepted facts its daemon writes to the account memory.
/// </summary>
[Collection("PGlite sidecar")]
public sealed class MemoryWorkerTests(MemoryWorkerTests.Cell cell) : IClassFixture<MemoryWorkerTests.Cell>
{
    public sealed class Cell() : LinkedCell(("Dramenex__BundledLocalMode", "true"),
        ("LANVEDOR_PGLITE_PACKAGE_DIR", Dramenex.Code.Server.Tests.ProviderTests.PglitePackage()));

    private const string WorkerUrl = "http://127.0.0.1:13050/lanvedor-mcp-memory";

    [Fact]
    public async Task A_fact_the_daemon_saves_through_the_worker_is_found_by_the_cell_and_by_the_worker()
    {
        var ada = await cell.SignInAsync("Ada");
        var environmentId = (await ada.GetAsync("/v1/execution-environments")).Json.GetProperty("rows")[0].GetProperty("id").GetString();
        var cwd = Directory.CreateTempSubdirectory("dramenex-memory-ws-").FullName;
        var workspaceId = (await ada.PostAsync("/v1/projects", new { title = "Lab", workspace = new { cwd, executionEnvironmentId = environmentId } }))
            .Json.GetProperty("project").GetProperty("initialWorkspaceId").GetString()!;
        var daemonToken = await LinkMachineAsync(ada);
        // Polls the worker's health for up to about a minute (120 tries, 500 ms apart), because
        // the hosted service starts it in the background. The loop gives up quietly, so a worker
        // that never comes up fails at the client creation below.
        for (var attempt = 0; attempt < 120 && !(await cell.Http.GetAsync(WorkerUrl + "/health")).IsSuccessStatusCode; attempt++) await Task.Delay(500);
        await using var worker = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(WorkerUrl) }));
        async Task<string> CallAsync(string tool, string name, string value)
        {
            // The __dramenex arguments carry the context SharedMcpServer adds. The shared memory
            // URL and bearer token point the worker at the cell and make it write with the
            // daemon's token.
            var result = await worker.CallToolAsync(tool, new Dictionary<string, object?>
            {
                [name] = value, ["__dramenexCwd"] = cwd, ["__dramenexSessionId"] = "ses_memory", ["__dramenexAccountId"] = ada.AccountId,
                ["__dramenexWorkspaceId"] = workspaceId, ["__dramenexSharedMemoryServerUrl"] = cell.Url,
                ["__dramenexSharedMemoryBearerToken"] = daemonToken,
            });
            // Only text blocks are joined; any other content in the result is dropped.
            return string.Concat(result.Content.OfType<TextContentBlock>().Select(block => block.Text));
        }

        var remembered = await CallAsync("rememberFact", "note", "The build pins every package version centrally.");
        Assert.True(remembered.StartsWith("Memory indexed"), remembered);

        // The query shares only some words with the note, so a hit shows a search through the
        // cell, not an exact lookup.
        var found = await ada.GetAsync($"/v1/memory/search?workspaceId={workspaceId}&query=" + Uri.EscapeDataString("which package version pins"));
        Assert.Contains("The build pins every package version centrally.", found.Body);
        Assert.Contains("The build pins every package version centrally.", await CallAsync("searchMemory", "query", "which package version pins"));
        // Sent by anyone else, the daemon's DPoP-bound token without its proof is still refused.
        using var bare = new HttpRequestMessage(HttpMethod.Get, cell.Url + "/v1/memory/search?query=packages");
        bare.Headers.TryAddWithoutValidation("Authorization", "Bearer " + daemonToken);
        var refused = await cell.Http.SendAsync(bare);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains("dpop_proof_required", await refused.Content.ReadAsStringAsync());
    }

    // The cell maps no path to its session-digest forwarders (.WorkflowRunAndMemoryForwarding), so the digest is driven on the daemon's loopback
    // API that its state file names to local clients: run, get, then accept, which the daemon writes through the cell.
    [Fact]
    public async Task A_session_digest_candidate_accepted_on_the_daemon_is_indexed_in_the_account_memory()
    {
        var cwd = Directory.CreateTempSubdirectory("dramenex-digest-ws-").FullName;
        var session = await cell.AddSessionAsync(cwd);
        // Single() requires exactly one daemon state file under machine-memberships, and throws if
        // the linked machine wrote none or several.
        var state = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(cell.Home, "machine-memberships"), "daemon.state.json", SearchOption.AllDirectories).Single())).RootElement;
        using var loopback = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{state.GetProperty("daemonLoopbackApiPort").GetInt32()}") };
        loopback.DefaultRequestHeaders.Authorization = new("Bearer", state.GetProperty("daemonLoopbackApiBearerToken").GetString());
        // One body is reused for all three actions: turns are added before run and candidateId
        // before accept, so get and accept also carry everything set so far.
        var body = new Dictionary<string, object> { ["sessionId"] = session.SessionId, ["workspaceId"] = session.WorkspaceId, ["executionEnvironmentId"] = cell.EnvironmentId, ["cwd"] = cwd };
        async Task<JsonElement> DigestAsync(string action) =>
            await (await loopback.PostAsJsonAsync("/memory/session-digest/" + action, body)).Content.ReadFromJsonAsync<JsonElement>();

        body["turns"] = new[] { new { turnId = "t1", seq = 1, user = "How are versions pinned?", assistant = "Every package version is pinned in Directory.Packages.props." } };
        await DigestAsync("run");
        // Only the first candidate is accepted.
        body["candidateId"] = (await DigestAsync("get")).GetProperty("digest").GetProperty("candidates")[0].GetProperty("id").GetString()!;
        var accepted = await DigestAsync("accept");
        Assert.True(accepted.GetProperty("writeResults")[0].GetProperty("status").GetString() == "indexed", accepted.ToString());
        Assert.Contains("Directory.Packages.props", (await cell.Ada.GetAsync($"/v1/memory/search?workspaceId={session.WorkspaceId}&query=versions%20pinned")).Body);
    }

    /// <summary>Links a machine to the account as `dramenex machine link` does and returns its daemon's access token.</summary>
    private async Task<string> LinkMachineAsync(SignedInAccount account)
    {
        // Two separate key pairs: the machine key signs the session request, and the DPoP key is
        // the one the issued token is bound to.
        var machine = PublicKeyAuth.GenerateKeyPair();
        var dpop = PublicKeyAuth.GenerateKeyPair();
        string B64(byte[] value) => Convert.ToBase64String(value);
        // The pairing is created without an account, as the machine itself would. The account then
        // claims it with the returned secret and approves it with the verification code from the
        // claim.
        var created = await (await cell.Http.PostAsJsonAsync(cell.Url + "/v3/machine-pairings", new Dictionary<string, string>
        {
            ["signing_public_key"] = B64(machine.PublicKey), ["key_exchange_public_key"] = B64(PublicKeyBox.GenerateKeyPair().PublicKey),
            ["label"] = "box", ["platform"] = "linux", ["project_root"] = "/work",
        })).Content.ReadFromJsonAsync<JsonElement>();
        var pairing = "/v3/machine-pairings/" + created.GetProperty("pairing_id").GetString();
        var claimed = await account.PostAsync(pairing + "/claim", new Dictionary<string, string> { ["claim_secret"] = created.GetProperty("claim_secret").GetString()! });
        Assert.Equal(HttpStatusCode.OK, (await account.PostAsync(pairing + "/approve", new Dictionary<string, string>
        {
            ["verification_code"] = claimed.Json.GetProperty("verificationCode").GetString()!, ["encrypted_content_key"] = B64(new byte[48]),
        })).Status);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The signed message binds the product, the millisecond timestamp and both public keys, so
        // the session request must send the same values.
        var message = DeviceSignature.BuildCanonicalMessage("dramenex-daemon", now, machine.PublicKey, dpop.PublicKey);
        var session = await (await cell.Http.PostAsJsonAsync(cell.Url + "/v3/auth/native/sessions", new
        {
            publicKey = B64(machine.PublicKey), timestampMs = now, product = "dramenex-daemon", label = "box", dpopPublicKey = B64(dpop.PublicKey),
            signature = B64(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(message), machine.PrivateKey)),
        })).Content.ReadFromJsonAsync<JsonElement>();
        return session.GetProperty("accessToken").GetString()!;
    }
}
