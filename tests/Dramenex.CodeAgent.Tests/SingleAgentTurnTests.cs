using System.Text.Json;
using Dramenex.CodeAgent.Cli;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Tools;
using Dramenex.Stubs.Llm;
using Dramenex.Wire;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.CodeAgent.Tests;

public sealed class SingleAgentTurnTests
{
    [Fact]
    public async Task Single_agent_turn_from_the_mode_factory_runs_the_read_tool_and_answers()
    {
        using var provider = new ChatCompletionsStandIn();
        var workspace = Directory.CreateTempSubdirectory("dramenex-single-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(workspace, "notes.txt"), "alpha beta gamma");
            using var http = new HttpClient();
            var chatClient = new CliProxyChatClient(new CliProxyClient(http, provider.BaseUrl), "stand-in-model");
            var options = new CodeAgentRunOptions { Model = "stand-in-model", WorkingDirectory = workspace, SessionId = "session-1" };
            var mode = CodeAgentModeFactory.Create(new TestSession(), options, chatClient, [ReadFileTool.Build()]);

            var events = new List<CodeAgentRuntimeEvent>();
            await foreach (var evt in mode.RunTurnAsync(new CodeAgentTurn("turn-1", "Please read notes.txt"), CancellationToken.None))
                events.Add(evt);

            Assert.Equal("code_read_file", Assert.Single(events.OfType<CodeAgentToolStartEvent>()).Name);
            Assert.Contains("alpha beta gamma", Assert.Single(events.OfType<CodeAgentToolResultEvent>()).Content);
            Assert.Contains("alpha beta gamma", Assert.Single(events.OfType<CodeAgentTextEvent>()).Text);
            Assert.Equal(2, provider.Requests.Count);
        }
        finally
        {
            await DeleteTurnWorkspaceAsync(workspace);
        }
    }

    [Fact]
    public async Task Plan_revise_without_guidance_ends_the_turn_before_execution()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-plan-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(workspace, "Notes.cs"), "class Notes { }");
            var options = new CodeAgentRunOptions { Model = "plan-model", WorkingDirectory = workspace, SessionId = "session-1" };
            var session = new TestSession(planAnswer: new PlanReviewAnswer(PlanReviewDecision.Revise));
            var mode = CodeAgentModeFactory.Create(session, options, new PlanAnswerClient(), [ReadFileTool.Build()]);

            var events = new List<CodeAgentRuntimeEvent>();
            await foreach (var evt in mode.RunTurnAsync(new CodeAgentTurn("turn-1", "Plan a tidy of Notes.cs", PermissionMode: "plan"), CancellationToken.None))
                events.Add(evt);

            Assert.Equal("plan.guidance-required", Assert.IsType<CodeAgentServiceEvent>(events.Last()).Code);
        }
        finally
        {
            await DeleteTurnWorkspaceAsync(workspace);
        }
    }

    [Fact]
    public async Task Magentic_plan_approved_with_edits_runs_the_team_with_the_edits()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-magentic-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(workspace, "Notes.cs"), "class Notes { }");
            var options = new CodeAgentRunOptions { Model = "plan-model", WorkingDirectory = workspace, SessionId = "session-1", RuntimeMode = "magentic", EphemeralDelegation = true };
            var session = new TestSession(planAnswer: new PlanReviewAnswer(PlanReviewDecision.ApproveWithEdits, "Also rename Notes to Journal."));
            var client = new PlanAnswerClient();
            var mode = CodeAgentModeFactory.Create(session, options, client, [ReadFileTool.Build()]);

            await foreach (var _ in mode.RunTurnAsync(new CodeAgentTurn("turn-1", "Plan a tidy of Notes.cs", PermissionMode: "plan"), CancellationToken.None)) { }

            Assert.Contains(client.Requests, request => request.Contains("Also rename Notes to Journal.", StringComparison.Ordinal));
        }
        finally
        {
            await DeleteTurnWorkspaceAsync(workspace);
        }
    }

    [Fact]
    public async Task Shell_tool_runs_a_writing_command_only_after_permission()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-bash-").FullName;
        try
        {
            using var input = JsonDocument.Parse("""{"command":"echo done-$((20+22)) > out.txt && cat out.txt"}""");
            var denying = new TestSession(PermissionDecision.Deny);
            await Assert.ThrowsAsync<InvalidOperationException>(() => BashTool.Build().Execute(input.RootElement, Context(workspace, denying)));
            Assert.Single(denying.PermissionRequests);
            Assert.False(File.Exists(Path.Combine(workspace, "out.txt")));

            var allowing = new TestSession(PermissionDecision.Allow);
            var output = await BashTool.Build().Execute(input.RootElement, Context(workspace, allowing));

            Assert.Equal("code_bash", Assert.Single(allowing.PermissionRequests).ToolName);
            Assert.Contains("done-42", output);
            Assert.Equal("done-42", (await File.ReadAllTextAsync(Path.Combine(workspace, "out.txt"))).Trim());
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Shell_tool_asks_before_a_git_command_that_creates_a_branch()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-bash-").FullName;
        try
        {
            using var input = JsonDocument.Parse("""{"command":"git branch topic"}""");
            var denying = new TestSession(PermissionDecision.Deny);
            await Assert.ThrowsAsync<InvalidOperationException>(() => BashTool.Build().Execute(input.RootElement, Context(workspace, denying)));
            Assert.Single(denying.PermissionRequests);
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Write_tool_permission_request_shows_json_content_as_sent()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-write-").FullName;
        try
        {
            using var input = JsonDocument.Parse("""{"path":"package.json","content":"{\"name\":\"demo\"}"}""");
            var denying = new TestSession(PermissionDecision.Deny);
            await Assert.ThrowsAsync<InvalidOperationException>(() => WriteFileTool.Build().Execute(input.RootElement, Context(workspace, denying)));
            Assert.Equal("""{"name":"demo"}""", Assert.Single(denying.PermissionRequests).Input["content"]);
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Search_with_a_per_file_max_count_says_when_its_output_is_capped()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-grep-").FullName;
        try
        {
            for (var i = 0; i < 401; i++)
                await File.WriteAllTextAsync(Path.Combine(workspace, $"f{i}.txt"), "needle");
            using var input = JsonDocument.Parse("""{"pattern":"needle","max_count":1}""");
            var output = await RipgrepTool.Build().Execute(input.RootElement, Context(workspace, new TestSession()));

            Assert.Contains("— narrow", output);
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Tool_dispatch_reports_a_read_that_finished_as_no_error()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-dispatch-").FullName;
        try
        {
            await File.WriteAllTextAsync(Path.Combine(workspace, "notes.txt"), "alpha beta gamma");
            var options = new CodeAgentRunOptions { Model = "stand-in-model", WorkingDirectory = workspace, SessionId = "session-1" };
            var executor = new SingleAgentToolDispatchExecutor("dispatch", new StaticCodeAgentToolProvider([ReadFileTool.Build()]),
                new TestSession(), options, NullLogger<SingleAgentToolDispatchExecutor>.Instance);
            var context = new SentMessages();

            await executor.HandleAsync(new SingleAgentToolDispatchRequest("call-1", "code_read_file", """{"path":"notes.txt"}""",
                new CodeAgentTurn("turn-1", "Please read notes.txt")), context, CancellationToken.None);

            var result = Assert.Single(context.Sent.OfType<SingleAgentToolDispatchResult>());
            Assert.Contains("alpha beta gamma", result.ResultText);
            Assert.False(result.IsError);
        }
        finally
        {
            Directory.Delete(workspace, recursive: true);
        }
    }

    [Fact]
    public async Task Group_chat_turn_gives_the_word_to_coder_1_coder_2_and_the_reviewer_in_turn()
    {
        var workspace = Directory.CreateTempSubdirectory("dramenex-group-").FullName;
        try
        {
            var options = new CodeAgentRunOptions { Model = "group-model", WorkingDirectory = workspace, SessionId = "session-1", RuntimeMode = "group" };
            var mode = CodeAgentModeFactory.Create(new TestSession(), options, new PlanAnswerClient(), [ReadFileTool.Build()]);

            var events = new List<CodeAgentRuntimeEvent>();
            await foreach (var evt in mode.RunTurnAsync(new CodeAgentTurn("turn-1", "Tidy the notes"), CancellationToken.None))
                events.Add(evt);

            Assert.Equal(
                ["agent_coder_1", "agent_coder_2", "agent_reviewer", "agent_coder_1", "agent_coder_2", "agent_reviewer"],
                events.OfType<CodeAgentTextEvent>().Select(evt => evt.AgentId));
        }
        finally
        {
            await DeleteTurnWorkspaceAsync(workspace);
        }
    }

    /// <summary>
    /// A mode's turn writes its last checkpoint under the workspace in the background, so the
    /// folder may still be filling when the turn has ended.
    /// </summary>
    private static async Task DeleteTurnWorkspaceAsync(string workspace)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { Directory.Delete(workspace, recursive: true); return; }
            catch (IOException) when (attempt < 50) { await Task.Delay(100); }
        }
    }

    private static ToolCallContext Context(string workspace, ICodeAgentSession session)
        => new() { WorkingDirectory = workspace, Session = session, CancellationToken = CancellationToken.None };

    /// <summary>
    /// Answers every request with the same grounded plan for Notes.cs, and a progress question
    /// with a ledger that calls the request done. Keeps the text of each request.
    /// </summary>
    private sealed class PlanAnswerClient : IChatClient
    {
        private const string Done = """{"is_request_satisfied":{"reason":"done","answer":true},"is_in_loop":{"reason":"no","answer":false},"is_progress_being_made":{"reason":"yes","answer":true},"next_speaker":{"reason":"none","answer":"coder_1"},"instruction_or_question":{"reason":"none","answer":"Finish."}}""";
        public List<string> Requests { get; } = [];

        private string Answer(IEnumerable<ChatMessage> messages)
        {
            var list = messages.ToList();
            lock (Requests)
                Requests.Add(string.Join("\n", list.Select(message => message.Text)));
            return list.Count > 0 && list[^1].Text.Contains("is_request_satisfied", StringComparison.Ordinal) ? Done : Plan;
        }

        private const string Plan = "# Tidy Notes\n## Goal and scope\n- Tidy `Notes.cs`.\n## What I found\n- `Notes.cs:1` declares the class.\n"
            + "## Proposed design\n- Keep one class.\n## Milestones\n1. Edit the class.\n## Files and changes\n1. `Notes.cs`: tidy the class.\n"
            + "## Verification and acceptance\n- Build the project.\n## Risks and recovery\n- Revert the edit.\n## Decision log\n- Keep the name.\n";

        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, Answer(messages))));

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var answer = Answer(messages);
            await Task.Yield();
            yield return new ChatResponseUpdate(ChatRole.Assistant, answer) { FinishReason = ChatFinishReason.Stop };
        }

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    /// <summary>Keeps the messages an executor sends; events and state are dropped.</summary>
    private sealed class SentMessages : IWorkflowContext
    {
        public List<object> Sent { get; } = [];
        public IReadOnlyDictionary<string, string>? TraceContext => null;
        public bool ConcurrentRunsEnabled => false;
        public ValueTask AddEventAsync(WorkflowEvent workflowEvent, CancellationToken cancellationToken = default) => default;
        public ValueTask SendMessageAsync(object message, string? targetId, CancellationToken cancellationToken = default)
        {
            Sent.Add(message);
            return default;
        }
        public ValueTask YieldOutputAsync(object output, CancellationToken cancellationToken = default) => default;
        public ValueTask RequestHaltAsync() => default;
        public ValueTask<T?> ReadStateAsync<T>(string key, string? scopeName = null, CancellationToken cancellationToken = default) => default;
        public ValueTask<T> ReadOrInitStateAsync<T>(string key, Func<T> initialStateFactory, string? scopeName = null, CancellationToken cancellationToken = default) => new(initialStateFactory());
        public ValueTask<HashSet<string>> ReadStateKeysAsync(string? scopeName = null, CancellationToken cancellationToken = default) => new([]);
        public ValueTask QueueStateUpdateAsync<T>(string key, T? value, string? scopeName = null, CancellationToken cancellationToken = default) => default;
        public ValueTask QueueClearScopeAsync(string? scopeName = null, CancellationToken cancellationToken = default) => default;
    }

    private sealed class TestSession(PermissionDecision decision = PermissionDecision.Deny, PlanReviewAnswer? planAnswer = null) : ICodeAgentSession
    {
        public List<PermissionRequest> PermissionRequests { get; } = [];
        public CancellationToken CurrentTurnToken => CancellationToken.None;
        public void SendEnvelope(SessionEnvelope envelope) { }
        public Task<PermissionAnswer> WaitPermissionAsync(PermissionRequest request, CancellationToken ct)
        {
            PermissionRequests.Add(request);
            return Task.FromResult(new PermissionAnswer(decision));
        }
        public Task<PlanReviewAnswer> WaitPlanReviewAsync(PlanReviewRequest request, CancellationToken ct)
            => planAnswer is null ? throw new NotSupportedException() : Task.FromResult(planAnswer);
        public void SetTurnPermissionMode(string permissionMode) { }
        public Task<CodeAgentUserTurn> NextUserTurnAsync(CancellationToken ct) => throw new NotSupportedException();
        public CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken) => new(CancellationTokenSource.CreateLinkedTokenSource(hostToken));
    }
}
