using System.Net;
using System.Text.Json;
using Xunit;

/// <summary>
/// The cell's session-control and import routes, through the running cell with its own machine linked
/// to Ada (claim, then approve with the account content key sealed to the host's exchange key): each
/// call goes on to the machine's daemon. The user home the daemon scans holds two Claude Code transcripts,
/// in /tmp/demo and in its shop folder, each holding one decision.
/// </summary>
[Collection("PGlite sidecar")]
public sealed class AgentSessionRouteTests(AgentSessionRouteTests.TranscriptCell cell) : IClassFixture<AgentSessionRouteTests.TranscriptCell>
{
    public sealed class TranscriptCell() : LinkedCell(("HOME", UserHome), ("LANVEDOR_PGLITE_PACKAGE_DIR", Dramenex.Code.Server.Tests.ProviderTests.PglitePackage())), IAsyncLifetime
    {
        internal static readonly string UserHome = Path.Combine(Path.GetTempPath(), "dramenex-user-" + Guid.NewGuid().ToString("N"));
        internal static readonly string Shop = Directory.CreateDirectory(Path.Combine(UserHome, "shop")).FullName;

        public new async Task InitializeAsync()
        {
            Transcript("/tmp/demo", "11111111-2222-3333-4444-555555555555");
            Transcript(Shop, "66666666-2222-3333-4444-555555555555");
            await base.InitializeAsync();
        }

        static void Transcript(string cwd, string sessionId)
        {
            var transcripts = Directory.CreateDirectory(Path.Combine(UserHome, ".claude", "projects", cwd.Replace('/', '-'))).FullName;
            File.WriteAllLines(Path.Combine(transcripts, sessionId + ".jsonl"),
            [
                $$$"""{"type":"user","sessionId":"{{{sessionId}}}","cwd":"{{{cwd}}}","timestamp":"2026-12-01T10:00:00Z","uuid":"u1","message":{"role":"user","content":"We decided to add a README with React."}}""",
                $$$"""{"type":"assistant","sessionId":"{{{sessionId}}}","cwd":"{{{cwd}}}","timestamp":"2026-12-01T10:00:05Z","uuid":"a1","parentUuid":"u1","message":{"role":"assistant","content":[{"type":"text","text":"Done."}]}}""",
            ]);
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

    // A distill of the demo transcript lists its facts highest confidence first: the decision its message
    // states, then the stack its title names; the decision committed to a workspace stays in that workspace.
    [Fact]
    public async Task DistillRun_ListsFactsHighestConfidenceFirst_ACommittedFactStaysInItsWorkspace()
    {
        var sourceId = (await cell.Ada.PostAsync("/v1/import/scan")).Json.GetProperty("sessions").EnumerateArray()
            .Select(s => s.GetProperty("sourceId").GetString()!).Single(id => id.EndsWith("11111111-2222-3333-4444-555555555555"));
        var start = await cell.Ada.PostAsync("/v1/import/distill/start", Json(new { sources = new[] { new { tool = "claude", sourceId } } }));
        var runId = new { runId = start.Json.GetProperty("runId").GetString() };
        var status = (await cell.Ada.PostAsync("/v1/import/distill/status", Json(runId))).Json;
        for (var attempt = 0; attempt < 100 && !status.GetProperty("finished").GetBoolean(); attempt++, await Task.Delay(200))
            status = (await cell.Ada.PostAsync("/v1/import/distill/status", Json(runId))).Json;

        var facts = status.GetProperty("draft").GetProperty("facts").EnumerateArray().Select(f => f.GetProperty("kind").GetString() + ":" + f.GetProperty("confidence").GetString());
        Assert.True(facts.SequenceEqual(["decision:high", "stack:low"]), status.ToString());

        // Committed to one workspace's memory, the decision is found there and not in another workspace.
        async Task<string> WorkspaceAsync(string title) => (await cell.Ada.PostAsync("/v1/projects", new { title, workspace = new { cwd = Directory.CreateTempSubdirectory().FullName, executionEnvironmentId = cell.EnvironmentId } }))
            .Json.GetProperty("project").GetProperty("initialWorkspaceId").GetString()!;
        var workspaces = new[] { await WorkspaceAsync("Alpha"), await WorkspaceAsync("Beta") };
        for (var attempt = 0; attempt < 120 && !(await cell.Ada.GetAsync("/v1/memory/health")).Body.Contains("\"healthy\":true"); attempt++) await Task.Delay(500);
        var decision = status.GetProperty("draft").GetProperty("facts")[0].GetProperty("id").GetString();
        var commit = await cell.Ada.PostAsync("/v1/import/distill/commit", Json(new { runId.runId, workspaceId = workspaces[0], facts = new[] { new { id = decision, status = "accepted" } } }));
        Assert.True(commit.Json.GetProperty("written").GetInt32() == 1, commit.ToString());
        Assert.Contains("We decided to add a README", (await cell.Ada.GetAsync($"/v1/memory/search?workspaceId={workspaces[0]}&query=README%20React")).Body);
        Assert.DoesNotContain("We decided to add a README", (await cell.Ada.GetAsync($"/v1/memory/search?workspaceId={workspaces[1]}&query=README%20React")).Body);
    }

    // An import run of both candidates: /tmp/demo's into a project it creates (an imported project has no
    // workspace), shop's into Ada's project whose workspace is that folder; each session lists under its project.
    [Fact]
    public async Task ImportRun_IntoACreatedProjectAndAnExistingOne_EachSessionListsUnderItsProject()
    {
        var shop = (await cell.Ada.PostAsync("/v1/projects", new { title = "Shop", workspace = new { cwd = TranscriptCell.Shop, executionEnvironmentId = cell.EnvironmentId } })).Json.GetProperty("project");
        var scan = (await cell.Ada.PostAsync("/v1/import/scan")).Json;
        var groups = scan.GetProperty("projects").EnumerateArray().ToArray();
        Assert.Equal(2, groups.Length);
        string GroupOf(string sourceId) => groups.Single(g => g.GetProperty("observations").EnumerateArray()
            .Any(o => o.GetProperty("sessionKeys").EnumerateArray().Any(key => key.GetString() == "claude::" + sourceId))).GetProperty("id").GetString()!;
        var start = await cell.Ada.PostAsync("/v1/import/run/start", Json(new
        {
            createMissingProjects = true,
            selection = scan.GetProperty("sessions").EnumerateArray().Select(s => new
            {
                tool = "claude", sourceId = s.GetProperty("sourceId").GetString(), cwd = s.GetProperty("cwd").GetString(), projectGroupId = GroupOf(s.GetProperty("sourceId").GetString()!),
            }),
            projectDecisions = groups.Select(g => new
            {
                groupId = g.GetProperty("id").GetString(), sourceKey = g.GetProperty("sourceKey").GetString(), title = g.GetProperty("name").GetString(),
                selected = true, createProject = true, existingProjectId = g.TryGetProperty("matchedProjectId", out var matched) ? matched.GetString() : null,
            }),
        }));
        var runId = new { runId = start.Json.GetProperty("runId").GetString() };
        var status = (await cell.Ada.PostAsync("/v1/import/run/status", Json(runId))).Json;
        for (var attempt = 0; attempt < 100 && !status.GetProperty("finished").GetBoolean(); attempt++, await Task.Delay(200))
            status = (await cell.Ada.PostAsync("/v1/import/run/status", Json(runId))).Json;
        Assert.True(status.GetProperty("imported").GetInt32() == 2, status.ToString());

        var sessions = (await cell.Ada.GetAsync("/v1/sessions")).Json.GetProperty("items").EnumerateArray().ToArray();
        JsonElement Imported(string sourceId) => sessions.Single(s => s.GetProperty("tag").GetString()!.EndsWith(sourceId));
        var created = (await cell.Ada.GetAsync("/v1/projects")).Json.GetProperty("items").EnumerateArray().Single(p => p.GetProperty("origin").GetString() == "import");
        Assert.Equal(created.GetProperty("id").GetString(), Imported("11111111-2222-3333-4444-555555555555").GetProperty("projectId").GetString());
        Assert.Equal(JsonValueKind.Null, Imported("11111111-2222-3333-4444-555555555555").GetProperty("workspaceId").ValueKind);
        Assert.Equal(shop.GetProperty("id").GetString(), Imported("66666666-2222-3333-4444-555555555555").GetProperty("projectId").GetString());
        Assert.Equal(shop.GetProperty("initialWorkspaceId").GetString(), Imported("66666666-2222-3333-4444-555555555555").GetProperty("workspaceId").GetString());
    }
}
