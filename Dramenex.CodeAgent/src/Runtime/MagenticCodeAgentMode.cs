/*
 * Runs a coding turn as a Magentic team, where a manager agent plans the work and picks the next
 * speaker while worker agents call code tools; the workers are two coders and a reviewer by
 * default, or else the configured roles. RunTurnAsync either starts the workflow directly or, in
 * plan permission mode, first loops on building a plan and waiting for the user's review, then
 * starts the workflow with the approved plan added to the task text. The workflow runs on a
 * background task. Its output, plus the model, usage, progress and tool events from the wrapped
 * clients, the instrumented manager and the tool dispatcher, all go into one unbounded channel,
 * and the turn enumerator drains that channel and yields each event. Tool calls take code
 * checkpoints around edits and tests, and a single semaphore serializes the one-time project
 * memory load and every checkpoint capture. After a non-ephemeral turn, a background task saves a
 * final checkpoint and appends the run to project memory.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dramenex.Agents.Magentic;
using Dramenex.Agents.Magentic.Manager;
using Dramenex.Wire;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Tools;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Acts both as a run mode and as the checkpoint controller for the session; its checkpoints
/// restore code only, as the Capabilities values state.
/// </summary>
public sealed class MagenticCodeAgentMode : ICodeAgentMode, ICodeAgentCheckpointControl
{
    /// <summary>
    /// These ids become the AgentId on emitted events; AgentIdForRole maps role names onto them and
    /// builds ids for any other role.
    /// </summary>
    private const string ManagerAgentId = "agent_manager";
    private const string CoderOneAgentId = "agent_coder_1";
    private const string CoderTwoAgentId = "agent_coder_2";
    private const string ReviewerAgentId = "agent_reviewer";
    /// <summary>
    /// Serves as the manager agent's instructions in the workflow and as the first system message
    /// when a plan is built in plan mode.
    /// </summary>
    private const string ManagerInstructions = """
        You are the Magentic manager for dramenex-code. Plan the work, choose the next speaker, and keep the run moving.
        Delegate repository investigation, implementation, and validation to the configured team roles.
        For code-changing tasks, require the configured reviewer to inspect the result before the final answer.
        If no reviewer is configured, review the result yourself.
        """;
    /// <summary>
    /// Base prompt shared by coder-like roles; ParticipantPrompt appends a role-specific line for
    /// coder_1, for coder_2 and for any role it does not recognise.
    /// </summary>
    private const string CoderInstructions = """
        You are the Magentic coder for dramenex-code. Implement the manager's instruction using the available code tools.
        Prefer focused reads before edits, keep changes scoped, and let mutating tools request user permission through the normal tool flow.
        Report exactly what changed and any verification you ran.
        """;
    private const string ReviewerInstructions = """
        You are the Magentic reviewer for dramenex-code. Inspect the coder's work with the available tools, looking for bugs, regressions, and missing verification.
        Run read-only checks or tests when useful. Report findings first; if there are no issues, say that clearly.
        """;
    private readonly ICodeAgentSession _session;
    private readonly IChatClient _chatClient;
    private readonly CodeAgentRunOptions _options;
    private readonly ICodeAgentToolProvider _toolProvider;
    private readonly ProjectMemoryStore _memory;
    private readonly ProjectCheckpointStore _checkpoints;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger<MagenticCodeAgentMode> _logger;
    private readonly ExtensionSkillContext _extensionSkills;
    /// <summary>
    /// A one-permit semaphore guards the one-time memory load and serializes checkpoint captures.
    /// Those captures can be triggered at the same time by tool calls from different agents, by UI
    /// saves and by the post-turn task.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    /// <summary>
    /// Filled once by LoadProjectMemoryOnceAsync, then inserted into both the workflow task text
    /// and the plan-building prompts whenever it is non-blank.
    /// </summary>
    private string? _projectContext;
    private bool _projectMemoryLoaded;
    /// <summary>
    /// Incremented with Interlocked so tool call ids stay unique while several agents dispatch
    /// tools at the same time on this instance.
    /// </summary>
    private int _toolCallSequence;

    /// <summary>
    /// Only code can be saved and restored; the two agent-state revert methods throw
    /// NotSupportedException, matching these flags.
    /// </summary>
    public CodeAgentCheckpointCapabilities Capabilities { get; } = new(
        CanSave: true,
        CanRevertCode: true,
        CanRevertAgentState: false,
        CanRevertBoth: false);

    /// <summary>
    /// Role bindings are validated before any field is set, so an invalid team configuration throws
    /// ArgumentException and no instance is created; a null chat client throws
    /// ArgumentNullException.
    /// </summary>
    public MagenticCodeAgentMode(ICodeAgentSession session, CodeAgentRunOptions options, IChatClient chatClient, ICodeAgentToolProvider toolProvider, ILoggerFactory? loggerFactory = null)
    {
        _session = session;
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        ValidateRoleBindings(options.RoleBindings);
        _options = options;
        _toolProvider = toolProvider;
        // The memory store and the checkpoint store are both rooted at the working directory, and
        // the checkpoint store is also keyed by the session id.
        _memory = new ProjectMemoryStore(
            options.WorkingDirectory,
            options.DramenexServerUrl,
            options.DramenexServerToken,
            options.SharedMemoryHttpClient,
            options.MemoryPack,
            null,
            options.Memory,
            options.WorkspaceId,
            options.SessionId,
            options.DramenexHomeDir);
        _checkpoints = new ProjectCheckpointStore(options.WorkingDirectory, options.SessionId);
        _loggerFactory = loggerFactory;
        // Falls back to the no-op logger when no factory is given, so later logging calls need no
        // null checks; the nullable factory itself is still passed on to agents.
        _logger = loggerFactory?.CreateLogger<MagenticCodeAgentMode>() ?? NullLogger<MagenticCodeAgentMode>.Instance;
        _extensionSkills = ExtensionSkillContext.FromOptions(options, loggerFactory);
    }

    public string Name => "magentic";

    /// <summary>
    /// Project memory is loaded before the path is chosen, so both the plan prompts and the
    /// execution task text see the project context. The collected list gathers the turn's events
    /// and is later handed to post-turn persistence.
    /// </summary>
    public async IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(CodeAgentTurn turn, [EnumeratorCancellation] CancellationToken ct)
    {
        await LoadProjectMemoryOnceAsync(ct).ConfigureAwait(false);
        var collected = new List<CodeAgentRuntimeEvent>();
        var events = IsPlanMode(turn.PermissionMode)
            ? RunPlanModeAsync(turn, collected, ct)
            : ExecuteMagenticWorkflowAsync(turn, collected, null, ct);
        await foreach (var item in events.WithCancellation(ct).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Builds a fresh manager, participants and workflow for each call. acceptedPlan is null for
    /// direct runs and holds the approved plan context when called from plan mode.
    /// </summary>
    private async IAsyncEnumerable<CodeAgentRuntimeEvent> ExecuteMagenticWorkflowAsync(CodeAgentTurn turn, List<CodeAgentRuntimeEvent> collected, string? acceptedPlan, [EnumeratorCancellation] CancellationToken ct)
    {
        RoleRoute ResolveRoute(string role) => ResolveRoleRoute(role, turn);

        // The channel is unbounded with a single reader, so the many writers (usage clients,
        // manager, tool dispatches, workflow task) never block on TryWrite. Once the channel is
        // completed, further writes are dropped.
        var channel = Channel.CreateUnbounded<CodeAgentRuntimeEvent>(new UnboundedChannelOptions
        {
            SingleReader = true
        });
        var sink = channel.Writer;

        // Each role gets its own client stack, with a role-scoped client carrying the resolved
        // model, reasoning and integration account around a usage-reporting client that wraps the
        // shared chat client and reports under the role's agent id.
        IChatClient WrapClient(string role)
        {
            var route = ResolveRoute(role);
            return new RoleScopedChatClient(
                new UsageReportingChatClient(
                    _chatClient,
                    runtimeEvent => sink.TryWrite(runtimeEvent),
                    route.Model,
                    AgentIdForRole(role),
                    _options.ProviderId),
                route.Model,
                route.Reasoning,
                route.IntegrationAccountId);
        }

        // Notices from context providers about project intelligence are written into the same
        // channel, so they reach the turn stream in order with the other events.
        var emitProjectIntelligenceNotice = AgentContextProviderFactory.CreateProjectIntelligenceNoticeSink(sink);
        // The manager agent gets an empty tool list; only the participants can call code tools.
        var managerAgent = CreateAgent(
            WrapClient("manager"),
            "manager",
            ManagerInstructions,
            "Plans and coordinates the coding task.",
            [],
            emitProjectIntelligenceNotice);

        // The standard manager allows at most 3 stalls and as many rounds as the turn allows. The
        // reviewer requirement is on only when a binding's role id equals "reviewer" ignoring
        // case, so with no bindings it is off even though the default roster includes a reviewer.
        var manager = new InstrumentedMagenticManager(
            new StandardMagenticManager(
                managerAgent,
                maxStallCount: 3,
                maxRoundCount: MaxIterationsFor(turn)),
            runtimeEvent => sink.TryWrite(runtimeEvent),
            role => ResolveRoute(role).Model,
            _options.RoleBindings.Any(binding => string.Equals(binding.RoleId, "reviewer", StringComparison.OrdinalIgnoreCase)));

        // One agent per participant role, each given every tool from the provider (the filter
        // accepts all), with tool calls attributed to that role.
        var participants = ResolveMagenticParticipantRoles()
            .Select(role => CreateAgent(
                WrapClient(role),
                role,
                ParticipantPrompt(role).Instructions,
                ParticipantPrompt(role).Description,
                BuildAgentTools(role, turn, sink, _ => true),
                emitProjectIntelligenceNotice))
            .ToArray();

        // Builder-level plan review is turned off; the user's plan review happens in
        // RunPlanModeAsync before this workflow is built.
        var workflow = new MagenticBuilder(participants, managerAgent)
        {
            Manager = manager,
            MaxRoundCount = MaxIterationsFor(turn),
            EnablePlanReview = false,
        }.Build();

        // The workflow starts from a single user message that combines the system prompt, pinned
        // paths, project context, any approved plan and the request text.
        List<ChatMessage> input = [new(ChatRole.User, BuildUserTask(turn.Text, acceptedPlan))];
        // Running the workflow on the thread pool lets this iterator yield events while it is
        // still running. The finally block completes the channel on every exit path (output,
        // error, cancellation), so the read loop below always ends.
        var workflowTask = Task.Run(async () =>
        {
            try
            {
                var run = await InProcessExecution.RunAsync(workflow, input, cancellationToken: ct).ConfigureAwait(false);
                // The events are scanned in order. The first output event turns the final messages
                // into text events and ends the task, and the first error or executor-failure
                // event throws.
                foreach (var evt in run.NewEvents)
                {
                    switch (evt)
                    {
                        // Output data can arrive as a mutable list or a read-only list; both
                        // produce the same model and text events, attributed to the manager's
                        // model.
                        case WorkflowOutputEvent outputEvent when outputEvent.Data is List<ChatMessage> messages:
                            foreach (var runtimeEvent in ToEvents(messages, ResolveRoute("manager").Model))
                            {
                                sink.TryWrite(runtimeEvent);
                            }
                            return;
                        case WorkflowOutputEvent outputEvent when outputEvent.Data is IReadOnlyList<ChatMessage> readOnlyMessages:
                            foreach (var runtimeEvent in ToEvents(readOnlyMessages, ResolveRoute("manager").Model))
                            {
                                sink.TryWrite(runtimeEvent);
                            }
                            return;
                        // A cancellation carried by the error event is rethrown unchanged, so
                        // callers see cancellation instead of a wrapped workflow failure.
                        case WorkflowErrorEvent { Exception: OperationCanceledException canceled }:
                            throw canceled;
                        case WorkflowErrorEvent errorEvent:
                            throw new InvalidOperationException("Magentic MAF workflow failed.", errorEvent.Exception);
                        case ExecutorFailedEvent failed:
                            throw ExecutorFailureSummary.CreateExecutorFailure($"Magentic MAF executor '{failed.ExecutorId}' failed", failed.Data);
                    }
                }
                // Reached only when the run produced neither an output event nor any error event.
                throw new InvalidOperationException("Magentic MAF workflow completed without output.");
            }
            finally
            {
                sink.TryComplete();
            }
        }, ct);

        // Every event is recorded in collected before it is yielded, so persistence later sees
        // exactly what the caller received.
        await foreach (var item in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            collected.Add(item);
            yield return item;
        }

        // Awaiting after the channel drains surfaces any exception the workflow task threw. The
        // channel was completed without an error, so reading ends normally first and then this
        // await throws.
        await workflowTask.ConfigureAwait(false);

        // Persistence runs only when the await above did not throw and the options do not mark the
        // run as ephemeral delegation.
        if (!_options.EphemeralDelegation)
        {
            SchedulePostTurnPersistence(turn, collected);
        }
    }

    /// <summary>
    /// Sections are added in a fixed order, skipping blank ones, and joined by blank lines. For
    /// example, a system prompt "S", no pins, no context, no plan and the text "fix bug" yield
    /// "S\n\nUser request:\nfix bug".
    /// </summary>
    private string BuildUserTask(string text, string? acceptedPlan = null)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_options.SystemPrompt))
        {
            parts.Add(_options.SystemPrompt!);
        }
        if (_options.PinnedPaths is { Count: > 0 })
        {
            parts.Add("Pinned context paths (always relevant):\n" + string.Join('\n', _options.PinnedPaths.Select(path => "- " + path)));
        }
        if (!string.IsNullOrWhiteSpace(_projectContext))
        {
            parts.Add(_projectContext!);
        }
        if (!string.IsNullOrWhiteSpace(acceptedPlan))
        {
            parts.Add("User-approved implementation plan (binding for this execution turn):\n" + acceptedPlan.Trim());
        }
        parts.Add("User request:\n" + text);
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Each iteration builds a plan from the guidance and previous plan so far, then blocks on the
    /// session until the user decides. The loop ends on approval, cancel, a blocked workspace, a
    /// revise without guidance, or reaching the revision limit.
    /// </summary>
    private async IAsyncEnumerable<CodeAgentRuntimeEvent> RunPlanModeAsync(CodeAgentTurn turn, List<CodeAgentRuntimeEvent> collected, [EnumeratorCancellation] CancellationToken ct)
    {
        var maxRevisions = MaxIterationsFor(turn);
        var guidance = string.Empty;
        string? previousPlan = null;

        for (var iteration = 0; iteration < maxRevisions; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            string? plan = null;
            // The exception is captured inside the try block and handled afterwards, because C#
            // does not allow yield return inside a try block that has a catch clause.
            PlanWorkspaceRequiredException? planWorkspaceRequired = null;
            try
            {
                plan = await BuildPlanAsync(turn, guidance, previousPlan, ct).ConfigureAwait(false);
            }
            catch (PlanWorkspaceRequiredException error)
            {
                planWorkspaceRequired = error;
            }

            if (planWorkspaceRequired is not null)
            {
                // A plan that needs a workspace ends the turn with a blocked event instead of an
                // exception, and no workflow runs.
                var blocked = new CodeAgentPlanWorkspaceRequiredEvent(planWorkspaceRequired.Message) { AgentId = ManagerAgentId };
                collected.Add(blocked);
                yield return blocked;
                yield break;
            }

            // The request id combines the turn id and the iteration, so each revision gets its own
            // id; for example, turn "t1" on its third attempt gives "code:plan:t1:2".
            var request = new PlanReviewRequest
            {
                Id = $"code:plan:{turn.Id}:{iteration}",
                Title = SingleAgentChatHelpers.ExtractPlanTitle(plan),
                Plan = plan,
                Steps = SingleAgentChatHelpers.ExtractPlanSteps(plan),
                AgentId = ManagerAgentId,
                TurnId = turn.Id
            };

            var answer = await _session.WaitPlanReviewAsync(request, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The user's edit guidance is folded into the approved plan context only for
            // ApproveWithEdits; plain Approve passes null.
            var acceptedPlan = SingleAgentChatHelpers.BuildApprovedPlanExecutionContext(request.Id, request.Plan, request.Steps,
                answer.Decision == PlanReviewDecision.ApproveWithEdits ? answer.Guidance : null);

            switch (answer.Decision)
            {
                case PlanReviewDecision.Approve:
                case PlanReviewDecision.ApproveWithEdits:
                {
                    // Approval switches both the session and the execution turn to acceptEdits, so
                    // every tool context in the workflow gets that permission mode instead of
                    // plan.
                    _session.SetTurnPermissionMode("acceptEdits");
                    var executionTurn = turn with { PermissionMode = "acceptEdits" };
                    // The execution shares this collected list, so the post-turn persistence it
                    // schedules covers any events produced earlier in plan mode.
                    await foreach (var evt in ExecuteMagenticWorkflowAsync(executionTurn, collected, acceptedPlan, ct).WithCancellation(ct).ConfigureAwait(false))
                    {
                        yield return evt;
                    }
                    yield break;
                }
                // Revise keeps the rejected plan and the trimmed guidance for the next attempt.
                // Blank guidance stops the loop with a warning instead of generating another plan
                // with nothing new to go on.
                case PlanReviewDecision.Revise:
                    previousPlan = plan;
                    guidance = answer.Guidance?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(guidance))
                    {
                        var warning = CodeAgentServiceEvent.Warning("Plan review requested revision without guidance; waiting for a new instruction.", "plan.guidance-required", "Plan revision needs guidance") with { AgentId = ManagerAgentId };
                        collected.Add(warning);
                        yield return warning;
                        yield break;
                    }
                    continue;
                case PlanReviewDecision.Cancel:
                {
                    var cancelled = CodeAgentServiceEvent.Milestone("Plan cancelled. No code changes were made.", "plan.cancelled", "Plan cancelled") with { AgentId = ManagerAgentId };
                    collected.Add(cancelled);
                    yield return cancelled;
                    yield break;
                }
            }
        }

        // Reached only after every iteration ended in Revise with guidance. If the limit is zero
        // or negative, the loop never runs and this warning is the only event.
        var limit = CodeAgentServiceEvent.Warning($"Stopped after {maxRevisions} plan revisions.", "plan.revision-limit", "Plan revision limit reached") with { AgentId = ManagerAgentId };
        collected.Add(limit);
        yield return limit;
    }

    /// <summary>
    /// A per-turn override takes precedence over the configured value; the result limits both the
    /// workflow's rounds and the number of plan revisions.
    /// </summary>
    private int MaxIterationsFor(CodeAgentTurn turn)
        => turn.MaxIterationsOverride ?? _options.MaxIterations;

    /// <summary>
    /// The system messages follow the same order as BuildUserTask, but without the plan and request
    /// sections. The researcher builds the plan with the manager's route, and this client has no
    /// usage-reporting wrapper, so planning calls emit no model or usage events from this class.
    /// </summary>
    private async Task<string> BuildPlanAsync(CodeAgentTurn turn, string guidance, string? previousPlan, CancellationToken ct)
    {
        List<ChatMessage> messages = [];
        messages.Add(new ChatMessage(ChatRole.System, ManagerInstructions));
        if (!string.IsNullOrWhiteSpace(_options.SystemPrompt))
        {
            messages.Add(new ChatMessage(ChatRole.System, _options.SystemPrompt!));
        }
        if (_options.PinnedPaths is { Count: > 0 })
        {
            messages.Add(new ChatMessage(
                ChatRole.System,
                "Pinned context paths (always relevant):\n" + string.Join('\n', _options.PinnedPaths.Select(path => "- " + path))));
        }
        if (!string.IsNullOrWhiteSpace(_projectContext))
        {
            messages.Add(new ChatMessage(ChatRole.System, _projectContext!));
        }

        var managerRoute = ResolveRoleRoute("manager", turn);
        var client = new RoleScopedChatClient(_chatClient, managerRoute.Model, managerRoute.Reasoning, managerRoute.IntegrationAccountId);
        var researcher = new PlanReviewResearcher(
            client,
            _toolProvider,
            _session,
            _options,
            _logger);
        return await researcher.BuildAsync(
            messages,
            turn,
            guidance,
            previousPlan,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The comparison ignores case, and a null mode counts as not plan mode.
    /// </summary>
    private static bool IsPlanMode(string? permissionMode)
        => string.Equals(permissionMode, "plan", StringComparison.OrdinalIgnoreCase);

    private sealed record RoleRoute(string Model, string? Reasoning, string? IntegrationAccountId);

    /// <summary>
    /// Each provider tool that passes the filter is wrapped as an AITool bound to the given role,
    /// turn and event sink.
    /// </summary>
    private IList<AITool> BuildAgentTools(string agentRole, CodeAgentTurn turn, ChannelWriter<CodeAgentRuntimeEvent> sink, Func<ToolDefinition, bool> includeTool)
    {
        List<AITool> tools = [];
        tools.AddRange(_toolProvider.GetTools()
            .Where(includeTool)
            .Select(tool => CreateAgentTool(agentRole, turn, sink, tool)));
        return tools;
    }

    /// <summary>
    /// When invoked, the wrapped tool calls DispatchToolCallAsync with the tool's name, and the
    /// dispatcher looks the definition up again by that name.
    /// </summary>
    private AITool CreateAgentTool(string agentRole, CodeAgentTurn turn, ChannelWriter<CodeAgentRuntimeEvent> sink, ToolDefinition tool)
    {
        return new ExecutableCodeToolFunction(tool, (arguments, cancellationToken) => DispatchToolCallAsync(agentRole, tool.Name, arguments, turn, sink, cancellationToken));
    }

    /// <summary>
    /// Context providers are built per agent. Without any, the short ChatClientAgent constructor is
    /// used. With some, the options object carries the instructions and tools through ChatOptions.
    /// Both paths return an instrumented agent.
    /// </summary>
    private AIAgent CreateAgent(
        IChatClient client,
        string name,
        string instructions,
        string description,
        IList<AITool> tools,
        Func<CodeAgentServiceEvent, CancellationToken, ValueTask> emitProjectIntelligenceNotice)
    {
        var contextProviders = AgentContextProviderFactory.Build(
            _options,
            _extensionSkills,
            _logger,
            emitProjectIntelligenceNotice);
        if (contextProviders.Count == 0)
        {
            return MafObservability.InstrumentAgent(new ChatClientAgent(client, instructions, name, description, tools, _loggerFactory));
        }

        var options = new ChatClientAgentOptions
        {
            Name = name,
            Description = description,
            ChatOptions = new ChatOptions
            {
                Instructions = instructions,
                Tools = tools
            },
            AIContextProviders = contextProviders
        };

        return MafObservability.InstrumentAgent(new ChatClientAgent(client, options, _loggerFactory));
    }

    private async Task<string> DispatchToolCallAsync(string agentRole, string toolName, AIFunctionArguments arguments, CodeAgentTurn turn, ChannelWriter<CodeAgentRuntimeEvent> sink, CancellationToken ct)
    {
        // Ids count up across the whole instance; for example, the third call made by any agent
        // gets "magentic_3".
        var toolCallId = $"magentic_{Interlocked.Increment(ref _toolCallSequence)}";
        var tool = _toolProvider.GetTools().FirstOrDefault(t => string.Equals(t.Name, toolName, StringComparison.Ordinal));
        // An unknown name produces an error event and returns the message as the tool result, with
        // no start or result events and no sequence rollback.
        if (tool is null)
        {
            var message = $"Unknown tool: {toolName}";
            sink.TryWrite(CodeAgentServiceEvent.Error(message, "tool.unknown", "Unknown tool"));
            return message;
        }

        // The arguments are turned into one JsonElement, which is used for execution, the title
        // factory, the start event's input and the mutation and test checks.
        var inputJson = JsonSerializer.SerializeToElement(arguments.ToDictionary(pair => pair.Key, pair => pair.Value));
        _logger.LogInformation(
            "magentic tool call started: agent={Agent} tool={Tool} call={Call} turn={Turn}.",
            agentRole,
            tool.Name,
            toolCallId,
            turn.Id);
        var agentId = AgentIdForRole(agentRole);
        sink.TryWrite(new CodeAgentToolStartEvent(toolCallId, tool.Name, tool.TitleFactory?.Invoke(inputJson) ?? tool.Name, $"{agentRole}: {tool.Description}", JsonSchemas.ToDictionary(inputJson)) { AgentId = agentId });
        var isTriagePurpose = ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose);
        CodeAgentProjectIntelligenceExecutionGrant? executionGrant = null;
        // In non-triage sessions any execution grant found is kept. In triage sessions a grant is
        // kept only when it has no work item id.
        if (ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(_options, null, out var grant, out _, !isTriagePurpose) && grant is not null)
        {
            if (!isTriagePurpose || grant.WorkItemId is null)
            {
                executionGrant = grant;
            }
        }

        // The markdown artifact recorder is passed only outside triage and only when the grant has
        // a work item id; the decision recorder is passed whenever any grant exists.
        var context = new ToolCallContext
        {
            WorkingDirectory = _options.WorkingDirectory,
            Session = _session,
            CancellationToken = ct,
            AgentId = agentId,
            ToolCallId = toolCallId,
            TurnId = turn.Id,
            SessionId = _options.SessionId,
            IsOrchestrated = true,
            PermissionMode = turn.PermissionMode,
            SourceMessageId = turn.SourceMessageId,
            SourceUserText = turn.SourceUserText,
            SessionPurpose = _options.SessionPurpose,
            ProjectId = _options.ProjectId,
            ProjectIntelligenceReferences = turn.ProjectIntelligenceReferences,
            SharedMemoryServerUrl = _options.DramenexServerUrl,
            SharedMemoryBearerToken = _options.DramenexServerToken,
            SharedMemoryHttpClient = _options.SharedMemoryHttpClient,
            ProjectIntelligenceReadGrant = _options.GetProjectIntelligenceReadGrant?.Invoke(),
            ProjectIntelligenceExecutionGrant = executionGrant,
            ProjectIntelligenceLaunchPreferences = SingleAgentToolDispatchExecutor.ResolveProjectIntelligenceLaunchPreferences(_options.SessionPurpose, turn),
            RecordProjectIntelligenceMarkdownArtifactAsync = isTriagePurpose || executionGrant?.WorkItemId is null ? null : _options.RecordProjectIntelligenceMarkdownArtifactAsync,
            RecordProjectIntelligenceDecisionAsync = executionGrant is not null ? _options.RecordProjectIntelligenceDecisionAsync : null,
            ExecutionEnvironmentId = _options.ExecutionEnvironmentId,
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
            ToolEnvironment = _options.ToolEnvironment
        };
        // mutating controls the before and after edit checkpoints, hasEffect controls the work
        // item guard, and testCommand controls the after-tests checkpoint.
        var mutating = IsMutatingTool(tool, inputJson);
        var hasEffect = SingleAgentChatHelpers.HasEffect(tool, inputJson);
        var testCommand = IsTestCommand(tool, inputJson);
        string? resultText = null;
        var resultWritten = false;
        var canceled = false;

        try
        {
            // For tools with an effect, the guard can return an error string. A non-null string
            // becomes the result, the tool is not executed, no checkpoints are taken, and
            // resultWritten stays false, so the call is reported as an error.
            var editCheckpointError = hasEffect
                ? await ProjectIntelligenceQuickWorkItemWriter.EnsureBeforeMutationAsync(_options, turn, ct).ConfigureAwait(false)
                : null;
            resultText = editCheckpointError;
            if (mutating && resultText is null)
            {
                await SaveCodeCheckpointAsync("before-edits", ct).ConfigureAwait(false);
            }

            if (resultText is null)
            {
                resultText = await tool.Execute(inputJson, context).ConfigureAwait(false);
                resultWritten = true;
                if (string.Equals(tool.Name, "TodoWrite", StringComparison.OrdinalIgnoreCase))
                {
                    var progress = await ProjectIntelligenceQuickWorkItemWriter.PersistTodoWriteAsync(
                        _options,
                        turn,
                        inputJson,
                        ct).ConfigureAwait(false);
                    if (progress.Error is not null)
                    {
                        resultText += $"\n\n{progress.Error}";
                        context.ErrorSink.IsError = true;
                    }
                    else if (progress.Disposition == ProjectIntelligenceWriteDisposition.Saved)
                    {
                        resultText += "\n\nProject Intelligence progress was saved.";
                        if (!string.IsNullOrWhiteSpace(progress.Detail))
                        {
                            resultText += $"\n{progress.Detail}";
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException error)
        {
            canceled = true;
            resultText = resultWritten && string.Equals(tool.Name, "TodoWrite", StringComparison.OrdinalIgnoreCase)
                ? error.Message
                : error.Message.StartsWith("Quick mode did not start the mutation", StringComparison.Ordinal)
                    || error.Message.StartsWith("Managed mode did not start the mutation", StringComparison.Ordinal)
                    ? error.Message
                    : "Tool stopped before finishing.";
        }
        catch (Exception error)
        {
            // Other failures become "Error: ..." text that the model receives as the tool result,
            // instead of propagating into the workflow.
            resultText = $"Error: {error.Message}";
            _logger.LogDebug(error, "Magentic tool {Tool} failed.", tool.Name);
        }
        // The after-edits checkpoint is taken only when the mutating tool actually executed and
        // the call was not canceled.
        if (mutating && resultWritten && !canceled)
        {
            await SaveCodeCheckpointAsync("after-edits", ct).ConfigureAwait(false);
        }

        if (testCommand && !canceled)
        {
            await SaveCodeCheckpointAsync("after-tests", ct).ConfigureAwait(false);
        }

        // A call counts as an error when it was canceled, when the tool never executed, or when
        // the tool or the persistence step flagged a semantic error.
        var isError = canceled || !resultWritten || context.ErrorSink.IsError;
        sink.TryWrite(new CodeAgentToolResultEvent(toolCallId, tool.Name, resultText, isError) { AgentId = agentId });
        if (canceled)
        {
            // Cancellation is rethrown only after the result event is written, so the stream
            // always closes the tool call before the workflow sees the cancellation.
            throw new OperationCanceledException(ct);
        }

        _logger.LogInformation(
            "magentic tool call completed: agent={Agent} tool={Tool} call={Call} success={Success} semanticError={SemanticError} resultChars={Chars}.",
            agentRole,
            tool.Name,
            toolCallId,
            resultWritten,
            context.ErrorSink.IsError,
            resultText.Length);
        return resultText;
    }

    /// <summary>
    /// The work is fire-and-forget on CancellationToken.None, so it still runs after the caller
    /// cancels. Each step logs its own failure, so a failed checkpoint does not stop the memory
    /// append. The snapshot variables refer to the same turn and list objects; no copy is made.
    /// </summary>
    private void SchedulePostTurnPersistence(CodeAgentTurn turn, List<CodeAgentRuntimeEvent> collected)
    {
        var turnSnapshot = turn;
        var eventsSnapshot = collected;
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

    private async Task LoadProjectMemoryOnceAsync(CancellationToken ct)
    {
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_projectMemoryLoaded)
            {
                return;
            }

            // The flag is set before the load, so an exception thrown while loading leaves the
            // context empty and is not retried on later turns. The lock makes a concurrent first
            // turn wait for the single load.
            _projectMemoryLoaded = true;
            _projectContext = await _memory.LoadContextAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    public Task<string> ListAsync(CancellationToken ct)
        => _checkpoints.ListAsync(ct);

    public Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct)
        => _checkpoints.ListCheckpointsAsync(ct);

    /// <summary>
    /// UI saves go through the same locked capture path as automatic checkpoints, so they never
    /// overlap with a tool-triggered capture.
    /// </summary>
    public Task<string> SaveAsync(string? label, CancellationToken ct)
        => SaveCodeCheckpointAsync(label, ct);

    public Task<string> SaveAsync(string? label, CheckpointConversationAnchor conversationAnchor, CancellationToken ct)
        => SaveCodeCheckpointAsync(label, ct, conversationAnchor);

    public Task<string> RevertCodeAsync(string checkpointId, CancellationToken ct)
        => _checkpoints.RestoreAsync(checkpointId, ct);

    /// <summary>
    /// Always throws, because these checkpoints hold no agent state; Capabilities advertises this.
    /// </summary>
    public Task<string> RevertAgentStateAsync(string checkpointId, CancellationToken ct)
        => throw new NotSupportedException("Magentic checkpoints do not contain restorable agent state.");

    public Task<string> RevertAgentStateAndCodeAsync(string checkpointId, CancellationToken ct)
        => throw new NotSupportedException("Magentic checkpoints support code restore only.");

    /// <summary>
    /// Every capture, automatic or user-requested, is recorded against a synthetic "ui" turn. If
    /// the store returns null, the message contains empty backticks instead of an id.
    /// </summary>
    private async Task<string> SaveCodeCheckpointAsync(
        string? label,
        CancellationToken ct,
        CheckpointConversationAnchor? conversationAnchor = null)
    {
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var turn = new CodeAgentTurn("ui", "ui checkpoint");
            var checkpoint = await _checkpoints.CaptureAsync(
                label,
                turn,
                ct,
                conversationAnchor: conversationAnchor).ConfigureAwait(false);
            return $"saved code checkpoint `{checkpoint?.Id}`";
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>
    /// Decorates another Magentic manager and copies its stall, reset and round limits. It forwards
    /// each call to the inner manager, publishes planning and progress text as manager events,
    /// announces each chosen participant, and can force a reviewer turn before the run finishes.
    /// </summary>
    private sealed class InstrumentedMagenticManager : MagenticManagerBase
    {
        private readonly MagenticManagerBase _inner;
        private readonly Action<CodeAgentRuntimeEvent> _emit;
        private readonly Func<string, string> _modelForRole;
        private readonly bool _requireReviewer;
        /// <summary>
        /// Holds the role names announced as next speaker, compared ignoring case; it decides
        /// whether the reviewer still has to take part.
        /// </summary>
        private readonly HashSet<string> _startedRoles = new(StringComparer.OrdinalIgnoreCase);

        public InstrumentedMagenticManager(
            MagenticManagerBase inner,
            Action<CodeAgentRuntimeEvent> emit,
            Func<string, string> modelForRole,
            bool requireReviewer)
            : base(inner.MaxStallCount, inner.MaxResetCount, inner.MaxRoundCount)
        {
            _inner = inner;
            _emit = emit;
            _modelForRole = modelForRole;
            _requireReviewer = requireReviewer;
        }

        public override string TaskLedgerFullPrompt => _inner.TaskLedgerFullPrompt;

        public override async Task<ChatMessage> PlanAsync(Dramenex.Agents.Magentic.Models.MagenticContext magenticContext, CancellationToken cancellationToken = default)
        {
            var plan = await _inner.PlanAsync(magenticContext, cancellationToken).ConfigureAwait(false);
            EmitManagerText("Planning", plan.Text);
            return plan;
        }

        public override async Task<ChatMessage> ReplanAsync(Dramenex.Agents.Magentic.Models.MagenticContext magenticContext, CancellationToken cancellationToken = default)
        {
            var plan = await _inner.ReplanAsync(magenticContext, cancellationToken).ConfigureAwait(false);
            EmitManagerText("Replanning", plan.Text);
            return plan;
        }

        public override async Task<Dramenex.Agents.Magentic.Models.MagenticProgressLedger> CreateProgressLedgerAsync(
            Dramenex.Agents.Magentic.Models.MagenticContext magenticContext,
            CancellationToken cancellationToken = default)
        {
            var ledger = await _inner.CreateProgressLedgerAsync(magenticContext, cancellationToken).ConfigureAwait(false);
            // While a reviewer is required and has not yet been named as next speaker, a ledger
            // that says the request is satisfied is replaced with one that sends the work to the
            // reviewer. Once the reviewer has started, later satisfied ledgers pass through.
            if (ledger.IsRequestSatisfied.Answer && _requireReviewer && !_startedRoles.Contains("reviewer"))
            {
                ledger = RequireReviewer(ledger);
            }

            // For example, next speaker "coder" with instruction "read Program.cs" gives "Next
            // speaker: coder\r\n\r\nread Program.cs"; a satisfied ledger gives the fixed
            // final-answer line instead.
            var decision = ledger.IsRequestSatisfied.Answer
                ? "Request is satisfied. Preparing final answer."
                : $"Next speaker: {ledger.NextSpeaker.Answer}\r\n\r\n{ledger.InstructionOrQuestion.Answer}";
            EmitManagerText("Progress decision", decision.Trim());
            // Participant start events are emitted only when the run continues, because a
            // satisfied ledger names no speaker to start.
            if (!ledger.IsRequestSatisfied.Answer)
            {
                EmitParticipantStart(ledger.NextSpeaker.Answer, ledger.InstructionOrQuestion.Answer);
            }

            return ledger;
        }

        public override Task<ChatMessage> PrepareFinalAnswerAsync(Dramenex.Agents.Magentic.Models.MagenticContext magenticContext, CancellationToken cancellationToken = default)
            => _inner.PrepareFinalAnswerAsync(magenticContext, cancellationToken);

        private void EmitManagerText(string title, string? text)
        {
            // Blank plan or decision text emits nothing, not even the model event.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            _emit(new CodeAgentModelEvent(_modelForRole("manager")) { AgentId = ManagerAgentId });
            _emit(new CodeAgentTextEvent($"## {title}\n\n{TrimForTranscript(text)}") { AgentId = ManagerAgentId });
        }

        private void EmitParticipantStart(string? nextSpeaker, string? instruction)
        {
            // A next speaker of "coder" is attributed to coder_1 for events and reviewer tracking
            // only; the ledger passed back keeps the original name. Other names are only trimmed,
            // and a blank name emits nothing.
            var role = string.Equals(nextSpeaker, "coder", StringComparison.OrdinalIgnoreCase)
                ? "coder_1"
                : nextSpeaker?.Trim();
            if (string.IsNullOrWhiteSpace(role))
            {
                return;
            }

            _startedRoles.Add(role);
            _emit(new CodeAgentModelEvent(_modelForRole(role)) { AgentId = AgentIdForRole(role) });
            _emit(new CodeAgentTextEvent($"Starting {FriendlyRole(role)}\n\n{TrimForTranscript(instruction)}") { AgentId = AgentIdForRole(role) });
        }

        /// <summary>
        /// The loop and progress flags are copied from the original ledger, while the satisfied
        /// answer, next speaker and instruction are replaced with fixed values that send the work
        /// to the reviewer.
        /// </summary>
        private static Dramenex.Agents.Magentic.Models.MagenticProgressLedger RequireReviewer(Dramenex.Agents.Magentic.Models.MagenticProgressLedger ledger)
            => new()
            {
                IsRequestSatisfied = new Dramenex.Agents.Magentic.Models.MagenticProgressLedgerItem<bool>
                {
                    Answer = false,
                    Reason = "A configured reviewer must inspect the completed work before finalization."
                },
                IsInLoop = ledger.IsInLoop,
                IsProgressBeingMade = ledger.IsProgressBeingMade,
                NextSpeaker = new Dramenex.Agents.Magentic.Models.MagenticProgressLedgerItem<string>
                {
                    Answer = "reviewer",
                    Reason = "The configured reviewer has not participated yet."
                },
                InstructionOrQuestion = new Dramenex.Agents.Magentic.Models.MagenticProgressLedgerItem<string>
                {
                    Answer = "Inspect the completed work, verify it against the user request, and report APPROVED or specific required changes.",
                    Reason = "Final review is required for this team run."
                }
            };

        /// <summary>
        /// Text is trimmed and capped at 3000 characters; for example, a 5000-character plan keeps
        /// its first 3000 characters followed by the trim marker.
        /// </summary>
        private static string TrimForTranscript(string text)
        {
            var trimmed = text.Trim();
            return trimmed.Length <= 3000 ? trimmed : trimmed[..3000] + "\n\n...(planning output trimmed)";
        }

        /// <summary>
        /// Turns a role id into display text, for example "coder_1" becomes "coder 1".
        /// </summary>
        private static string FriendlyRole(string role)
            => role.Replace('_', ' ');
    }

    /// <summary>
    /// Wraps one role's chat client and emits a model event whenever the effective model changes,
    /// plus a usage event for each usage report, from both normal and streaming calls.
    /// </summary>
    private sealed class UsageReportingChatClient : DelegatingChatClient
    {
        private readonly IChatClient _inner;
        private readonly Action<CodeAgentRuntimeEvent> _emit;
        private readonly string _defaultModel;
        private readonly string _agentId;
        private readonly string? _primaryProviderId;
        /// <summary>
        /// _lastModelId holds the latest model id reported by the provider and serves as a fallback
        /// for usage reports that carry none; _lastAnnouncedModel suppresses repeated model events.
        /// </summary>
        private string? _lastModelId;
        private string? _lastAnnouncedModel;

        public UsageReportingChatClient(IChatClient inner, Action<CodeAgentRuntimeEvent> emit, string defaultModel, string agentId, string? primaryProviderId) : base(inner)
        {
            _inner = inner;
            _emit = emit;
            _defaultModel = defaultModel;
            _agentId = agentId;
            _primaryProviderId = primaryProviderId;
        }

        public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        {
            // The model is announced from the request options, or the default, before the call,
            // and again from the response afterwards; the repeat check makes the second event a
            // no-op when the two match.
            EmitModel(options?.ModelId);
            var response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
            EmitModel(response.ModelId);
            EmitUsage(response.ModelId, response.Usage, options);
            return response;
        }

        public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            EmitModel(options?.ModelId);
            await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
            {
                // Streaming updates with a model id refresh the last seen model and may announce a
                // change partway through the stream.
                if (!string.IsNullOrWhiteSpace(update.ModelId))
                {
                    _lastModelId = update.ModelId;
                    EmitModel(update.ModelId);
                }

                // A single update can carry several usage contents, and each one produces its own
                // usage event.
                foreach (var usage in update.Contents.OfType<UsageContent>())
                {
                    EmitUsage(update.ModelId, usage.Details, options);
                }

                yield return update;
            }
        }

        private void EmitModel(string? modelId)
        {
            // A blank id falls back to the default model, and the comparison ignores case; for
            // example, "gpt-x" followed by "GPT-X" announces only once.
            var resolved = string.IsNullOrWhiteSpace(modelId) ? _defaultModel : modelId.Trim();
            if (string.Equals(resolved, _lastAnnouncedModel, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastAnnouncedModel = resolved;
            _emit(new CodeAgentModelEvent(resolved) { AgentId = _agentId });
        }

        private void EmitUsage(string? modelId, UsageDetails? usage, ChatOptions? options)
        {
            if (usage is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(modelId))
            {
                _lastModelId = modelId;
            }

            // The model is resolved in this order: the reported model, then the options model,
            // then the last seen model, then the default. Missing token counts become 0 and are
            // cast to int, while reasoning and cached counts stay null when absent.
            var resolvedModel = !string.IsNullOrWhiteSpace(modelId)
                ? modelId!
                : options?.ModelId ?? _lastModelId ?? _defaultModel;
            _emit(new CodeAgentUsageEvent(
                resolvedModel,
                (int)(usage.InputTokenCount ?? 0),
                (int)(usage.OutputTokenCount ?? 0),
                (int)(usage.TotalTokenCount ?? 0),
                ReasoningTokens: (int?)usage.ReasoningTokenCount,
                CachedPromptTokens: (int?)usage.CachedInputTokenCount,
                CacheWriteTokens: AnthropicChatClient.ReadCacheCreationTokens(usage))
            {
                AgentId = _agentId,
                ProviderId = ProviderRoutingChatClient.ResolveProviderId(_inner, resolvedModel, options, _primaryProviderId)
            });
        }
    }

    /// <summary>
    /// Non-blank message texts are joined by blank lines into one manager text event, preceded by a
    /// model event. If every text is blank, a single warning event is returned instead.
    /// </summary>
    private static IReadOnlyList<CodeAgentRuntimeEvent> ToEvents(IReadOnlyList<ChatMessage> messages, string managerModel)
    {
        var text = string.Join("\n\n", messages.Select(message => message.Text).Where(text => !string.IsNullOrWhiteSpace(text)));
        return !string.IsNullOrWhiteSpace(text)
            ? [new CodeAgentModelEvent(managerModel) { AgentId = ManagerAgentId }, new CodeAgentTextEvent(text) { AgentId = ManagerAgentId }]
            : [CodeAgentServiceEvent.Warning("Magentic completed without assistant text.", "magentic.empty-response", "Magentic completed without a response") with { AgentId = ManagerAgentId }];
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Roles other than the four known ones become "agent_"
    /// plus the role with hyphens replaced by underscores; for example, "security-lead" becomes
    /// "agent_security_lead".
    /// </summary>
    private static string AgentIdForRole(string agentRole)
        => agentRole switch
        {
            "manager" => ManagerAgentId,
            "coder_1" => CoderOneAgentId,
            "coder_2" => CoderTwoAgentId,
            "reviewer" => ReviewerAgentId,
            _ => "agent_" + agentRole.Replace('-', '_')
        };

    /// <summary>
    /// The model comes from the binding's non-auto model, then from the turn's model if it is
    /// non-blank and non-auto, then from the configured model. Reasoning falls back from binding to
    /// turn to options to "medium". The integration account applies only with an explicit binding
    /// model; for example, a binding with Model "auto" uses the turn model and no account.
    /// </summary>
    private RoleRoute ResolveRoleRoute(string role, CodeAgentTurn turn)
    {
        var binding = _options.RoleBindings.FirstOrDefault(candidate => string.Equals(candidate.RoleId, role, StringComparison.OrdinalIgnoreCase));
        var hasExplicitModel = binding is not null && !IsAuto(binding.Model);
        var model = hasExplicitModel
            ? binding!.Model.Trim()
            : !string.IsNullOrWhiteSpace(turn.Model) && !IsAuto(turn.Model)
                ? turn.Model.Trim()
                : _options.Model;
        var reasoning = ReasoningEffortNormalizer.Normalize(binding?.Reasoning)
            ?? ReasoningEffortNormalizer.Normalize(turn.Thinking)
            ?? ReasoningEffortNormalizer.Normalize(_options.ReasoningEffort)
            ?? "medium";
        return new RoleRoute(model, reasoning, hasExplicitModel ? binding!.IntegrationAccountId : null);
    }

    /// <summary>
    /// An empty list is allowed, and the default team is used instead. Otherwise each role id must
    /// be non-blank, there may be at most one manager, there must be at least one worker, the
    /// trimmed ids must be distinct ignoring case, and the total must be eight or fewer, counting
    /// an implicit manager when none is bound.
    /// </summary>
    internal static void ValidateRoleBindings(IReadOnlyList<CodeAgentRoleBinding> bindings)
    {
        if (bindings.Count == 0)
        {
            return;
        }

        if (bindings.Any(binding => binding is null || string.IsNullOrWhiteSpace(binding.RoleId)))
        {
            throw new ArgumentException("Magentic roles must have nonblank identities.", nameof(bindings));
        }

        var managerCount = bindings.Count(binding => string.Equals(binding.RoleId.Trim(), "manager", StringComparison.OrdinalIgnoreCase));
        // For example, seven workers and no manager count as 8 and pass, eight workers with no
        // manager count as 9 and throw, and bindings "coder_1" and "CODER_1" give 1 distinct id
        // against 2 bindings and throw.
        var totalCount = bindings.Count + (managerCount == 0 ? 1 : 0);
        var distinctCount = bindings.Select(binding => binding.RoleId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        if (totalCount > 8 || managerCount > 1 || bindings.Count - managerCount < 1 || distinctCount != bindings.Count)
        {
            throw new ArgumentException("A Magentic team must have one manager and distinct workers, with at most eight agents in total.", nameof(bindings));
        }
    }

    /// <summary>
    /// With no bindings the default roster is coder_1, coder_2 and reviewer. Otherwise each worker
    /// role id is trimmed and lowercased, the manager is dropped, and duplicates are removed,
    /// keeping the binding order.
    /// </summary>
    private IReadOnlyList<string> ResolveMagenticParticipantRoles()
    {
        if (_options.RoleBindings.Count == 0)
        {
            return ["coder_1", "coder_2", "reviewer"];
        }

        var roles = _options.RoleBindings
            .Select(binding => binding.RoleId?.Trim())
            .Where(role => !string.IsNullOrWhiteSpace(role) && !string.Equals(role, "manager", StringComparison.OrdinalIgnoreCase))
            .Select(role => role!.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return roles;
    }

    /// <summary>
    /// The role is lowercased before matching. Planner, security, debugger, reviewer and coder_2
    /// get dedicated prompts, while coder_1 and any unrecognised role share the coder instructions
    /// with different closing lines and descriptions.
    /// </summary>
    private static (string Instructions, string Description) ParticipantPrompt(string role)
        => role.ToLowerInvariant() switch
        {
            "reviewer" => (ReviewerInstructions, "Reviews code changes and verification results with the Dramenex code tools."),
            "planner" => ("You are the Magentic planning specialist for dramenex-code. Investigate the request, break it into clear steps, and report risks and dependencies without making code changes.", "Plans and investigates the task without making code changes."),
            "security" => ("You are the Magentic security specialist for dramenex-code. Inspect the task and proposed changes for security risks, verify boundaries, and report concrete findings.", "Inspects the task and changes for security risks."),
            "debugger" => ("You are the Magentic debugging specialist for dramenex-code. Reproduce or trace the reported behavior, identify the cause, and report focused evidence and fixes.", "Reproduces and diagnoses the reported behavior."),
            "coder_2" => (CoderInstructions + "\nYou are Coder 2. Work independently and look for a different angle than Coder 1.", "Second independent coder. Cross-checks the task from another angle."),
            _ => (CoderInstructions + "\n" + (string.Equals(role, "coder_1", StringComparison.OrdinalIgnoreCase) ? "You are Coder 1. Work independently and report your own findings." : "Work independently on the assigned task and report your findings."), string.Equals(role, "coder_1", StringComparison.OrdinalIgnoreCase) ? "First independent coder. Investigates or implements the task." : "Independent Magentic worker for the assigned task.")
        };

    /// <summary>
    /// Surrounding whitespace and case are ignored, so " Auto " counts as auto, and null does not.
    /// </summary>
    private static bool IsAuto(string? value)
        => string.Equals(value?.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For code_bash, the command text decides, with a missing command treated as an empty string;
    /// every other tool relies on its ReadOnly flag.
    /// </summary>
    private static bool IsMutatingTool(ToolDefinition tool, JsonElement args)
        => tool.Name == "code_bash"
            ? !Tools.BashTool.IsReadOnly(JsonSchemas.GetString(args, "command") ?? string.Empty)
            : !tool.ReadOnly;

    /// <summary>
    /// Only code_bash commands are checked, trimmed and lowercased, against substring patterns. Any
    /// space followed by "test" matches, so "cd src &amp;&amp; dotnet test" matches and so does "ls
    /// testdata".
    /// </summary>
    private static bool IsTestCommand(ToolDefinition tool, JsonElement args)
    {
        if (tool.Name != "code_bash")
        {
            return false;
        }

        var command = (JsonSchemas.GetString(args, "command") ?? string.Empty).Trim().ToLowerInvariant();
        return command.Contains(" test", StringComparison.Ordinal)
            || command.StartsWith("test ", StringComparison.Ordinal)
            || command.Contains("dotnet test", StringComparison.Ordinal)
            || command.Contains("npm test", StringComparison.Ordinal)
            || command.Contains("yarn test", StringComparison.Ordinal)
            || command.Contains("pnpm test", StringComparison.Ordinal)
            || command.Contains("pytest", StringComparison.Ordinal)
            || command.Contains("go test", StringComparison.Ordinal)
            || command.Contains("cargo test", StringComparison.Ordinal);
    }
}
