using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Adds the session's current Project Intelligence context as one system message before each
/// model call; an availability notice goes to the service-notice sink.
/// </summary>
internal sealed class ProjectIntelligenceMessageAIContextProvider : MessageAIContextProvider
{
    private readonly CodeAgentRunOptions _options;
    private readonly ILogger _logger;
    private readonly Func<CodeAgentServiceEvent, CancellationToken, ValueTask>? _emitServiceNotice;

    public ProjectIntelligenceMessageAIContextProvider(
        CodeAgentRunOptions options,
        ILogger logger,
        Func<CodeAgentServiceEvent, CancellationToken, ValueTask>? emitServiceNotice = null)
        : base(
            null,
            null,
            null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _emitServiceNotice = emitServiceNotice;
    }

    protected override async ValueTask<IEnumerable<ChatMessage>> ProvideMessagesAsync(
        InvokingContext context,
        CancellationToken cancellationToken = default)
    {
        // A disabled session makes no server read and adds no message to the model call.
        if (!ProjectIntelligenceSessionGrantAccess.IsEnabled(_options))
            return [];
        var result = await ProjectIntelligenceSessionContextProvider.LoadAsync(_options, _logger, cancellationToken).ConfigureAwait(false);
        // The notice is emitted even when a prompt context is also returned. Without a sink it is
        // dropped, and the context message is still added.
        if (!string.IsNullOrWhiteSpace(result.AvailabilityNotice) && _emitServiceNotice is { } sink)
            await sink(CodeAgentServiceEvent.Detail(result.AvailabilityNotice, "project-intelligence.context", "Project Intelligence context"), cancellationToken).ConfigureAwait(false);
        // A blank context adds no message at all, rather than an empty system message.
        return string.IsNullOrWhiteSpace(result.PromptContext) ? [] : [new ChatMessage(ChatRole.System, result.PromptContext)];
    }
}
