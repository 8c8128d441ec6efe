using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// The cell's session-control and import routes, through the running cell with its own machine linked
/// to Ada (claim, then approve with the account content key sealed to the host's exchange key): each
/// call goes on to the machine's daemon. The user home the daemon scans holds one Claude Code transcript.
/// </summary>
public sealed class AgentSessionRouteTests(AgentSessionRouteTests.TranscriptCell cell) : IClassFixture<AgentSessionRouteTests.TranscriptCell>
{
    public sealed class TranscriptCell() : LinkedCell(("HOME", UserHome)), IAsyncLifetime
    {
        internal static readonly string UserHome = Path.Combine(Path.GetTempPath(), "dramenex-user-" + Guid.NewGuid().ToString("N"));

        public new async Task InitializeAsync()
        {
            var transcripts = Directory.CreateDirectory(Path.Combine(UserHome, ".claude", "projects", "-tmp-demo")).FullName;
            var sessionId = "11111111-2222-3333-4444-555555555555";
            File.WriteAllLines(Path.Combine(transcripts, sessionId + ".jsonl"),
            [
                $$$"""{"type":"user","sessionId":"{{{sessionId}}}","cwd":"/tmp/demo","timestamp":"2026-12-01T10:00:00Z","uuid":"u1","message":{"role":"user","content":"Add a README"}}""",
                $$$"""{"type":"assistant","sessionId":"{{{sessionId}}}","cwd":"/tmp/demo","timestamp":"2026-12-01T10:00:05Z","uuid":"a1","parentUuid":"u1","message":{"role":"assistant","content":[{"type":"text","text":"Done."}]}}""",
            ]);
            await base.InitializeAsync();
        }
    }

    // The cell reads a forwarded body only when its length is declared, as clients send it.
    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    // Run and abort go to the daemon of the machine running the session, which answers for its own
    // turn router (no turn of this session runs there); Bob's calls for Ada's session never leave the cell.
    [Fact]
    public async Task SessionRunAndAbort_ReachTheSessionsDaemon_AnotherAccountIsRefused()
    {
        var sessionId = (await cell.AddSessionAsync(Directory.CreateTempSubdirectory().FullName)).SessionId;

        var run = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/run", Json(new { text = "Add a README" }));
        Assert.True(run.Status == HttpStatusCode.OK, run.ToString());
        Assert.Equal("running codeAgent session not found", run.Json.GetProperty("error").GetString());
        var abort = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/abort");
        Assert.Equal(HttpStatusCode.OK, abort.Status);
        Assert.False(abort.Json.GetProperty("ok").GetBoolean());

        Assert.Equal(HttpStatusCode.NotFound, (await cell.Bob.PostAsync($"/v1/agent-sessions/{sessionId}/run", Json(new { text = "x" }))).Status);
        var refused = await cell.Bob.PostAsync($"/v1/agent-sessions/{sessionId}/abort");
        Assert.Equal(HttpStatusCode.NotFound, refused.Status);
        Assert.Equal("session_not_found", refused.Json.GetProperty("error").GetString());
    }

    // A checkpoint revert names its checkpoint before anything is forwarded.
    [Fact]
    public async Task CheckpointRevert_WithoutCheckpointId_IsRefusedBeforeTheDaemon()
    {
        var sessionId = (await cell.AddSessionAsync(Directory.CreateTempSubdirectory().FullName)).SessionId;

        var reply = await cell.Ada.PostAsync($"/v1/agent-sessions/{sessionId}/checkpoints/revert", Json(new { label = "x" }));

        Assert.Equal(HttpStatusCode.BadRequest, reply.Status);
        Assert.Equal("checkpoint_id_required", reply.Json.GetProperty("error").GetString());
    }

    // The scan runs on Ada's machine and finds its Claude Code transcript; Bob has no machine linked.
    [Fact]
    public async Task ImportScan_FindsTheMachinesTranscripts_AnAccountWithoutMachineIsRefused()
    {
        var scan = await cell.Ada.PostAsync("/v1/import/scan");
        Assert.True(scan.Status == HttpStatusCode.OK, scan.ToString());
        Assert.Contains("11111111-2222-3333-4444-555555555555", scan.Body);

        var refused = await cell.Bob.PostAsync("/v1/import/scan");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.Status);
        Assert.Equal("daemon_unreachable", refused.Json.GetProperty("error").GetString());
    }
}
