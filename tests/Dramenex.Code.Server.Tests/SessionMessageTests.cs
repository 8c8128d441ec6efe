using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// The session message routes (BundledLocalRuntime.SessionMessageRoutes, LocalRouteState) through the running
/// cell. Sessions are created through POST /v1/sessions.
/// </summary>
public sealed class SessionMessageCell() : RunningCell();

public sealed class SessionMessageTests(SessionMessageCell cell) : IClassFixture<SessionMessageCell>
{
    // A client's message is stored in the session and read back; its turn waits for the session's
    // machine, since no machine has launched this session.
    [Fact]
    public async Task MessageSentToTheSession_IsStoredAndReadBack()
    {
        var ada = await cell.SignInAsync("Ada");
        var sessionId = await ada.CreateSessionAsync();

        var sent = await ada.PostAsync($"/v3/sessions/{sessionId}/messages", new { messages = new[] { new { content = "aGVsbG8=", localId = "m-1" } } });
        Assert.Equal(HttpStatusCode.OK, sent.Status);
        Assert.Equal(1, sent.Json.GetProperty("messages")[0].GetProperty("seq").GetInt32());
        Assert.Equal("pending", sent.Json.GetProperty("turn").GetProperty("status").GetString());
        // A retried post under the same local id answers the stored message.
        var retried = await ada.PostAsync($"/v3/sessions/{sessionId}/messages", new { messages = new[] { new { content = "aGVsbG8=", localId = "m-1" } } });
        Assert.Equal(sent.Json.GetProperty("messages")[0].GetProperty("id").GetString(), retried.Json.GetProperty("messages")[0].GetProperty("id").GetString());

        var read = (await ada.GetAsync($"/v3/sessions/{sessionId}/messages")).Json.GetProperty("messages");
        Assert.Equal(1, read.GetArrayLength());
        Assert.Equal(("m-1", "encrypted", "aGVsbG8="), (read[0].GetProperty("localId").GetString(), read[0].GetProperty("content").GetProperty("t").GetString(), read[0].GetProperty("content").GetProperty("c").GetString()));

        // The session's machine reads on from the last sequence number it saw.
        await ada.PostAsync($"/v3/sessions/{sessionId}/messages", new { messages = new[] { new { content = "YWdhaW4=", localId = "m-2" } } });
        var after = (await ada.GetAsync($"/v3/sessions/{sessionId}/messages?after_seq=1")).Json.GetProperty("messages");
        Assert.Equal(2, Assert.Single(after.EnumerateArray()).GetProperty("seq").GetInt32());
    }

    // A queued message is added and listed, then claimed into the session by the client (send-now):
    // it leaves the queue and reads back as the session's next message.
    [Fact]
    public async Task QueuedMessage_IsAddedListedAndClaimedIntoTheSession()
    {
        var ada = await cell.SignInAsync("Ada");
        var sessionId = await ada.CreateSessionAsync();

        var added = await ada.PostAsync($"/v3/sessions/{sessionId}/queued-messages", new { content = "cXVldWVk", localId = "q-1" });
        Assert.Equal(HttpStatusCode.OK, added.Status);
        var queueId = added.Json.GetProperty("queuedMessage").GetProperty("id").GetString();
        var listed = await ada.GetAsync($"/v3/sessions/{sessionId}/queued-messages");
        Assert.Equal(queueId, listed.Json.GetProperty("messages")[0].GetProperty("id").GetString());

        var claimed = await ada.PostAsync($"/v3/sessions/{sessionId}/queued-messages/{queueId}/send-now");
        Assert.Equal(HttpStatusCode.OK, claimed.Status);
        Assert.Equal(1, claimed.Json.GetProperty("message").GetProperty("seq").GetInt32());
        Assert.Equal(0, (await ada.GetAsync($"/v3/sessions/{sessionId}/queued-messages")).Json.GetProperty("messages").GetArrayLength());
        var message = (await ada.GetAsync($"/v3/sessions/{sessionId}/messages")).Json.GetProperty("messages")[0];
        Assert.Equal("q-1", message.GetProperty("localId").GetString());
        Assert.Equal("cXVldWVk", message.GetProperty("content").GetProperty("c").GetString());

        // Only the session's machine takes the next queued message.
        Assert.Equal(HttpStatusCode.Forbidden, (await ada.PostAsync($"/v3/sessions/{sessionId}/queued-messages/claim-next")).Status);
    }

    // Another account's session is refused on every message route, and nothing is stored in it.
    [Fact]
    public async Task AnotherAccountsSession_IsRefused()
    {
        var ada = await cell.SignInAsync("Ada");
        var eve = await cell.SignInAsync("Eve");
        var sessionId = await ada.CreateSessionAsync();

        Assert.Equal(HttpStatusCode.NotFound, (await eve.PostAsync($"/v3/sessions/{sessionId}/messages", new { messages = new[] { new { content = "eA==" } } })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await eve.GetAsync($"/v3/sessions/{sessionId}/messages")).Status);
        Assert.Equal(HttpStatusCode.Gone, (await eve.PostAsync($"/v3/sessions/{sessionId}/queued-messages", new { content = "eA==" })).Status);
        Assert.Equal(HttpStatusCode.Gone, (await eve.GetAsync($"/v3/sessions/{sessionId}/queued-messages")).Status);
        Assert.Equal(0, (await ada.GetAsync($"/v3/sessions/{sessionId}/messages")).Json.GetProperty("messages").GetArrayLength());
    }

    // A client may not post under a local id reserved for the session's machine.
    [Fact]
    public async Task ReservedLocalId_IsRefusedToAClient()
    {
        var ada = await cell.SignInAsync("Ada");
        var sessionId = await ada.CreateSessionAsync();
        var refused = await ada.PostAsync($"/v3/sessions/{sessionId}/messages", new { messages = new[] { new { content = "eA==", localId = "daemon:wf-event:d1" } } });
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
        Assert.Contains("reserved_local_id", refused.Body);
    }
}

/// <summary>
/// A <see cref="LinkedCell"/> whose account has an openai-compatible integration on the stand-in LLM
/// (stubs/llm/program), started here on a free port and stopped with the cell.
/// </summary>
public sealed class ChatCell() : LinkedCell(), IAsyncLifetime
{
    private System.Diagnostics.Process? _llm;
    public string IntegrationId { get; private set; } = "";

    public new async Task InitializeAsync()
    {
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Checkout, "stubs/llm/program/bin/Debug/net10.0/Dramenex.Stubs.Llm.dll"));
        start.ArgumentList.Add(port.ToString());
        _llm = System.Diagnostics.Process.Start(start)!;
        var baseUrl = await _llm.StandardOutput.ReadLineAsync();
        await base.InitializeAsync();
        // The custom provider serves the model its user names.
        Assert.Equal(HttpStatusCode.OK, (await Ada.PutAsync("/v1/llm/providers/openai-compatible/models", new { models = new[] { "stand-in" } })).Status);
        var created = await Ada.PostAsync("/v1/integrations", new { provider = "openai-compatible", label = "stand-in", authMethodId = "endpoint", tokenPayload = JsonSerializer.Serialize(new { baseUrl, apiKey = "sk-stand-in" }) });
        Assert.True(created.Status == HttpStatusCode.OK, created.ToString());
        IntegrationId = created.Json.GetProperty("id").GetString()!;
    }

    public new async Task DisposeAsync()
    {
        if (_llm is { HasExited: false }) _llm.Kill(entireProcessTree: true);
        await base.DisposeAsync();
    }
}

/// <summary>
/// A session the code agent runs on Ada's linked machine (POST /v1/agent-sessions), its LLM the stand-in:
/// a message sent to it runs a turn whose answer reads back from its messages; an abort stops the turn.
/// Messages are sealed with the session's data key, which the machine wraps to the account's content key.
/// </summary>
public sealed partial class SessionTurnTests(ChatCell cell) : IClassFixture<ChatCell>
{
    private async Task<(string SessionId, byte[] DataKey, string Cwd)> StartAsync(string permissionMode = "bypassPermissions")
    {
        var cwd = Directory.CreateTempSubdirectory().FullName;
        var project = await cell.AddSessionAsync(cwd);
        var started = await cell.Ada.PostAsync("/v1/agent-sessions", new
        {
            execution_environment_id = cell.EnvironmentId, cwd, workspace_id = project.WorkspaceId, project_id = project.ProjectId,
            integration_account_id = cell.IntegrationId, model = "stand-in", orchestrator = "none", permission_mode = permissionMode,
        });
        Assert.True(started.Status == HttpStatusCode.OK, started.ToString());
        var sessionId = started.Json.GetProperty("session_id").GetString()!;
        var wrapped = Convert.FromBase64String((await cell.Ada.GetAsync($"/v1/sessions/{sessionId}")).Json.GetProperty("dataEncryptionKey").GetString()!);
        return (sessionId, Dramenex.Crypto.NaClCrypto.DecryptFromPublicKey(wrapped[1..], Dramenex.Crypto.AgentSecretDerivation.DeriveContentKeyPair(cell.ContentKey).SecretKey)!, cwd);
    }

    private static object UserMessage(string text, byte[] dataKey) => new
    {
        messages = new[] { new { content = Convert.ToBase64String(Dramenex.Crypto.NaClCrypto.EncryptWithDataKey(new { role = "user", content = new { type = "text", text } }, dataKey)), localId = Guid.NewGuid().ToString("N") } },
    };

    // The agent's events of the session, decrypted, once one of them matches.
    private async Task<List<JsonElement>> WaitForEventAsync(string sessionId, byte[] dataKey, Func<JsonElement, bool> match)
    {
        for (var attempt = 0; ; attempt++)
        {
            var events = (await cell.Ada.GetAsync($"/v3/sessions/{sessionId}/messages")).Json.GetProperty("messages").EnumerateArray()
                .Select(message => Dramenex.Crypto.NaClCrypto.DecryptWithDataKey<JsonElement>(Convert.FromBase64String(message.GetProperty("content").GetProperty("c").GetString()!), dataKey))
                .Where(body => body.TryGetProperty("data", out var data) && data.TryGetProperty("ev", out _))
                .Select(body => body.GetProperty("data").GetProperty("ev")).ToList();
            if (events.Any(match) || attempt == 60) return events;
            await Task.Delay(500);
        }
    }

    // The stand-in calls the agent's shell tool with the message's last word, then answers with its result.
    [Fact]
    public async Task MessageSentToTheSession_RunsTheCodeAgentsTurn_TheAnswerReadsBack_AnotherAccountIsRefused()
    {
        var (sessionId, dataKey, cwd) = await StartAsync();

        var sent = await cell.Ada.PostAsync($"/v3/sessions/{sessionId}/messages", UserMessage("Show the working directory with pwd", dataKey));
        Assert.Equal(HttpStatusCode.OK, sent.Status);
        Assert.Equal("machine", sent.Json.GetProperty("turn").GetProperty("status").GetString());

        var events = await WaitForEventAsync(sessionId, dataKey, ev => ev.GetProperty("t").GetString() == "turn-end");
        Assert.Equal("completed", events.Last(ev => ev.GetProperty("t").GetString() == "turn-end").GetProperty("status").GetString());
        var answer = events.Single(ev => ev.GetProperty("t").GetString() == "text").GetProperty("text").GetString();
        Assert.StartsWith("Tool result: exit code: 0", answer);
        Assert.Contains(cwd, answer);

        Assert.Equal(HttpStatusCode.NotFound, (await cell.Bob.PostAsync($"/v3/sessions/{sessionId}/messages", UserMessage("pwd", dataKey))).Status);
    }

    // A command that is not read-only waits for the user's permission; the abort (a session.abort
    // event to the machine) ends the running turn there. Bob may not abort Ada's session.
    [Fact]
    public async Task AgentSessionsTurn_IsAbortedOnTheMachine_AnotherAccountIsRefused()
    {
        var (sessionId, dataKey, _) = await StartAsync();
        await cell.Ada.PostAsync($"/v3/sessions/{sessionId}/messages", UserMessage("Create a file with touch", dataKey));
        await WaitForEventAsync(sessionId, dataKey, ev => ev.GetProperty("t").GetString() == "tool-call-start");

        Assert.Equal(HttpStatusCode.NotFound, (await cell.Bob.PostAsync($"/v3/sessions/{sessionId}/messages", new { command = "abort" })).Status);
        var aborted = await cell.Ada.PostAsync($"/v3/sessions/{sessionId}/messages", new { command = "abort" });
        Assert.True(aborted.Status == HttpStatusCode.OK, aborted.ToString());

        var events = await WaitForEventAsync(sessionId, dataKey, ev => ev.GetProperty("t").GetString() == "turn-end");
        Assert.NotEqual("completed", Assert.Single(events, ev => ev.GetProperty("t").GetString() == "turn-end").GetProperty("status").GetString());
    }
}
