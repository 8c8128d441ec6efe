/*
 * Runs one model-requested tool call inside an agent workflow and reports the outcome as a
 * message. HandleAsync finds the tool by exact name, parses its arguments and classifies the call
 * as mutating, effectful or a test command. Outside project-triage sessions it may first record a
 * work item and capture a "before-edits" checkpoint. It then builds a ToolCallContext and runs the
 * tool, folding any Project Intelligence save outcome and listed artifacts into the result text.
 * Events go out before a SingleAgentToolDispatchResult is sent, and a cancelled tool ends in a
 * rethrown cancellation instead.
 */
using System.Text.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Tools;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Executes a single tool call from a <see cref="SingleAgentToolDispatchRequest"/>.
/// Runs the tool, emits start and result events, and sends a
/// <see cref="SingleAgentToolDispatchResult"/> back through the workflow context.
/// </summary>
public sealed class SingleAgentToolDispatchExecutor : Executor<SingleAgentToolDispatchRequest>
{
    private readonly ICodeAgentToolProvider _toolProvider;
    private readonly ICodeAgentSession _session;
    private readonly CodeAgentRunOptions _options;
    /// <summary>
    /// Built in the constructor from the working directory and session id, so every dispatch
    /// through this executor writes checkpoints to the same store.
    /// </summary>
    private readonly ProjectCheckpointStore _checkpoints;
    private readonly ILogger<SingleAgentToolDispatchExecutor> _logger;

    public SingleAgentToolDispatchExecutor(
        string id,
        ICodeAgentToolProvider toolProvider,
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        ILogger<SingleAgentToolDispatchExecutor> logger) : base(id)
    {
        _toolProvider = toolProvider ?? throw new ArgumentNullException(nameof(toolProvider));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Runs after the options null check on the line above, which keeps
        // options.WorkingDirectory from being read through a null reference.
        _checkpoints = new ProjectCheckpointStore(options.WorkingDirectory, options.SessionId);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Declares SingleAgentToolDispatchResult as an outgoing message type, matching the
    /// SendMessageAsync calls in HandleAsync.
    /// </summary>
    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder)
    {
        return base.ConfigureProtocol(protocolBuilder)
            .SendsMessageType(typeof(SingleAgentToolDispatchResult));
    }

    public override async ValueTask HandleAsync(
        SingleAgentToolDispatchRequest request,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        // The linked source cancels when either the workflow's token or the session's current-turn
        // token is cancelled. Reassigning cancellationToken makes every later await observe both,
        // as does the tool through ToolCallContext. The using disposes the source when the handler
        // returns.
        using var streamToken = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _session.CurrentTurnToken);
        cancellationToken = streamToken.Token;

        // Matching is ordinal and case-sensitive, and the first tool with that name wins if the
        // provider returns duplicates.
        var tool = _toolProvider.GetTools().FirstOrDefault(t =>
            string.Equals(t.Name, request.ToolName, StringComparison.Ordinal));

        // An unknown name is answered with an error result only. No start or result events are
        // emitted, and the call is reported as non-mutating and not a test command.
        if (tool is null)
        {
            var unknown = $"Unknown tool: {request.ToolName}";
            _logger.LogWarning("singleAgent dispatch unknown tool: {Tool}.", request.ToolName);
            await context.SendMessageAsync(
                new SingleAgentToolDispatchResult(
                    request.ToolCallId, request.ToolName, unknown,
                    IsError: true, Mutating: false, TestCommand: false),
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Arguments are parsed once, and the same object drives classification, the start event
        // title and the tool run.
        var args = CodeAgentRuntimeJson.ParseArgs(request.ArgumentsJson);
        var isMutating = SingleAgentChatHelpers.IsMutatingTool(tool, args);
        var hasEffect = SingleAgentChatHelpers.HasEffect(tool, args);
        var isTestCommand = SingleAgentChatHelpers.IsTestCommand(tool, args);

        // A non-null value here is an error message. It later replaces the tool run entirely, so
        // the tool never executes and the result counts as an error.
        string? intelligenceWriteError = null;
        if (ProjectIntelligenceAvailability.Enabled && hasEffect && !ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
        {
            intelligenceWriteError = await ProjectIntelligenceQuickWorkItemWriter.EnsureBeforeMutationAsync(
                    _options,
                    request.Turn,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Checkpointing only happens for mutating calls that passed the work-item step. A capture
        // failure is logged and swallowed so the edit still proceeds.
        if (isMutating && intelligenceWriteError is null && !ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
        {
            try
            {
                await _checkpoints.CaptureAsync(
                    "before-edits",
                    new CodeAgentTurn("ui", "ui checkpoint"),
                    cancellationToken,
                    agentHistory: request.HistorySnapshot?.ToArray() ?? [])
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Checkpoint capture before-edits failed.");
            }
        }

        // Silent tools skip the start event; their outcome is shown later as a single service
        // event instead of a tool start and result pair.
        if (!tool.Silent)
        {
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentToolStartEvent(
                request.ToolCallId,
                tool.Name,
                tool.TitleFactory?.Invoke(args) ?? tool.Name,
                tool.Description,
                Dramenex.CodeAgent.Tools.JsonSchemas.ToDictionary(args))), cancellationToken).ConfigureAwait(false);
        }

        var isTriagePurpose = ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose);
        CodeAgentProjectIntelligenceExecutionGrant? executionGrant = null;
        // Outside triage the grant must match the work item; inside triage it is looked up without
        // that requirement.
        if (ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(
                _options,
                grant: null,
                out var boundExec,
                out _,
                requireMatchingWorkItem: !isTriagePurpose)
            && boundExec is not null)
        {
            // In triage only a grant not tied to a work item is kept. For example, a triage
            // session whose grant carries a WorkItemId ends with executionGrant null, which also
            // nulls the decision and release recorders below.
            if (!isTriagePurpose || boundExec.WorkItemId is null)
                executionGrant = boundExec;
        }

        // The recorder delegates are gated on the grant. Markdown artifacts need a non-triage
        // session and a grant with a work item, while decisions and releases need any grant.
        var toolCtx = new ToolCallContext
        {
            WorkingDirectory = _options.WorkingDirectory,
            Session = _session,
            CancellationToken = cancellationToken,
            AgentId = _options.AgentId,
            ToolCallId = request.ToolCallId,
            TurnId = request.Turn.Id,
            SourceMessageId = request.Turn.SourceMessageId,
            SourceUserText = request.Turn.SourceUserText,
            ProjectIntelligenceReferences = request.Turn.ProjectIntelligenceReferences,
            SessionPurpose = _options.SessionPurpose,
            ProjectId = _options.ProjectId,
            SessionId = _options.SessionId,
            PermissionMode = request.Turn.PermissionMode,
            SharedMemoryServerUrl = _options.DramenexServerUrl,
            SharedMemoryBearerToken = _options.DramenexServerToken,
            SharedMemoryHttpClient = _options.SharedMemoryHttpClient,
            ProjectIntelligenceReadGrant = _options.GetProjectIntelligenceReadGrant?.Invoke(),
            ProjectIntelligenceExecutionGrant = executionGrant,
            ProjectIntelligenceLaunchPreferences = ResolveProjectIntelligenceLaunchPreferences(_options.SessionPurpose, request.Turn),
            RecordProjectIntelligenceMarkdownArtifactAsync = isTriagePurpose || executionGrant?.WorkItemId is null
                ? null
                : _options.RecordProjectIntelligenceMarkdownArtifactAsync,
            RecordProjectIntelligenceDecisionAsync = executionGrant is null ? null : _options.RecordProjectIntelligenceDecisionAsync,
            RecordProjectIntelligenceReleaseAsync = executionGrant is null ? null : _options.RecordProjectIntelligenceReleaseAsync,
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
            ExecutionEnvironmentId = _options.ExecutionEnvironmentId,
            AccountId = _options.AttachmentAccountId,
            ToolEnvironment = _options.ToolEnvironment,
        };
        // success becomes true only when tool.Execute returns. Every other path, including the
        // work-item error, leaves it false and so marks the result as an error.
        var success = false;
        var userCancelled = false;
        string resultText;

        try
        {
            if (intelligenceWriteError is not null)
            {
                resultText = intelligenceWriteError;
            }
            else
            {
                var toolResult = await tool.Execute(args, toolCtx).ConfigureAwait(false);

                resultText = toolResult;
                success = true;

                if (ProjectIntelligenceAvailability.Enabled
                    && string.Equals(tool.Name, "TodoWrite", StringComparison.OrdinalIgnoreCase))
                {
                    var saveResult = await ProjectIntelligenceQuickWorkItemWriter.PersistTodoWriteAsync(
                            _options,
                            request.Turn,
                            args,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (saveResult.Error is { } saveError)
                    {
                        resultText += "\n\n" + saveError;
                        // Flags the error through the context's sink, so isError is true even
                        // though the tool returned and success is true.
                        toolCtx.ErrorSink.IsError = true;
                    }
                    else if (saveResult.Disposition == ProjectIntelligenceWriteDisposition.Saved)
                    {
                        resultText += "\n\nProject Intelligence progress was saved.";
                        if (!string.IsNullOrWhiteSpace(saveResult.Detail))
                            resultText += "\n" + saveResult.Detail;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException, so it lands here too.
            // The cancellation is remembered and rethrown only after the result event goes out.
            userCancelled = true;
            resultText = "Tool stopped before finishing.";
        }
        catch (Exception ex)
        {
            // Other failures become result text for the model rather than propagating, and are
            // logged only at debug level.
            resultText = $"Error: {ex.Message}";
            _logger.LogDebug(ex, "singleAgent tool {Tool} failed.", tool.Name);
        }

        // Only artifacts with a file path are kept, capped at eight. With ten such artifacts, the
        // first eight are listed in the text and passed on in the events and the result message.
        var artifacts = toolCtx.Artifacts
            .Where(artifact => !string.IsNullOrWhiteSpace(artifact.FilePath))
            .Take(8)
            .ToArray();
        if (artifacts.Length > 0)
        {
            resultText += "\n\nArtifacts:\n"
                + string.Join(
                    "\n",
                    artifacts.Select(artifact => $"- {artifact.MediaType}: {artifact.FilePath}"));
        }

        var isError = userCancelled || !success || toolCtx.ErrorSink.IsError;
        _logger.LogInformation(
            "singleAgent tool call completed: tool={Tool} call={Call} success={Success} cancelled={Cancelled} resultChars={Chars}.",
            tool.Name,
            request.ToolCallId,
            success,
            userCancelled,
            resultText.Length);

        // The result event is emitted with CancellationToken.None so an
        // already-cancelled token does not drop the tool result.
        var emitToken = CancellationToken.None;

        if (tool.Silent)
        {
            // Failures show as an error event, and successful code_remember calls get a
            // memory-saved detail. Other silent tools show a detail titled by TitleFactory or the
            // tool name.
            var silentDisplay = isError
                ? CodeAgentServiceEvent.Error(
                    resultText, "tool.silent-failed", tool.Name + " failed")
                : string.Equals(tool.Name, "code_remember", StringComparison.Ordinal)
                    ? CodeAgentServiceEvent.Detail(resultText, "memory.saved", "Saved to memory")
                    : CodeAgentServiceEvent.Detail(resultText, "tool.silent-result",
                        tool.TitleFactory?.Invoke(args) ?? tool.Name);

            await context.AddEventAsync(
                new CodeAgentRuntimeEventEnvelope(silentDisplay),
                emitToken).ConfigureAwait(false);
        }
        else
        {
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentToolResultEvent(
                request.ToolCallId,
                tool.Name,
                resultText,
                isError,
                artifacts)), emitToken).ConfigureAwait(false);
        }

        // Throwing here ends the handler before the result message, so the workflow sees a
        // cancellation rather than a normal dispatch result. The exception carries the linked
        // token.
        if (userCancelled)
            throw new OperationCanceledException(cancellationToken);

        // The mutating and test-command flags computed from the arguments travel with the result,
        // alongside the text, error flag and kept artifacts.
        await context.SendMessageAsync(
            new SingleAgentToolDispatchResult(
                request.ToolCallId,
                request.ToolName,
                resultText,
                isError,
                isMutating,
                isTestCommand,
                artifacts),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns preferences only for triage sessions whose turn names a model, trimming values and
    /// defaulting blanks. For example, model " m1 " with an empty permission mode and thinking
    /// yields ("m1", the turn's account id, "ask", "auto", FastMode). Any other session purpose, or
    /// a blank model, gives null.
    /// </summary>
    internal static ProjectIntelligenceMaintenanceLaunchPreferences? ResolveProjectIntelligenceLaunchPreferences(
        string? sessionPurpose,
        CodeAgentTurn turn)
    {
        ArgumentNullException.ThrowIfNull(turn);
        if (!ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(sessionPurpose)
            || string.IsNullOrWhiteSpace(turn.Model))
            return null;
        return new ProjectIntelligenceMaintenanceLaunchPreferences(
            turn.Model.Trim(),
            turn.IntegrationAccountId,
            string.IsNullOrWhiteSpace(turn.PermissionMode) ? "ask" : turn.PermissionMode.Trim(),
            string.IsNullOrWhiteSpace(turn.Thinking) ? "auto" : turn.Thinking.Trim(),
            turn.FastMode);
    }

}
