/*
 * Supplies extra system context before a model call by searching semantic memory with recent user
 * text. ProvideMessagesAsync builds a query from up to three recent user messages, asks
 * SemanticMemoryClient for matches, and turns the formatted hits into one system message. An empty
 * query, an empty formatted result, or any failure other than cancellation yields no messages, so
 * a memory failure does not stop the turn.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

internal sealed class SemanticMemoryContextProvider : MessageAIContextProvider
{
    private readonly SemanticMemoryClient _memory;
    private readonly ILogger _logger;

    public SemanticMemoryContextProvider(SemanticMemoryClient memory, ILogger logger)
        : base(
            null,
            null,
            null)
    {
        _memory = memory ?? throw new ArgumentNullException(nameof(memory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async ValueTask<IEnumerable<ChatMessage>> ProvideMessagesAsync(
        InvokingContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var query = BuildQuery(context.RequestMessages);
        if (string.IsNullOrWhiteSpace(query)) return [];
        try
        {
            // At most 8 hits are requested, and only those scoring at least 0.45 similarity.
            var memories = await _memory.SearchAsync(query, limit: 8, minSimilarity: 0.45, cancellationToken).ConfigureAwait(false);
            var content = SemanticMemoryClient.FormatInjection(memories);
            return string.IsNullOrWhiteSpace(content)
                ? []
                : [new ChatMessage(ChatRole.System, content)];
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's cancel request is honoured instead of being
            // logged and swallowed like other errors.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "semantic memory context provider failed.");
            return [];
        }
    }

    /// <summary>
    /// Joins the trimmed text of the last three non-blank user messages with newlines. With user
    /// texts "a", " b ", "", "c", "d", the query is "b\nc\nd".
    /// </summary>
    private static string BuildQuery(IEnumerable<ChatMessage>? messages)
    {
        if (messages == null) return string.Empty;
        return string.Join('\n', messages
            .Where(message => message.Role == ChatRole.User && !string.IsNullOrWhiteSpace(message.Text))
            .TakeLast(3)
            .Select(message => message.Text.Trim()));
    }
}
