/*
 * Adapts a streamed chat exchange with an external adapter process to the IChatClient interface.
 * Both response methods build one adapter request from the messages and options, then read the
 * server's event stream. An error event throws, text deltas are kept or passed on, the latest
 * token counts are recorded, and the first done event ends the read with a mapped finish reason.
 * The non-streaming method joins all deltas into a single assistant message. The streaming method
 * yields one update per delta, then a final update that carries the finish reason and usage. The
 * server is disposed with the client only when the client created it.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>IChatClient facade over an extension LLM adapter process.</summary>
public sealed class ExtensionProxyChatClient : IChatClient
{
    private readonly ExtensionLlmServer _server;
    private readonly string _defaultModel;
    /// <summary>
    /// True only when the public constructor built the server; Dispose checks it so that a server
    /// passed in from outside is left for its owner to dispose.
    /// </summary>
    private readonly bool _ownsServer;
    private readonly ILogger _logger;

    public ExtensionProxyChatClient(AdapterProcessConfig config, string defaultModel, ILogger? logger = null)
        : this(new ExtensionLlmServer(config, logger), defaultModel, ownsServer: true, logger)
    {
    }

    internal ExtensionProxyChatClient(ExtensionLlmServer server, string defaultModel, bool ownsServer, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentException.ThrowIfNullOrEmpty(defaultModel);
        _server = server;
        _defaultModel = defaultModel;
        _ownsServer = ownsServer;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var text = new StringBuilder();
        var finish = ChatFinishReason.Stop;
        // Each count keeps the last non-null value seen, so a count reported on a later event
        // replaces an earlier one.
        long? inTok = null; long? outTok = null;
        await foreach (var ev in _server.StreamChatAsync(BuildRequest(messages, options), cancellationToken).ConfigureAwait(false))
        {
            if (ev.Error is not null) throw new InvalidOperationException("Extension LLM adapter error: " + ev.Error);
            if (ev.Delta is not null) text.Append(ev.Delta);
            if (ev.InputTokens is not null) inTok = ev.InputTokens;
            if (ev.OutputTokens is not null) outTok = ev.OutputTokens;
            if (ev.Done)
            {
                finish = MapFinish(ev.FinishReason);
                // If the stream ends without a done event, the loop exits normally and the
                // response keeps the Stop default along with whatever text arrived.
                break;
            }
        }
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, text.ToString()))
        {
            FinishReason = finish,
            Usage = BuildUsage(inTok, outTok),
        };
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        long? inTok = null; long? outTok = null;
        await foreach (var ev in _server.StreamChatAsync(BuildRequest(messages, options), cancellationToken).ConfigureAwait(false))
        {
            if (ev.Error is not null)
                throw new InvalidOperationException("Extension LLM adapter error: " + ev.Error);
            if (ev.Delta is not null)
            {
                yield return new ChatResponseUpdate
                {
                    Role = ChatRole.Assistant,
                    Contents = new List<AIContent> { new TextContent(ev.Delta) },
                };
            }
            if (ev.InputTokens is not null) inTok = ev.InputTokens;
            if (ev.OutputTokens is not null) outTok = ev.OutputTokens;
            if (ev.Done)
            {
                // Usage is sent in the final update as UsageContent; when neither count arrived,
                // that update has an empty content list.
                var usage = BuildUsage(inTok, outTok);
                yield return new ChatResponseUpdate
                {
                    Role = ChatRole.Assistant,
                    FinishReason = MapFinish(ev.FinishReason),
                    Contents = usage is null ? new List<AIContent>() : new List<AIContent> { new UsageContent(usage) },
                };
                yield break;
            }
        }
    }

    public object? GetService(Type serviceType, object? serviceKey = null)
        => serviceKey is null && serviceType is not null && serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose()
    {
        if (_ownsServer)
            _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private AdapterChatRequest BuildRequest(IEnumerable<ChatMessage> messages, ChatOptions? options)
    {
        // Only each message's text is sent, so non-text content does not reach the adapter, and a
        // null text becomes an empty string.
        var wire = messages.Select(m => new AdapterChatMessage(MapRole(m.Role), m.Text ?? string.Empty)).ToList();
        // A null, empty or whitespace model id in the options falls back to the default model
        // given at construction.
        var model = string.IsNullOrWhiteSpace(options?.ModelId) ? _defaultModel : options!.ModelId!;
        return new AdapterChatRequest(
            Model: model,
            Messages: wire,
            Temperature: options?.Temperature is { } t ? (double)t : null,
            MaxOutputTokens: options?.MaxOutputTokens);
    }

    private static UsageDetails? BuildUsage(long? inTok, long? outTok)
        => inTok is not null || outTok is not null
            ? new UsageDetails { InputTokenCount = inTok, OutputTokenCount = outTok, TotalTokenCount = (inTok ?? 0) + (outTok ?? 0) }
            : null;

    private static string MapRole(ChatRole role)
        => role == ChatRole.System ? "system"
         : role == ChatRole.Assistant ? "assistant"
         : role == ChatRole.Tool ? "tool"
         : "user";

    /// <summary>
    /// Any other reason string, including "stop", maps to Stop.
    /// </summary>
    private static ChatFinishReason MapFinish(string reason) => reason switch
    {
        "length" => ChatFinishReason.Length,
        "tool_calls" => ChatFinishReason.ToolCalls,
        _ => ChatFinishReason.Stop,
    };
}
