/*
 * Exposes the local LiteRT runtime as an LLM transport that offers three fixed model ids and needs
 * no config keys. TryCreate matches the requested model id against that list and wraps the runtime
 * given at construction in a LocalLiteRtChatClient.
 */
using System.Runtime.CompilerServices;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;

namespace Dramenex.CodeAgent.Providers;

public sealed class LocalLiteRtTransportFactory : ILlmTransportFactory
{
    public const string LocalModelId = "qwen3-0.6b";
    public const string LargerLocalModelId = "qwen3-1.7b";
    public const string Gemma4E2BModelId = "gemma-4-e2b-it";

    public LocalLiteRtTransportFactory(ILocalLiteRtRuntime runtime)
    {
        runtime_ = runtime;
        Models = Array.AsReadOnly([LocalModelId, LargerLocalModelId, Gemma4E2BModelId]);
        RequiredConfigKeys = [];
    }

    public string ImplementationId => "local-litert";
    public string DisplayName => "RT Lite";
    public IReadOnlyList<string> Models { get; }
    public IReadOnlyList<string> RequiredConfigKeys { get; }

    ILocalLiteRtRuntime runtime_;

    public bool TryCreate(
        ProviderIdentity identity,
        LlmSecretLease lease,
        IHttpClientFactory http,
        Microsoft.Extensions.Logging.ILogger logger,
        out Microsoft.Extensions.AI.IChatClient? client,
        out TypedError error)
    {
        // A null runtime is caught here, on each TryCreate call, not in the constructor.
        ArgumentNullException.ThrowIfNull(runtime_, "runtime");

        client = null;
        // A blank model id falls back to qwen3-0.6b. For example, " QWEN3-1.7B " is trimmed,
        // matches case-insensitively, and yields the listed spelling "qwen3-1.7b".
        var requestedModelId = string.IsNullOrWhiteSpace(identity.ModelId)
            ? LocalModelId
            : identity.ModelId.Trim();
        var selectedModelId = Models.FirstOrDefault(supportedModelId =>
            string.Equals(requestedModelId, supportedModelId, StringComparison.OrdinalIgnoreCase));
        // An unlisted id fails with client left null.
        if (selectedModelId is null)
        {
            error = new TypedError(
                "invalid_configuration",
                "The local LiteRT provider supports 'qwen3-0.6b', 'qwen3-1.7b', and 'gemma-4-e2b-it'.", false, null);
            return false;
        }

        client = new LocalLiteRtChatClient(runtime_, selectedModelId);
        error = null;
        return true;
    }
}
