/*
 * Supplies a transport factory whose chat clients answer every request with one fixed assistant
 * text and make no network calls. TryCreate ignores the identity, secret lease, HTTP factory and
 * logger, and always succeeds with a new SampleChatClient. That client gives the same text on both
 * the single-response path and the streaming path.
 */
using System.Runtime.CompilerServices;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Providers.Samples;

public sealed class TrustedNativeLlmSampleFactory : ILlmTransportFactory
{
    public string ImplementationId => "openai-compatible";

    public string DisplayName => "Trusted native C# sample";

    public IReadOnlyList<string> Models { get; } = ["sample-model"];

    /// <summary>
    /// The list is empty, so no configuration keys have to be supplied before TryCreate.
    /// </summary>
    public IReadOnlyList<string> RequiredConfigKeys { get; } = Array.Empty<string>();

    public bool TryCreate(
        ProviderIdentity identity,
        LlmSecretLease lease,
        IHttpClientFactory http,
        ILogger logger,
        out IChatClient client,
        out TypedError? error)
    {
        // Each call returns a fresh client, and error is null on this path, which is the only one.
        client = new SampleChatClient();
        error = null;
        return true;
    }

    private sealed class SampleChatClient : IChatClient
    {
        public Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // A token that is already cancelled throws before any response is built.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new ChatResponse(
                new ChatMessage(ChatRole.Assistant, "Trusted native sample response")));
        }

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new ChatResponseUpdate(
                ChatRole.Assistant,
                "Trusted native sample response");
            // The stream ends after this single update; the awaited task is already complete.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Exposes no services: every lookup returns null.
        /// </summary>
        public object? GetService(Type serviceType, object? serviceKey = null) => null;

        public void Dispose()
        {
        }
    }
}
