/*
 * Contracts for a local LiteRT runtime that opens an engine by model id and context token limit,
 * plus a conversation engine that counts request tokens and streams generated updates.
 */
namespace Dramenex.CodeAgent.Providers;

public interface ILocalLiteRtRuntime
{
    Task<ILocalLiteRtEngine> OpenAsync(
        string modelId,
        int contextTokenLimit,
        CancellationToken cancellationToken = default);
}

public interface ILocalLiteRtStructuredConversationEngine
{
    ValueTask<int> CountRequestTokensAsync(
        LocalLiteRtConversationRequest request,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LocalLiteRtConversationUpdate> GenerateRequestAsync(
        LocalLiteRtConversationRequest request,
        CancellationToken cancellationToken = default);
}

public enum LocalLiteRtMessageRole
{
    User = 0,
    Assistant = 1,
    Tool = 2,
}
