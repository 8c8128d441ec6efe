using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.CodeAgent.Tools;
using Dramenex.Wire;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// An ordinary MAF <c>ChatClientAgent</c> pilot behind the existing
/// <see cref="ICodeAgentMode"/> envelope. Only low-risk, read-only filesystem and
/// memory tools are exposed so the experiment cannot mutate a workspace by accident.
/// </summary>
public sealed class ChatClientAgentPilotMode : ICodeAgentMode
{
    /// <summary>
    /// The comparison is ordinal, so tool names must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> PilotReadToolNames = new(StringComparer.Ordinal)
    {
        "code_read_file",
        "code_ripgrep",
        "code_glob",
        "code_git_status",
        "code_list_dir",
        "code_diff",
        "code_search_project_memory",
    };

    private readonly ICodeAgentSession _session;
    private readonly CodeAgentRunOptions _options;
    private readonly IChatClient _chatClient;
    private readonly ILogger _logger;
    private readonly AIAgent _agent;
    private readonly IReadOnlyDictionary<string, ToolDefinition> _tools;
    private readonly SemaphoreSlim _turnLock = new(1, 1);
    private AgentSession? _agentSession;
    private CodeAgentTurn? _activeTurn;
    /// <summary>
    /// This is non-null only while a turn is running.
    /// </summary>
    private ChannelWriter<CodeAgentRuntimeEvent>? _serviceNoticeSink;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked.
    /// </summary>
    private int _projectIntelligenceNoticeReported;
    private long _toolCallSequence;

    public ChatClientAgentPilotMode(
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ILoggerFactory? loggerFactory = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(chatClient);
        _chatClient = chatClient;
        ArgumentNullException.ThrowIfNull(toolProvider);
        var loggers = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = loggers.CreateLogger<ChatClientAgentPilotMode>();

        // A tool is exposed only if it is read-only and also on the allow list. Allowed names that
        // the provider does not offer are simply absent.
        _tools = toolProvider.GetTools()
            .Where(tool => tool.EffectiveEffect == ToolEffectKind.ReadOnly && PilotReadToolNames.Contains(tool.Name))
            .ToDictionary(tool => tool.Name, StringComparer.Ordinal);

        var aiTools = _tools.Values.Select(CreateExecutableTool).Cast<AITool>().ToArray();
        var extensionSkillContext = ExtensionSkillContext.FromOptions(options, loggers);
        var contextProviders = AgentContextProviderFactory.Build(
            options,
            extensionSkillContext,
            _logger,
            EmitProjectIntelligenceNoticeAsync);

        var agentOptions = new ChatClientAgentOptions
        {
            Name = "code_agent",
            Description = "Dramenex ordinary single-agent pilot runtime.",
            ChatOptions = new ChatOptions
            {
                Instructions = options.SystemPrompt,
                Tools = aiTools,
            },
            AIContextProviders = contextProviders,
        };
        // The usage wrapper sits inside the agent, so every model call it makes is reported. The
        // instrumentation wraps the outer agent.
        var innerAgent = new ChatClientAgent(
            new UsageReportingChatClient(chatClient, ReportUsage),
            agentOptions,
            loggerFactory: loggers);
        _agent = MafObservability.InstrumentAgent(innerAgent);
    }

    public string Name => "chat-client-agent-pilot";

    public async IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(
        CodeAgentTurn turn,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // One turn runs at a time because the active turn, the sink and the agent session are
        // per-instance state. The wait sits outside the try, so a cancelled wait never releases a
        // lock it did not take.
        await _turnLock.WaitAsync(ct).ConfigureAwait(false);
        Channel<CodeAgentRuntimeEvent>? queue = null;
        try
        {
            // A refused turn yields one warning and stops. The finally block still releases the
            // lock.
            if (string.Equals(turn.PermissionMode, "plan", StringComparison.OrdinalIgnoreCase)
                || HasAgentFlags(turn.AgentFlagState)
                || !string.IsNullOrWhiteSpace(_options.InitialCheckpointId))
            {
                yield return CodeAgentServiceEvent.Warning(
                    "This turn requires legacy plan, flag, or checkpoint behavior; select the legacy runtime for this session.",
                    "chat-client-agent-pilot.unsupported-turn",
                    "Pilot turn not supported");
                yield break;
            }

            // Writes come from provider callbacks rather than from this reader, so the channel
            // allows more than one writer.
            queue = Channel.CreateUnbounded<CodeAgentRuntimeEvent>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
            });
            // The flag is reset so each turn may report one project-intelligence notice.
            Interlocked.Exchange(ref _projectIntelligenceNoticeReported, 0);
            // The sink is published before the agent starts, so provider callbacks during this
            // turn can reach the queue.
            Volatile.Write(ref _serviceNoticeSink, queue.Writer);
            _activeTurn = turn;

            // The model named on the turn overrides the configured one. Blank falls back to the
            // options.
            var model = string.IsNullOrWhiteSpace(turn.Model) ? _options.Model : turn.Model;
            yield return new CodeAgentModelEvent(model);

            // The session is created on the first turn and reused, so later turns share its
            // history.
            _agentSession ??= await _agent.CreateSessionAsync(ct).ConfigureAwait(false);
            var runOptions = new ChatClientAgentRunOptions(new ChatOptions
            {
                ModelId = model,
                AdditionalProperties = BuildRunProperties(turn),
            });
            var execution = _agent.RunAsync(turn.Text, _agentSession, runOptions, ct);
            // Notices from the context-provider callback cannot be yielded from inside that
            // callback, so they go through the queue and are relayed here while the agent runs.
            // Queued notices are yielded first. The loop ends only once the queue is empty and the
            // run has completed.
            while (true)
            {
                if (queue.Reader.TryRead(out var notice))
                {
                    yield return notice;
                    continue;
                }

                if (execution.IsCompleted)
                    break;

                var noticeAvailable = queue.Reader.WaitToReadAsync(ct);
                // Either task waking the loop is enough. WhenAny does not throw, so a faulted run
                // surfaces only at the await after the loop.
                await Task.WhenAny(execution, noticeAvailable.AsTask()).ConfigureAwait(false);
            }

            // This drains any notice that was written after the last TryRead but before completion
            // was seen.
            while (queue.Reader.TryRead(out var notice))
                yield return notice;

            // Awaiting the finished run rethrows its exception or cancellation here.
            var response = await execution.ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(response.Text))
                yield return new CodeAgentTextEvent(response.Text);
            else
                yield return CodeAgentServiceEvent.Warning(
                    "The ChatClientAgent pilot completed without assistant text.",
                    "chat-client-agent-pilot.empty-response",
                    "No assistant response");
        }
        finally
        {
            // The sink is cleared before the writer is completed. A late callback then finds no
            // sink and drops its notice instead of writing to a closed channel.
            Volatile.Write(ref _serviceNoticeSink, null);
            queue?.Writer.TryComplete();
            _activeTurn = null;
            _turnLock.Release();
        }
    }

    private ValueTask EmitProjectIntelligenceNoticeAsync(
        CodeAgentServiceEvent notice,
        CancellationToken cancellationToken)
    {
        var sink = Volatile.Read(ref _serviceNoticeSink);
        // The exchange lets only the first notice of a turn through, even when calls race. With no
        // sink, the flag is left untouched.
        if (sink is null || Interlocked.Exchange(ref _projectIntelligenceNoticeReported, 1) != 0)
            return ValueTask.CompletedTask;

        return sink.WriteAsync(notice, cancellationToken);
    }

    private AITool CreateExecutableTool(ToolDefinition tool)
        => new ExecutableToolFunction(this, tool);

    private async Task<string> DispatchToolAsync(
        ToolDefinition tool,
        AIFunctionArguments arguments,
        CancellationToken ct)
    {
        // Tools may run only while a turn is active.
        var turn = _activeTurn
            ?? throw new InvalidOperationException("A pilot tool was invoked outside an active turn.");
        ct.ThrowIfCancellationRequested();

        // The counter is per instance and never resets between turns, so ids run chatclient_1,
        // chatclient_2 and so on.
        var callId = $"chatclient_{Interlocked.Increment(ref _toolCallSequence)}";
        var argsElement = JsonSerializer.SerializeToElement(arguments.ToDictionary(
            pair => pair.Key,
            pair => pair.Value));
        var argsMap = JsonSchemas.ToDictionary(argsElement);
        _session.SendEnvelope(SessionEnvelopeFactory.Create(SessionRole.Agent, new SessionToolCallStartEvent(
            callId,
            tool.Name,
            tool.TitleFactory?.Invoke(argsElement) ?? tool.Name,
            tool.Description,
            argsMap,
            null), id: callId, turnId: turn.Id, agentId: _options.AgentId));

        var isError = false;
        string result;
        try
        {
            var guardResult = ProjectIntelligenceAvailability.Enabled && SingleAgentChatHelpers.IsMutatingTool(tool, argsElement)
                ? await ProjectIntelligenceQuickWorkItemWriter.EnsureBeforeMutationAsync(_options, turn, ct)
                    .ConfigureAwait(false)
                : null;
            // A non-null guard result means the mutation was not allowed. Its text is returned as
            // an error and the tool is not executed.
            if (guardResult is null)
            {
                result = await tool.Execute(argsElement, CreateToolContext(turn, callId, ct)).ConfigureAwait(false);
                if (ProjectIntelligenceAvailability.Enabled
                    && string.Equals(tool.Name, "TodoWrite", StringComparison.OrdinalIgnoreCase))
                {
                    var writeResult = await ProjectIntelligenceQuickWorkItemWriter
                        .PersistTodoWriteAsync(_options, turn, argsElement, ct)
                        .ConfigureAwait(false);
                    if (writeResult.Error is { } error)
                    {
                        result = result + "\n\n" + error;
                        isError = true;
                    }
                    else if (writeResult.Disposition == ProjectIntelligenceWriteDisposition.Saved)
                        result += "\n\nProject Intelligence progress was saved.";
                }
            }
            else
            {
                result = guardResult;
                isError = true;
            }
        }
        catch (OperationCanceledException)
        {
            isError = true;
            result = "Tool stopped before finishing.";
        }
        catch (Exception ex)
        {
            isError = true;
            result = "Error: " + ex.Message;
            _logger.LogDebug(ex, "ChatClientAgent pilot tool {Tool} failed.", tool.Name);
        }

        _session.SendEnvelope(SessionEnvelopeFactory.Create(SessionRole.Agent, new SessionToolCallEndEvent(callId, null, result, isError),
            id: callId, turnId: turn.Id, agentId: _options.AgentId));
        // Every start event gets a matching end event before cancellation propagates to the agent.
        if (isError && ct.IsCancellationRequested)
            throw new OperationCanceledException(ct);
        return result;
    }

    private ToolCallContext CreateToolContext(CodeAgentTurn turn, string callId, CancellationToken ct)
        => new()
        {
            WorkingDirectory = _options.WorkingDirectory,
            Session = _session,
            CancellationToken = ct,
            AgentId = _options.AgentId,
            ToolCallId = callId,
            TurnId = turn.Id,
            SessionId = _options.SessionId,
            PermissionMode = turn.PermissionMode,
            SharedMemoryServerUrl = _options.DramenexServerUrl,
            SharedMemoryBearerToken = _options.DramenexServerToken,
            SharedMemoryHttpClient = _options.SharedMemoryHttpClient,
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

    private AdditionalPropertiesDictionary BuildRunProperties(CodeAgentTurn turn)
    {
        var properties = new AdditionalPropertiesDictionary();
        // The turn's Thinking value overrides the configured effort. When both are blank, no
        // reasoning_effort key is sent.
        var effort = string.IsNullOrWhiteSpace(turn.Thinking) ? _options.ReasoningEffort : turn.Thinking;
        if (!string.IsNullOrWhiteSpace(effort))
            properties["reasoning_effort"] = effort;
        if (turn.FastMode)
            properties["dramenex.fast_mode"] = true;
        return properties;
    }

    private void ReportUsage(ChatResponse response, IReadOnlyList<ChatMessage> request, ChatOptions? chatOptions)
    {
        // Usage that arrives outside a turn is dropped.
        var turn = _activeTurn;
        if (turn is null)
            return;
        try
        {
            var usage = AuxiliaryUsageAccounting.CreateEvent(
                response,
                chatOptions?.ModelId ?? turn.Model ?? _options.Model,
                request);
            usage = usage with
            {
                AgentId = _options.AgentId,
                ReasoningEffort = turn.Thinking ?? _options.ReasoningEffort,
                ProviderId = ProviderRoutingChatClient.ResolveProviderId(
                    _chatClient, usage.Model, chatOptions, _options.ProviderId),
            };
            _session.SendEnvelope(SessionEnvelopeFactory.Create(
                SessionRole.Agent,
                new SessionUsageEvent(
                    usage.Model,
                    usage.PromptTokens,
                    usage.CompletionTokens,
                    usage.TotalTokens,
                    usage.ReasoningTokens,
                    usage.CachedPromptTokens,
                    usage.HistoryMessageCount,
                    usage.HistoryEstimatedTokens,
                    usage.ProviderStatus,
                    usage.ReasoningEffort,
                    usage.IsEstimated,
                    usage.ProviderId),
                turnId: turn.Id,
                agentId: _options.AgentId));
            // Estimated usage is telemetry only; live status is updated from provider-reported usage.
            if (!usage.IsEstimated)
                _session.ReportUsage(
                    usage.Model,
                    usage.PromptTokens,
                    usage.CompletionTokens,
                    usage.TotalTokens,
                    usage.ReasoningTokens,
                    usage.CachedPromptTokens);
        }
        catch (Exception ex)
        {
            // A failure to publish usage is logged and swallowed, so the model response still
            // reaches the agent.
            _logger.LogWarning(ex, "ChatClientAgent pilot could not publish usage for model {Model}.", chatOptions?.ModelId ?? turn.Model ?? _options.Model);
        }
    }

    /// <summary>
    /// A null state counts as having no flags.
    /// </summary>
    private static bool HasAgentFlags(AgentFlagRuntimeState? state)
        => state?.BtwRequested == true || state?.LoopRequested == true || state?.GoalRequested == true
            || state?.ScheduleRequested == true || state?.CompactRequested == true
            || state?.SubagentRequested == true || state?.HandoffRequested == true;

    private sealed class UsageReportingChatClient(
        IChatClient inner,
        Action<ChatResponse, IReadOnlyList<ChatMessage>, ChatOptions?> report)
        : DelegatingChatClient(inner)
    {
        public override async Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The messages are materialised once, so the list that is sent is the same list that
            // is reported.
            var request = messages.ToArray();
            var response = await base.GetResponseAsync(request, options, cancellationToken).ConfigureAwait(false);
            report(response, request, options);
            return response;
        }
    }

    private sealed class ExecutableToolFunction(ChatClientAgentPilotMode owner, ToolDefinition tool)
        : AIFunction
    {
        public override string Name => tool.Name;

        public override string Description => tool.Description;

        /// <summary>
        /// The clone is valid independently of the document that owns the definition's schema.
        /// </summary>
        public override JsonElement JsonSchema => tool.ParametersSchema.Clone();

        protected override async ValueTask<object?> InvokeCoreAsync(
            AIFunctionArguments arguments,
            CancellationToken cancellationToken)
            => await owner.DispatchToolAsync(tool, arguments, cancellationToken).ConfigureAwait(false);
    }
}
