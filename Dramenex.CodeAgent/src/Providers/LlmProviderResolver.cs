/*
 * Resolves an LLM provider from an identity, a secret lease, an HTTP client factory and the host
 * context; transport factories describe their models and required config keys.
 */
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Providers;

public interface ILlmProviderResolver
{
    IDramenexLlmProvider Resolve(
        ProviderIdentity identity,
        LlmSecretLease lease,
        IHttpClientFactory http,
        ExtensionExecutionContext hostContext,
        ILogger? logger = null);
}

public interface ILlmTransportFactory
{
    string ImplementationId { get; }

    string DisplayName { get; }

    IReadOnlyList<string> Models { get; }

    IReadOnlyList<string> RequiredConfigKeys { get; }

    /// <summary>
    /// Follows the Try pattern: the returned bool tells whether the attempt worked, with the client
    /// or a typed error coming back through the out parameters.
    /// </summary>
    bool TryCreate(
        ProviderIdentity identity,
        LlmSecretLease lease,
        IHttpClientFactory http,
        ILogger logger,
        out IChatClient? client,
        out TypedError? error);
}

internal interface ILlmAccountStatusTransportFactory
{
    IDramenexLlmAccountStatusProvider CreateAccountStatusReader(
        LlmSecretLease lease,
        HttpClient http,
        string providerId);
}
