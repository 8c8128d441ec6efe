/*
 * Runs one agent turn as a three-member group chat: two coders and a reviewer, taking turns in a
 * fixed order, until the reviewer approves, the chat stalls or a round cap is reached. In plan
 * mode it first asks a planner for a plan and waits for the user to review it. Only an approved
 * plan starts the group chat, and it goes in with the task text. A background task drives the
 * workflow and writes events into a channel that the turn's iterator reads, so model text, usage,
 * tool calls and results all come out as one ordered stream. Tool calls are wrapped so each one
 * records its agent and can save code checkpoints. A shared lock orders project-memory loading and
 * checkpoint capture.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Dramenex.CodeAgent.Tools;
using Dramenex.Wire;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Run-time "a team of collaborating agents" mode. Builds a Microsoft Agent Framework
/// group-chat workflow with two coders and a reviewer (<c>AgentWorkflowBuilder.CreateGroupChatBuilderWith</c>
/// + <c>AddParticipants</c>; fixed speaker order,
/// <see cref="Microsoft.Agents.AI.Workflows.GroupChatManager.MaximumIterationCount"/> cap, reviewer approval),
/// runs it in-process, and maps MAF workflow events onto dramenex's
/// <see cref="CodeAgentRuntimeEvent"/> stream (attributed per executor, e.g.
/// <c>agent_coder_1</c>). Tool calls are tagged with the agent id that issued them.
/// </summary>
public sealed class GroupChatCodeAgentMode : ICodeAgentMode, ICodeAgentCheckpointControl
{
    /// <summary>
    /// Only code checkpoints are supported; the two agent-state revert methods below throw
    /// NotSupportedException, which matches the false flags here.
    /// </summary>
    public CodeAgentCheckpointCapabilities Capabilities { get; } = new(
        CanSave: true,
        CanRevertCode: true,
        CanRevertAgentState: false,
        CanRevertBoth: false);
    /// <summary>
    /// Agent ids used in emitted events. AgentIdForRole maps the normalized executor roles onto
    /// these.
    /// </summary>
    private const string CoderOneAgentId = "agent_coder_1";
    private const string CoderTwoAgentId = "agent_coder_2";
    private const string ReviewerAgentId = "agent_reviewer";
    /// <summary>
    /// Roster used by NormalizeExecutorRole. Exact matches and "role_" prefixes are checked in this
    /// order, and a match returns the bare role.
    /// </summary>
    private static readonly string[] KnownRoles = ["manager", "coder_1", "coder_2", "reviewer"];
    // Upper bound on group-chat rounds, applied on top of the caller's configured MaxIterations,
    // because each group round costs several times the tokens of a single-agent turn.
    private const int GroupChatMaxRounds = 24;

    private readonly ICodeAgentSession _session;
    private readonly IChatClient _chatClient;
    private readonly CodeAgentRunOptions _options;
    private readonly ICodeAgentToolProvider _toolProvider;
    /// <summary>
    /// Loads project context once per mode instance and records each successful turn after it ends.
    /// </summary>
    private readonly ProjectMemoryStore _memory;
    /// <summary>
    /// Backs both the automatic checkpoints around tool calls and the public checkpoint list, save
    /// and revert methods.
    /// </summary>
    private readonly ProjectCheckpointStore _checkpoints;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger<GroupChatCodeAgentMode> _logger;
    private readonly PlanReviewResearcher _planResearcher;
    private readonly ExtensionSkillContext _extensionSkills;
    /// <summary>
    /// Null until LoadProjectMemoryOnceAsync runs. After that it holds whatever the memory store
    /// returned, and is added to both task and planner prompts when not blank.
    /// </summary>
    private string? _projectContext;
    /// <summary>
    /// Set before the load is attempted, so a load that throws is not retried on later turns.
    /// </summary>
    private bool _projectMemoryLoaded;
    /// <summary>
    /// Shared by all three agents' tool wrappers, which may run at once; Interlocked.Increment
    /// gives each call a distinct id such as groupchat_1, groupchat_2.
    /// </summary>
    private int _toolCallSequence; // Interlocked
    /// <summary>
    /// Guards both the one-time memory load and every checkpoint capture, so a checkpoint never
    /// runs at the same time as another checkpoint or the memory load.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    private const string CoderInstructions =
        """
        You are a coder in a dramenex-code group chat. Implement the user's request using the available code tools.
        Prefer focused reads before edits, keep changes scoped, and let mutating tools request user permission through the normal tool flow.
        Report exactly what changed and any verification you ran. Build on what the other participants already said; don't repeat their work.
        """;

    private const string ReviewerInstructions =
        """
        You are the reviewer in a dramenex-code group chat. Inspect the coders' work with the available tools, looking for bugs, regressions, and missing verification.
        Run read-only checks or tests when useful. Report findings first. If concrete changes are still required, state them directly and do not approve.
        When the work is correct and complete, end your message with the word APPROVED on its own line so the chat can finish. Never answer with standby chatter such as "ready when you are" or "let me know what is next".
        """;

    private const string PlannerInstructions =
        """
        You are the planning stage for a dramenex-code group chat. Establish a grounded implementation plan before coders or reviewers run.
        Do not assign work or claim implementation has started. Execution begins only after the user approves the plan.
        """;

    public GroupChatCodeAgentMode(ICodeAgentSession session, CodeAgentRunOptions options, IChatClient chatClient, ICodeAgentToolProvider toolProvider, ILoggerFactory? loggerFactory = null)
    {
        _session = session;
        // chatClient is the only argument checked for null here; the others are passed straight
        // into the stores and helpers built below.
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _options = options;
        _toolProvider = toolProvider;
        _memory = new ProjectMemoryStore(options.WorkingDirectory, options.DramenexServerUrl, options.DramenexServerToken, options.SharedMemoryHttpClient, options.MemoryPack, memoryOptions: options.Memory, workspaceId: options.WorkspaceId, sessionId: options.SessionId, dramenexHomeDir: options.DramenexHomeDir);
        _checkpoints = new ProjectCheckpointStore(options.WorkingDirectory, options.SessionId);
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<GroupChatCodeAgentMode>() ?? NullLogger<GroupChatCodeAgentMode>.Instance;
        // Plan-mode research uses the raw chat client, not the model-capturing wrapper that the
        // group chat uses.
        _planResearcher = new(_chatClient, _toolProvider, _session, _options, _logger);
        _extensionSkills = ExtensionSkillContext.FromOptions(options, loggerFactory);
    }

    public string Name => "group";

    /// <summary>
    /// Picks the plan-review path when the permission mode is "plan" and the direct group-chat path
    /// otherwise. Both paths add each event they yield to one shared list, which is later handed to
    /// project memory.
    /// </summary>
    public async IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(CodeAgentTurn turn, [EnumeratorCancellation] CancellationToken ct)
    {
        // Runs before either path so that BuildUserTask and BuildPlanAsync can read
        // _projectContext.
        await LoadProjectMemoryOnceAsync(ct).ConfigureAwait(false);

        var collected = new List<CodeAgentRuntimeEvent>();
        var source = IsPlanMode(turn.PermissionMode)
            ? RunPlanModeAsync(turn, collected, ct)
            : ExecuteGroupChatWorkflowAsync(turn, collected, acceptedPlan: null, ct);

        await foreach (var evt in source.WithCancellation(ct).ConfigureAwait(false))
        {
            yield return evt;
        }
    }

    /// <summary>
    /// Builds the three agents and the workflow, starts a background driver that turns workflow
    /// events into runtime events on a channel, and yields from that channel. When the channel
    /// completes it awaits the driver, so any driver exception is rethrown here. Post-turn
    /// persistence is scheduled only when that await succeeds.
    /// </summary>
    private async IAsyncEnumerable<CodeAgentRuntimeEvent> ExecuteGroupChatWorkflowAsync(
        CodeAgentTurn turn,
        List<CodeAgentRuntimeEvent> collected,
        string? acceptedPlan,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Unbounded, so the driver and the tool wrappers can use TryWrite without waiting; only
        // this method's loop reads from it.
        var channel = Channel.CreateUnbounded<CodeAgentRuntimeEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
        });
        // Context-provider notices go to the same channel as agent text, so they show up in the
        // turn's stream in order.
        var emitProjectIntelligenceNotice = AgentContextProviderFactory.CreateProjectIntelligenceNoticeSink(channel.Writer);

        // One wrapper is shared by all three agents, so LastModelId is the model reported by the
        // most recent call from any of them.
        var capturing = new ModelCapturingChatClient(_chatClient);
        var coder1 = CreateAgent(capturing, "coder_1",
            CoderInstructions + "\nYou are Coder 1. Take the first pass at the task.",
            "First coder. Investigates or implements the task.",
            BuildAgentTools("coder_1", turn, channel.Writer), emitProjectIntelligenceNotice);
        var coder2 = CreateAgent(capturing, "coder_2",
            CoderInstructions + "\nYou are Coder 2. Refine, extend, or correct Coder 1's work from another angle.",
            "Second coder. Cross-checks and improves the task from another angle.",
            BuildAgentTools("coder_2", turn, channel.Writer), emitProjectIntelligenceNotice);
        var reviewer = CreateAgent(capturing, "reviewer",
            ReviewerInstructions,
            "Reviews the work and decides when the chat is done (says APPROVED).",
            BuildAgentTools("reviewer", turn, channel.Writer), emitProjectIntelligenceNotice);
        // Passed to AddParticipants in this order. DramenexGroupChatManager picks speakers by
        // name, not by position, except for its fallback to the first agent.
        var agents = new[] { coder1, coder2, reviewer };

        // The caller's cap is clipped to GroupChatMaxRounds: a configured 40 gives 24 rounds, a
        // configured 10 gives 10. A per-turn override goes through the same clip.
        int maxRounds = Math.Min(MaxIterationsFor(turn), GroupChatMaxRounds);
        // The factory gets the participant list and builds the custom manager, which sets speaker
        // order and end conditions.
        var workflow = AgentWorkflowBuilder.CreateGroupChatBuilderWith(list => new DramenexGroupChatManager(list) { MaximumIterationCount = maxRounds })
            .AddParticipants(agents)
            .Build();

        // The whole task goes in as one user message: system prompt, pinned paths, project
        // context, approved plan and request text.
        var input = new List<ChatMessage> { new(ChatRole.User, BuildUserTask(turn.Text, acceptedPlan)) };

        // Runs on the thread pool so the iterator below can yield channel events while the
        // workflow is still running.
        var driver = Task.Run(async () =>
        {
            // MAF emits each speaker's text as a stream of AgentResponseUpdateEvents. Buffer them
            // per executor (flushed when the executor changes or the stream ends) so we
            // attribute the whole message to that agent.
            string? speaker = null;
            // Token totals for the current speaker only. flushSpeaker emits them and resets them
            // when the speaker changes.
            var speakerPrompt = 0;
            var speakerCompletion = 0;
            var speakerTotal = 0;
            var buffer = new StringBuilder();
            // Set once any buffered text has been emitted. The output event handler uses it to
            // choose between streamed text and the fallback history.
            var emittedAny = false;
            try
            {
                // The run is disposed when the driver leaves this block, whether the stream ended,
                // failed or was cancelled.
                await using var run = await InProcessExecution.RunStreamingAsync(workflow, input, cancellationToken: ct).ConfigureAwait(false);
                // A TurnToken with emitEvents set to true starts the agents and asks for streaming
                // update events; without it the watch loop below gets no agent updates.
                await run.TrySendMessageAsync(new TurnToken(emitEvents: true)).ConfigureAwait(false);
                await foreach (var ev in run.WatchStreamAsync().WithCancellation(ct).ConfigureAwait(false))
                {
                    switch (ev)
                    {
                        case AgentResponseUpdateEvent update:
                        {
                            // A change of executor id ends the last speaker's message, so text
                            // from two agents is never merged into one event.
                            var executorId = update.ExecutorId ?? string.Empty; // "coder_1", "coder_2", "reviewer"
                            if (!string.Equals(executorId, speaker, StringComparison.Ordinal))
                            {
                                flushSpeaker();
                                speaker = executorId;
                            }
                            var u = update.Update;
                            // An update with no payload can still switch the speaker; it just adds
                            // no text or usage.
                            if (u is null) break;
                            buffer.Append(u.Text ?? string.Empty);
                            // Model and usage events are emitted only when the speaker's buffer is
                            // flushed; here the usage is only accumulated.
                            foreach (var content in u.Contents)
                            {
                                if (content is UsageContent { Details: { } details })
                                {
                                    accumulateSpeakerUsage(details);
                                }
                            }
                            break;
                        }
                        case WorkflowOutputEvent output:
                        {
                            // Flush any pending buffer; if nothing was streamed, fall back to the
                            // completed chat history carried by the output.
                            flushSpeaker();
                            // When text was streamed, the history in the output would repeat it,
                            // so it is used only when nothing was emitted.
                            if (emittedAny) break;
                            // ToEvents keeps only assistant messages that have text, and adds a
                            // warning if there are none.
                            if (output.Data is IReadOnlyList<ChatMessage> history)
                            {
                                foreach (var e in ToEvents(history)) channel.Writer.TryWrite(e);
                            }
                            break;
                        }
                        case WorkflowErrorEvent error:
                            // A cancellation is rethrown unwrapped so callers see an
                            // OperationCanceledException rather than a workflow failure.
                            if (error.Exception is OperationCanceledException cancellation)
                            {
                                throw cancellation;
                            }

                            // Throwing here skips the flush after the loop, but the finally still
                            // completes the channel so the reader loop ends and the await on the
                            // driver rethrows.
                            throw new InvalidOperationException("Group-chat MAF workflow failed.", error.Exception);
                        case ExecutorFailedEvent failed:
                            // Executor failures are turned into an exception by
                            // ExecutorFailureSummary, using the executor id and the event data.
                            throw ExecutorFailureSummary.CreateExecutorFailure($"Group-chat MAF executor '{failed.ExecutorId}' failed", failed.Data);
                    }
                }
                flushSpeaker();
            }
            finally
            {
                // Completing the channel on every exit is what ends the ReadAllAsync loop below.
                channel.Writer.TryComplete();
            }

            // Token counts are cast to int and summed per speaker; a missing count adds 0.
            void accumulateSpeakerUsage(UsageDetails details)
            {
                speakerPrompt += (int)(details.InputTokenCount ?? 0);
                speakerCompletion += (int)(details.OutputTokenCount ?? 0);
                speakerTotal += (int)(details.TotalTokenCount ?? 0);
            }

            // Emits a model event, then a text event, then a usage event for the current speaker,
            // all tagged with that speaker's agent id. An empty buffer emits nothing, but the
            // counters are still cleared.
            void flushSpeaker()
            {
                if (speaker is not null && buffer.Length > 0)
                {
                    var attribution = AgentIdForRole(speaker);
                    // Read at flush time, so it reflects the latest model any agent reported,
                    // falling back to the configured model when none was captured.
                    var capturedModel = capturing.LastModelId;
                    var effectiveModel = string.IsNullOrWhiteSpace(capturedModel) ? _options.Model : capturedModel;
                    if (!string.IsNullOrWhiteSpace(effectiveModel))
                    {
                        channel.Writer.TryWrite(new CodeAgentModelEvent(effectiveModel) { AgentId = attribution });
                    }
                    channel.Writer.TryWrite(new CodeAgentTextEvent(buffer.ToString().Trim()) { AgentId = attribution });
                    // Context/token usage accumulates per speaker; emit the cumulative for this
                    // speaker here, priced against the resolved model.
                    if (speakerCompletion > 0 || speakerTotal > 0)
                    {
                        // When the provider sends no total, the prompt and completion counts are
                        // added up: 100 prompt and 20 completion tokens give 120.
                        channel.Writer.TryWrite(new CodeAgentUsageEvent(effectiveModel ?? string.Empty, speakerPrompt, speakerCompletion, speakerTotal > 0 ? speakerTotal : speakerPrompt + speakerCompletion) { AgentId = attribution });
                    }
                    emittedAny = true;
                }
                // Clearing even when nothing was emitted stops text or usage from a null speaker
                // from reaching the next speaker.
                buffer.Clear();
                speakerPrompt = speakerCompletion = speakerTotal = 0;
            }
        }, ct);

        // Every event the driver or the tool wrappers write is recorded for memory before it is
        // yielded.
        await foreach (var evt in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            collected.Add(evt);
            yield return evt;
        }

        // Rethrows any driver exception after all written events have been yielded.
        await driver.ConfigureAwait(false);
        // The same list is passed to the background task; by this point the channel is complete
        // and this method adds no more events to it.
        SchedulePostTurnPersistence(turn, collected);
    }

    /// <summary>
    /// Joins the non-blank sections with blank lines, in a fixed order: system prompt, pinned
    /// paths, project context, approved plan, then the request. With only the text "fix x" the
    /// result is "User request:\nfix x".
    /// </summary>
    private string BuildUserTask(string text, string? acceptedPlan = null)
    {
        var sections = new List<string>();
        if (!string.IsNullOrWhiteSpace(_options.SystemPrompt))
        {
            sections.Add(_options.SystemPrompt);
        }
        if (_options.PinnedPaths is { Count: > 0 })
        {
            sections.Add("Pinned context paths (always relevant):\n" + string.Join('\n', _options.PinnedPaths.Select(path => "- " + path)));
        }
        if (!string.IsNullOrWhiteSpace(_projectContext))
        {
            sections.Add(_projectContext!);
        }
        if (!string.IsNullOrWhiteSpace(acceptedPlan))
        {
            sections.Add("User-approved implementation plan (binding for this execution turn):\n" + acceptedPlan.Trim());
        }
        sections.Add("User request:\n" + text);
        return string.Join("\n\n", sections);
    }

    // CodeAgentTurn.MaxIterationsOverride replaces the mode's configured cap for a single turn.
    private int MaxIterationsFor(CodeAgentTurn turn) =>
        turn.MaxIterationsOverride ?? _options.MaxIterations;

    /// <summary>
    /// Loops through planning revisions, up to the turn's iteration cap. Each round builds a plan,
    /// waits for the user's review and then executes, revises, stops or tries again. Every yielded
    /// event is also added to collected.
    /// </summary>
    private async IAsyncEnumerable<CodeAgentRuntimeEvent> RunPlanModeAsync(
        CodeAgentTurn turn,
        List<CodeAgentRuntimeEvent> collected,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var guidance = string.Empty;
        string? previousPlan = null;
        // The same iteration cap here limits plan revisions, not chat rounds; with a cap of 3,
        // revisions 0, 1 and 2 are tried.
        var maxRevisions = MaxIterationsFor(turn);
        for (var revision = 0; revision < maxRevisions; revision++)
        {
            // Checked before each planner call, so a cancelled review loop starts no new model
            // work.
            ct.ThrowIfCancellationRequested();
            string plan;
            PlanWorkspaceRequiredException? planWorkspaceRequired = null;
            try
            {
                plan = await BuildPlanAsync(turn, guidance, previousPlan, ct).ConfigureAwait(false);
            }
            catch (PlanWorkspaceRequiredException ex)
            {
                planWorkspaceRequired = ex;
                plan = string.Empty;
            }
            // A plan that needs a workspace ends the turn with an event telling the user, rather
            // than throwing.
            if (planWorkspaceRequired is not null)
            {
                var workspaceEvent = new CodeAgentPlanWorkspaceRequiredEvent(planWorkspaceRequired.Message);
                collected.Add(workspaceEvent);
                yield return workspaceEvent;
                yield break;
            }
            // The id is unique for each turn and revision: turn "t1" at revision 2 gives
            // "code:plan:t1:2".
            var request = new PlanReviewRequest
            {
                Id = $"code:plan:{turn.Id}:{revision}",
                Title = SingleAgentChatHelpers.ExtractPlanTitle(plan),
                Plan = plan,
                Steps = SingleAgentChatHelpers.ExtractPlanSteps(plan),
                AgentId = "agent_manager",
                TurnId = turn.Id,
            };
            // Blocks until the session returns a decision for this request.
            var reviewAnswer = await _session.WaitPlanReviewAsync(request, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var decision = reviewAnswer.Decision;

            switch (decision)
            {
                case PlanReviewDecision.Approve:
                case PlanReviewDecision.ApproveWithEdits:
                {
                    // The session and the execution turn both move to acceptEdits, so the group
                    // chat's tool calls run under that mode and not plan mode.
                    _session.SetTurnPermissionMode("acceptEdits");
                    var executionTurn = turn with { PermissionMode = "acceptEdits" };
                    // Edited guidance from the user is attached only for ApproveWithEdits; a plain
                    // Approve passes null.
                    var acceptedPlan = SingleAgentChatHelpers.BuildApprovedPlanExecutionContext(request.Id, request.Plan, request.Steps,
                        decision == PlanReviewDecision.ApproveWithEdits ? reviewAnswer.Guidance : null);
                    // Stream the approved execution.
                    await foreach (var executionEvent in ExecuteGroupChatWorkflowAsync(executionTurn, collected, acceptedPlan, ct).WithCancellation(ct).ConfigureAwait(false))
                    {
                        yield return executionEvent;
                    }
                    yield break;
                }
                case PlanReviewDecision.Revise:
                    // The rejected plan and the new guidance are passed to the next BuildPlanAsync
                    // call.
                    previousPlan = plan;
                    guidance = reviewAnswer.Guidance?.Trim() ?? string.Empty;
                    // Revising with no guidance would just repeat the same planner call, so the
                    // turn ends with a warning.
                    if (string.IsNullOrWhiteSpace(guidance))
                    {
                        var missingGuidance = CodeAgentServiceEvent.Warning(
                            "Plan review requested revision without guidance; waiting for a new instruction.",
                            "plan.guidance-required",
                            "Plan revision needs guidance");
                        collected.Add(missingGuidance);
                        yield return missingGuidance;
                        yield break;
                    }
                    continue;
                case PlanReviewDecision.Cancel:
                {
                    var cancelled = CodeAgentServiceEvent.Milestone("Plan cancelled. No code changes were made.", "plan.cancelled", "Plan cancelled");
                    collected.Add(cancelled);
                    yield return cancelled;
                    yield break;
                }
                // Any other decision starts a new revision with the same guidance and previous
                // plan.
                default:
                    continue;
            }
        }

        // Reached only when every revision was used up without an approve, cancel or early stop.
        var revisionLimit = CodeAgentServiceEvent.Warning($"Stopped after {maxRevisions} plan revisions.", "plan.revision-limit", "Plan revision limit reached");
        collected.Add(revisionLimit);
        yield return revisionLimit;
    }

    /// <summary>
    /// Builds planner system messages from the same context sections as BuildUserTask, but without
    /// an approved plan or the request text. PlanReviewResearcher receives the turn, guidance and
    /// previous plan separately.
    /// </summary>
    private async Task<string> BuildPlanAsync(CodeAgentTurn turn, string guidance, string? previousPlan, CancellationToken ct)
    {
        var messages = new List<ChatMessage> { new(ChatRole.System, PlannerInstructions) };
        if (!string.IsNullOrWhiteSpace(_options.SystemPrompt))
        {
            messages.Add(new ChatMessage(ChatRole.System, _options.SystemPrompt));
        }
        if (_options.PinnedPaths is { Count: > 0 })
        {
            messages.Add(new ChatMessage(ChatRole.System, "Pinned context paths (always relevant):\n" + string.Join('\n', _options.PinnedPaths.Select(path => "- " + path))));
        }
        if (!string.IsNullOrWhiteSpace(_projectContext))
        {
            messages.Add(new ChatMessage(ChatRole.System, _projectContext!));
        }
        return await _planResearcher.BuildAsync(messages, turn, guidance, previousPlan, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Case-insensitive, so "Plan" and "PLAN" also pick plan mode; null does not.
    /// </summary>
    private static bool IsPlanMode(string? permissionMode) => string.Equals(permissionMode, "plan", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each agent gets its own wrappers around all provider tools, so every call is tied to the
    /// agent role that made it.
    /// </summary>
    private IList<AITool> BuildAgentTools(string agentRole, CodeAgentTurn turn, ChannelWriter<CodeAgentRuntimeEvent> sink)
    {
        var result = new List<AITool>();
        result.AddRange(_toolProvider.GetTools().Select(tool => CreateAgentTool(agentRole, turn, sink, tool)));
        return result;
    }

    private AITool CreateAgentTool(string agentRole, CodeAgentTurn turn, ChannelWriter<CodeAgentRuntimeEvent> sink, ToolDefinition tool)
    {
        // The delegate takes raw AIFunctionArguments, which AIFunctionFactory leaves out of the
        // generated schema, so the tool's own schema is carried under the
        // dramenex.parametersSchema key.
        return AIFunctionFactory.Create(
            (AIFunctionArguments arguments, CancellationToken cancellationToken) => DispatchToolCallAsync(agentRole, tool.Name, arguments, turn, sink, cancellationToken),
            new AIFunctionFactoryOptions
            {
                Name = tool.Name,
                Description = tool.Description,
                AdditionalProperties = new Dictionary<string, object?>
                {
                    ["dramenex.parametersSchema"] = tool.ParametersSchema,
                },
            });
    }

    /// <summary>
    /// Builds one group-chat participant with the context providers from
    /// <see cref="AgentContextProviderFactory"/>, instrumented for observability.
    /// </summary>
    private AIAgent CreateAgent(IChatClient client, string name, string instructions, string description, IList<AITool> tools, Func<CodeAgentServiceEvent, CancellationToken, ValueTask> emitProjectIntelligenceNotice)
    {
        // Built once per agent, so each participant has its own provider instances, while all
        // share the same options and notice sink.
        var providers = AgentContextProviderFactory.Build(_options, _extensionSkills, _logger, emitProjectIntelligenceNotice);
        AIAgent agent;
        // With no providers the plain constructor is used; otherwise options carry the
        // instructions, tools and providers together.
        if (providers.Count == 0)
        {
            agent = new ChatClientAgent(client, instructions, name, description, tools, _loggerFactory);
        }
        else
        {
            var options = new ChatClientAgentOptions
            {
                Name = name,
                Description = description,
                ChatOptions = new ChatOptions
                {
                    Instructions = instructions,
                    Tools = tools,
                },
                AIContextProviders = providers,
            };
            agent = new ChatClientAgent(client, options, _loggerFactory);
        }
        // Every participant is returned instrumented, whichever constructor built it.
        return MafObservability.InstrumentAgent(agent);
    }

    /// <summary>
    /// Runs one tool call for an agent. It emits a start event, may save checkpoints before edits,
    /// after edits and after tests, and runs the tool under a context tied to that agent. It always
    /// emits a result event; a cancelled call then rethrows cancellation. Failures other than
    /// cancellation become an "Error: ..." string returned to the model.
    /// </summary>
    private async Task<string> DispatchToolCallAsync(string agentRole, string toolName, AIFunctionArguments arguments, CodeAgentTurn turn, ChannelWriter<CodeAgentRuntimeEvent> sink, CancellationToken ct)
    {
        var callId = $"groupchat_{Interlocked.Increment(ref _toolCallSequence)}";
        // The tool is looked up again by exact name on each call, not taken from the wrapper.
        var tool = _toolProvider.GetTools().FirstOrDefault(t => string.Equals(t.Name, toolName, StringComparison.Ordinal));
        if (tool is null)
        {
            var missing = "Unknown tool: " + toolName;
            sink.TryWrite(CodeAgentServiceEvent.Error(missing, "tool.unknown", "Unknown tool"));
            return missing;
        }

        // The raw argument dictionary is serialized to a JsonElement so tools and the read-only
        // checks work on JSON.
        var args = JsonSerializer.SerializeToElement(arguments.ToDictionary(pair => pair.Key, pair => pair.Value));
        var agentId = AgentIdForRole(agentRole);
        // The title comes from the tool's TitleFactory when it has one; otherwise the tool name is
        // used. The description is prefixed with the calling role, such as "coder_2: ...".
        sink.TryWrite(new CodeAgentToolStartEvent(callId, tool.Name, tool.TitleFactory?.Invoke(args) ?? tool.Name, agentRole + ": " + tool.Description, Dramenex.CodeAgent.Tools.JsonSchemas.ToDictionary(args)) { AgentId = agentId });

        // IsOrchestrated is set, and the agent id, call id and turn id come from this call, so
        // permission prompts and shared state can tell which group member acted.
        var ctx = new ToolCallContext
        {
            WorkingDirectory = _options.WorkingDirectory,
            Session = _session,
            CancellationToken = ct,
            AgentId = agentId,
            ToolCallId = callId,
            TurnId = turn.Id,
            SessionId = _options.SessionId,
            IsOrchestrated = true,
            PermissionMode = turn.PermissionMode,
            SharedMemoryServerUrl = _options.DramenexServerUrl,
            SharedMemoryBearerToken = _options.DramenexServerToken,
            SharedMemoryHttpClient = _options.SharedMemoryHttpClient,
            ProjectIntelligenceReadGrant = _options.GetProjectIntelligenceReadGrant?.Invoke(),
            Memory = _options.Memory,
            ResolveIntegration = _options.ResolveIntegration,
            Watches = _options.Watches,
            BackgroundCommands = _options.BackgroundCommands,
            ChildSessions = _options.ChildSessions,
            Delegation = _options.Delegation,
            MemoryPack = _options.MemoryPack,
            Sandbox = _options.Sandbox,
            DramenexHomeDir = _options.DramenexHomeDir,
            WorkspaceId = _options.WorkspaceId,
            AccountId = _options.AttachmentAccountId,
            ToolEnvironment = _options.ToolEnvironment,
        };
        // For code_bash this depends on the command text; for other tools it is the inverse of the
        // ReadOnly flag.
        var mutating = IsMutatingTool(tool, args);
        var hadEffect = SingleAgentChatHelpers.HasEffect(tool, args);
        var testCommand = IsTestCommand(tool, args);
        var toolSucceeded = false;
        var cancelled = false;
        string result;
        try
        {
            // A non-null result means the work-item step refused the mutation; that message
            // becomes the tool result and the tool does not run.
            string? workItemError = hadEffect ? await ProjectIntelligenceQuickWorkItemWriter.EnsureBeforeMutationAsync(_options, turn, ct).ConfigureAwait(false) : null;
            // The before-edits checkpoint is captured only when the tool will really run.
            if (mutating && workItemError is null) await SaveCodeCheckpointAsync("before-edits", ct).ConfigureAwait(false);
            if (workItemError is null)
            {
                result = await tool.Execute(args, ctx).ConfigureAwait(false);
                toolSucceeded = true;
                if (string.Equals(tool.Name, "TodoWrite", StringComparison.OrdinalIgnoreCase))
                {
                    var writeResult = await ProjectIntelligenceQuickWorkItemWriter.PersistTodoWriteAsync(_options, turn, args, ct).ConfigureAwait(false);
                    var persistenceError = writeResult.Error;
                    if (persistenceError is not null)
                    {
                        result += "\n\n" + persistenceError;
                        ctx.ErrorSink.IsError = true;
                    }
                    else if (writeResult.Disposition == ProjectIntelligenceWriteDisposition.Saved)
                    {
                        result += "\n\nProject Intelligence progress was saved.";
                    }
                }
            }
            else result = workItemError;
        }
        catch (OperationCanceledException ex)
        {
            cancelled = true;
            result = toolSucceeded && string.Equals(tool.Name, "TodoWrite", StringComparison.OrdinalIgnoreCase)
                ? ex.Message
                : ex.Message.StartsWith("Quick mode did not start the mutation", StringComparison.Ordinal) || ex.Message.StartsWith("Managed mode did not start the mutation", StringComparison.Ordinal)
                    ? ex.Message
                    : "Tool stopped before finishing.";
        }
        catch (Exception ex)
        {
            // Only the message reaches the model; the full exception goes to the debug log.
            result = "Error: " + ex.Message;
            _logger.LogDebug(ex, "Group-chat tool {Tool} failed.", tool.Name);
        }
        // After-edits is saved only when the mutating tool returned normally, so a refused or
        // failed edit gets no second checkpoint.
        if (mutating && toolSucceeded && !cancelled)
        {
            await SaveCodeCheckpointAsync("after-edits", ct).ConfigureAwait(false);
        }
        // After-tests is saved even when the test command failed, as long as it was not cancelled.
        if (testCommand && !cancelled)
        {
            await SaveCodeCheckpointAsync("after-tests", ct).ConfigureAwait(false);
        }
        var isError = cancelled || !toolSucceeded || ctx.ErrorSink.IsError;
        sink.TryWrite(new CodeAgentToolResultEvent(callId, tool.Name, result, isError) { AgentId = agentId });
        // The result event is written first, so the stream shows how the call ended before
        // cancellation reaches the workflow.
        if (cancelled)
        {
            throw new OperationCanceledException(ct);
        }
        return result;
    }

    /// <summary>
    /// Loads project context on the first turn only; later turns, and calls that come in at the
    /// same time, see the flag and return at once.
    /// </summary>
    private async Task LoadProjectMemoryOnceAsync(CancellationToken ct)
    {
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_projectMemoryLoaded) return;
            _projectMemoryLoaded = true;
            _projectContext = await _memory.LoadContextAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>
    /// Fire-and-forget checkpoint + memory drain for a completed turn, so the turn's event
    /// stream ends without waiting on them.
    /// </summary>
    private void SchedulePostTurnPersistence(CodeAgentTurn turn, List<CodeAgentRuntimeEvent> collected)
    {
        // The lambda holds the same turn and event list the stream just filled.
        var turnSnapshot = turn;
        var eventsSnapshot = collected;
        // Runs with CancellationToken.None so persistence is not dropped when the caller's token
        // is cancelled. Each step logs its own failure, so the memory append still runs if the
        // checkpoint fails.
        _ = Task.Run(async () =>
        {
            try
            {
                await SaveCodeCheckpointAsync("before-final", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "before-final checkpoint failed.");
            }
            try
            {
                await _memory.AppendSuccessfulRunAsync(turnSnapshot, eventsSnapshot, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AppendSuccessfulRunAsync failed.");
            }
        });
    }

    /// <summary>
    /// Checkpoint listing and restore go straight to the checkpoint store without taking
    /// _stateLock.
    /// </summary>
    public Task<string> ListAsync(CancellationToken ct) => _checkpoints.ListAsync(ct);
    public Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct) => _checkpoints.ListCheckpointsAsync(ct);
    public Task<string> SaveAsync(string? label, CancellationToken ct) => SaveCodeCheckpointAsync(label, ct);
    public Task<string> SaveAsync(string? label, CheckpointConversationAnchor? conversationAnchor, CancellationToken ct) => SaveCodeCheckpointAsync(label, ct, conversationAnchor);

    public Task<string> RevertCodeAsync(string checkpointId, CancellationToken ct)
        => _checkpoints.RestoreAsync(checkpointId, ct);

    /// <summary>
    /// Group-chat checkpoints hold only code, as the capabilities flags say.
    /// </summary>
    public Task<string> RevertAgentStateAsync(string checkpointId, CancellationToken ct)
        => throw new NotSupportedException("Group-chat checkpoints do not contain restorable agent state.");

    public Task<string> RevertAgentStateAndCodeAsync(string checkpointId, CancellationToken ct)
        => throw new NotSupportedException("Group-chat checkpoints support code restore only.");

    /// <summary>
    /// Captures a code checkpoint under _stateLock, using a placeholder "ui" turn rather than the
    /// running turn. The result string shows the checkpoint id, which is empty when the store
    /// returns null.
    /// </summary>
    private async Task<string> SaveCodeCheckpointAsync(string? label, CancellationToken ct, CheckpointConversationAnchor? conversationAnchor = null)
    {
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var checkpoint = await _checkpoints.CaptureAsync(label, new CodeAgentTurn("ui", "ui checkpoint"), ct, conversationAnchor: conversationAnchor).ConfigureAwait(false);
            return $"saved code checkpoint `{checkpoint?.Id}`";
        }
        finally
        {
            _stateLock.Release();
        }
    }
    /// <summary>
    /// Passes every call through unchanged and records the last non-blank model id reported by a
    /// full or streamed response.
    /// </summary>
    private sealed class ModelCapturingChatClient(IChatClient inner) : DelegatingChatClient(inner)
    {
        /// <summary>
        /// Volatile because it is written while agents stream and read by the driver thread in
        /// flushSpeaker.
        /// </summary>
        public volatile string? LastModelId;

        public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            var response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);

            // Blank ids do not overwrite an earlier captured value.
            if (!string.IsNullOrWhiteSpace(response.ModelId)) LastModelId = response.ModelId;

            return response;
        }

        public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
            {
                if (!string.IsNullOrWhiteSpace(update.ModelId)) LastModelId = update.ModelId;

                yield return update;
            }
        }
    }

    /// <summary>
    /// Maps a raw executor or author name to an event agent id: the four known roles get fixed ids,
    /// and anything else becomes "agent_" plus its normalized name with hyphens turned into
    /// underscores, so "my-helper" gives "agent_my_helper".
    /// </summary>
    private static string AgentIdForRole(string agentRole)
    {
        var normalized = NormalizeExecutorRole(agentRole);
        return normalized switch
        {
            "manager" => "agent_manager",
            "coder_1" => CoderOneAgentId,
            "coder_2" => CoderTwoAgentId,
            "reviewer" => ReviewerAgentId,
            _ => "agent_" + normalized.Replace('-', '_'),
        };
    }

    /// <summary>
    /// Drops MAF's per-turn "_&lt;hex&gt;" suffix when present, validating against the known
    /// participant roster first so an unknown author (e.g. a nested subagent name not in this
    /// workflow) falls through to its own normalized name rather than being misattributed to a
    /// real participant.
    /// </summary>
    private static string NormalizeExecutorRole(string raw)
    {
        // Null and surrounding spaces are tolerated, so a missing author name comes back as an
        // empty string.
        var trimmed = (raw ?? string.Empty).Trim();
        // "Coder_1" returns "coder_1", and "reviewer_abc" returns "reviewer" by the prefix rule
        // before the hex rule is tried.
        foreach (var role in KnownRoles)
        {
            if (trimmed.Equals(role, StringComparison.OrdinalIgnoreCase))
            {
                return role;
            }

            if (trimmed.StartsWith(role + "_", StringComparison.OrdinalIgnoreCase))
            {
                return role;
            }
        }

        // Unknown names lose a trailing underscore plus 16 or more hex digits:
        // "helper_0123456789abcdef" gives "helper". Shorter or non-hex suffixes are kept as they
        // are.
        var match = Regex.Match(trimmed, "^(.*?)_[0-9a-fA-F]{16,}$");
        return match.Success ? match.Groups[1].Value : trimmed;
    }


    /// <summary>
    /// Decides whether the before-edits and after-edits checkpoints apply.
    /// </summary>
    private static bool IsMutatingTool(ToolDefinition tool, JsonElement args)
    {
        // A shell command counts as mutating unless BashTool judges its command text read-only; a
        // missing command is checked as an empty string.
        if (tool.Name == "code_bash") return !BashTool.IsReadOnly(JsonSchemas.GetString(args, "command") ?? string.Empty);
        return !tool.ReadOnly;
    }

    /// <summary>
    /// Matches known test runners in the lowercased, trimmed code_bash command; for example "dotnet
    /// test" and "pytest -q" both match. Other tools never count.
    /// </summary>
    private static bool IsTestCommand(ToolDefinition tool, JsonElement args)
    {
        if (tool.Name != "code_bash") return false;
        // Lowercasing makes the match case-insensitive, and trimming lets "test ..." match the
        // StartsWith check even with leading spaces.
        var command = (JsonSchemas.GetString(args, "command") ?? string.Empty).Trim().ToLowerInvariant();
        return command.Contains(" test", StringComparison.Ordinal) ||
            command.StartsWith("test ", StringComparison.Ordinal) ||
            command.Contains("dotnet test", StringComparison.Ordinal) ||
            command.Contains("npm test", StringComparison.Ordinal) ||
            command.Contains("yarn test", StringComparison.Ordinal) ||
            command.Contains("pnpm test", StringComparison.Ordinal) ||
            command.Contains("pytest", StringComparison.Ordinal) ||
            command.Contains("go test", StringComparison.Ordinal) ||
            command.Contains("cargo test", StringComparison.Ordinal);
    }
    /// <summary>
    /// Fallback conversion used only when nothing was streamed: one text event for each assistant
    /// message with text, attributed by its author name.
    /// </summary>
    private static IReadOnlyList<CodeAgentRuntimeEvent> ToEvents(IReadOnlyList<ChatMessage> messages)
    {
        var events = new List<CodeAgentRuntimeEvent>();
        foreach (var message in messages.Where(m => m.Role == ChatRole.Assistant))
        {
            var text = message.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;
            events.Add(new CodeAgentTextEvent(text) { AgentId = AgentIdForRole(message.AuthorName ?? string.Empty) });
        }
        // Guarantees the fallback always yields at least one event, tagged as the reviewer's.
        if (events.Count == 0)
        {
            events.Add(CodeAgentServiceEvent.Warning("Group chat completed without assistant text.", "group.empty-response", "Group completed without a response") with { AgentId = ReviewerAgentId });
        }
        return events;
    }

    /// <summary>
    /// Picks speakers in a fixed rotation and ends the chat on reviewer approval or when the chat
    /// stops calling tools. The base class's MaximumIterationCount, set by the workflow builder
    /// call, caps the rounds.
    /// </summary>
    private sealed class DramenexGroupChatManager : GroupChatManager
    {
        /// <summary>
        /// Number of most recent assistant messages checked for a tool call before the chat is
        /// judged stalled.
        /// </summary>
        private const int StallWindow = 6;
        private readonly IReadOnlyList<AIAgent> _agents;

        public DramenexGroupChatManager(IReadOnlyList<AIAgent> agents)
        {
            _agents = agents;
        }

        /// <summary>
        /// IterationCount drives the choice: 0 gives coder_1, 1 gives coder_2, 2 gives reviewer, 3
        /// gives coder_1 again. The chat history is not looked at.
        /// </summary>
        protected override ValueTask<AIAgent> SelectNextAgentAsync(IReadOnlyList<ChatMessage> history, CancellationToken cancellationToken = default)
        {
            // The order repeats every three rounds: coder_1, coder_2, reviewer, coder_1, coder_2,
            // reviewer, and so on.
            var selected = (IterationCount % 3) switch
            {
                0 => Find("coder_1"),
                1 => Find("coder_2"),
                _ => Find("reviewer"),
            };
            return new ValueTask<AIAgent>(selected);
        }

        protected override ValueTask<bool> ShouldTerminateAsync(IReadOnlyList<ChatMessage> history, CancellationToken cancellationToken = default)
        {
            // Approval counts only when the newest message's author normalizes to reviewer and its
            // text passes IsReviewerApproval.
            var latest = history.Count > 0 ? history[^1] : null;
            if (latest is not null &&
                string.Equals(NormalizeExecutorRole(latest.AuthorName ?? string.Empty), "reviewer", StringComparison.OrdinalIgnoreCase) &&
                IsReviewerApproval(latest.Text))
            {
                return new ValueTask<bool>(true);
            }

            // Stall detection: if the last StallWindow assistant messages contain no tool
            // calls, the chat is spinning its wheels
            // (e.g. "What would you like me to work on next?" loops).
            int coderTextCount = 0;
            bool sawToolCall = false;
            // Walks backwards over at most six assistant messages and stops at the first one with
            // a function call; messages of other roles are skipped and not counted.
            for (int i = history.Count - 1; i >= 0 && coderTextCount < StallWindow; i--)
            {
                var msg = history[i];
                if (msg.Role != ChatRole.Assistant) continue;
                coderTextCount++;
                if (msg.Contents.Any(c => c is FunctionCallContent))
                {
                    sawToolCall = true;
                    break;
                }
            }
            // Six assistant messages in a row without a tool call end the chat; with fewer than
            // six assistant messages so far it always continues.
            if (coderTextCount >= StallWindow && !sawToolCall)
            {
                return new ValueTask<bool>(true);
            }

            return new ValueTask<bool>(false);
        }

        /// <summary>
        /// Decides whether reviewer text is an approval: an explicit APPROVED line, or approving
        /// wording that has no problem wording anywhere in the text.
        /// </summary>
        private static bool IsReviewerApproval(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Multiline mode lets "APPROVED", "APPROVED." or "APPROVED!" count on any line of its
            // own, with surrounding whitespace, not just the last line.
            if (Regex.IsMatch(text, @"(?im)^\s*APPROVED[.!]?\s*$")) return true;

            // "Looks good, no issues." approves, while "Looks good but one bug remains" does not,
            // because "bug" matches the problem pattern.
            var approvesWork = Regex.IsMatch(text, @"(?i)\b(correct(?: on all counts)?|looks good|sounds good|ready when you are|no findings|no issues|nothing further|verified and complete|(?:task|turn|work|review)(?: is)? complete)\b");
            var reportsProblem = Regex.IsMatch(text, @"(?i)\b(blocker|blocking|bug|regression|incorrect|incomplete|not ready|not complete|missing verification|required changes?|needs? changes?|must be fixed|failed|failure|concern)\b");
            return approvesWork && !reportsProblem;
        }

        /// <summary>
        /// Names are matched case-insensitively; if none matches, the first participant, coder_1 in
        /// this workflow, is returned.
        /// </summary>
        private AIAgent Find(string name) => _agents.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) ?? _agents[0];
    }
}
