using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>
/// The code-agent session's permission mode and questions, and its checkpoints, through the cell's
/// /v1/agent-sessions routes that go on to the session's daemon.
/// </summary>
public sealed partial class SessionTurnTests
{
    // The cell reads a forwarded body only when its length is declared, as clients send it.
    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    static bool IsText(JsonElement ev, string part) => ev.GetProperty("t").GetString() == "text" && ev.GetProperty("text").GetString()!.Contains(part);

    // The permission question pending on the session, once it is asked.
    async Task<JsonElement> PendingAsync(string sessionId)
    {
        JsonElement pending = default;
        for (var attempt = 0; attempt < 60 && pending.ValueKind != JsonValueKind.Object; attempt++, await Task.Delay(500))
            pending = (await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/permission/pending", Json(new { }))).Json.GetProperty("pending").EnumerateArray().FirstOrDefault();
        return pending;
    }

    // Launched in the default mode, the agent asks before `ls`; the question is pending on the
    // session, the answer lets the turn finish, and a turn sent with /run that names no mode asks too.
    [Fact]
    public async Task DefaultMode_AsksBeforeLs_TheAnswerFinishesTheTurn_ARunTurnAsksToo()
    {
        var (sessionId, dataKey, cwd) = await StartAsync("default");
        File.WriteAllText(Path.Combine(cwd, "listed.txt"), "");
        await cell.Ada.PostAsync($"/v3/sessions/{sessionId}/messages", UserMessage("List the files with ls", dataKey));

        var pending = await PendingAsync(sessionId);
        Assert.Equal(("code_bash", "ls"), (pending.GetProperty("tool_name").GetString(), pending.GetProperty("description").GetString()));
        var answered = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/permission/answer", Json(new { requestId = pending.GetProperty("id").GetString(), resolution = "allow" }));
        Assert.True(answered.Json.GetProperty("ok").GetBoolean(), answered.ToString());
        Assert.Contains(await WaitForEventAsync(sessionId, dataKey, ev => IsText(ev, "listed.txt")), ev => IsText(ev, "listed.txt"));

        var run = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/run", Json(new { text = "List the files with ls" }));
        Assert.True(run.Json.GetProperty("ok").GetBoolean(), run.ToString());
        Assert.Equal("ls", (await PendingAsync(sessionId)).GetProperty("description").GetString());
    }

    // Launched with bypassPermissions, the agent runs `ls` without asking, for a message and for a
    // turn sent with /run that names no mode.
    [Fact]
    public async Task BypassPermissions_RunsLsWithoutAsking_AlsoInARunTurn()
    {
        var (sessionId, dataKey, cwd) = await StartAsync();
        File.WriteAllText(Path.Combine(cwd, "listed.txt"), "");
        await cell.Ada.PostAsync($"/v3/sessions/{sessionId}/messages", UserMessage("List the files with ls", dataKey));
        Assert.Contains(await WaitForEventAsync(sessionId, dataKey, ev => IsText(ev, "listed.txt")), ev => IsText(ev, "listed.txt"));

        File.WriteAllText(Path.Combine(cwd, "run.txt"), "");
        var run = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/run", Json(new { text = "List the files with ls" }));
        Assert.True(run.Json.GetProperty("ok").GetBoolean(), run.ToString());
        Assert.Contains(await WaitForEventAsync(sessionId, dataKey, ev => IsText(ev, "run.txt")), ev => IsText(ev, "run.txt"));
    }

    // The session's checkpoints are listed by its daemon, which reads the session from the cell.
    [Fact]
    public async Task SessionsCheckpoints_AreListed()
    {
        var (sessionId, _, _) = await StartAsync();
        var listed = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/checkpoints/list", Json(new { }));
        Assert.True(listed.Status == HttpStatusCode.OK && listed.Json.GetProperty("ok").GetBoolean(), listed.ToString());
        Assert.Equal(JsonValueKind.Array, listed.Json.GetProperty("checkpoints").ValueKind);
    }
}
