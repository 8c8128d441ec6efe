/*
 * Wraps another chat client so that every request, streaming or not, goes out with a fixed model,
 * a fixed reasoning effort and, when one is configured, an integration account id. Both request
 * paths pass the caller's options through Apply before delegating to the inner client.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

internal sealed class RoleScopedChatClient(
    IChatClient inner,
    string model,
    string reasoning,
    string integrationAccountId) : DelegatingChatClient(inner)
{
    private readonly string _model = model;
    private readonly string _reasoning = reasoning;
    private readonly string _integrationAccountId = integrationAccountId;

    public override Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default) =>
        base.GetResponseAsync(messages, Apply(options), cancellationToken);

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Options are applied once, before streaming starts, and each update is passed through
        // unchanged.
        await foreach (var update in base.GetStreamingResponseAsync(messages, Apply(options), cancellationToken).ConfigureAwait(false))
            yield return update;
    }

    private ChatOptions Apply(ChatOptions? options)
    {
        // A caller-supplied ChatOptions is changed in place rather than copied, so the caller sees
        // these values afterwards.
        options ??= new ChatOptions();
        // Overrides any model the caller chose.
        options.ModelId = _model;
        options.AdditionalProperties ??= [];
        options.AdditionalProperties["reasoning_effort"] = _reasoning;
        // A blank or whitespace-only id adds no key, and any value the caller already put under
        // that key is left as it was.
        if (!string.IsNullOrWhiteSpace(_integrationAccountId))
            options.AdditionalProperties["dramenex.integration_account_id"] = _integrationAccountId.Trim();
        return options;
    }
}
