/*
 * Runs a conversation as tool-free chat turns, keeping the whole message history inside the
 * instance so each turn sends every earlier message. A semaphore lets only one turn run at a time.
 * Each turn appends the user message, picks a concrete model and calls the chat client. If the
 * call fails and provider fallback applies, it retries on another model and account, up to four
 * times, and reports each switch as events. The reply messages are then added to the history, and
 * the turn yields any reasoning text, then the answer text or a warning.
 */
using Microsoft.Extensions.AI;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Dramenex.CodeAgent.Runtime;

public sealed class PlainChatMode : ICodeAgentMode
{
    private readonly CodeAgentRunOptions _options;
    private readonly IChatClient _chatClient;
    /// <summary>
    /// Single permit: the turn holds it for its whole enumeration, including while the consumer
    /// handles yielded events, so turns never change the shared history at the same time.
    /// </summary>
    private readonly SemaphoreSlim _turnLock = new(1, 1);
    /// <summary>
    /// Grows by the user message and all reply messages on each successful turn, and is sent whole
    /// on every call.
    /// </summary>
    private readonly List<ChatMessage> _history = [];

    public PlainChatMode(CodeAgentRunOptions options, IChatClient chatClient)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));

        // The system prompt becomes the first history entry, so it goes out with every turn.
        if (!string.IsNullOrWhiteSpace(options.SystemPrompt))
        {
            _history.Add(new ChatMessage(ChatRole.System, options.SystemPrompt));
        }
    }

    public string Name => "plain-chat";

    public async IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(
        CodeAgentTurn turn,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The permit is held until the finally block runs, which happens when enumeration
        // completes, throws or is disposed early.
        await _turnLock.WaitAsync(ct).ConfigureAwait(false);

        try
        {
            _history.Add(ImageAttachmentResolver.BuildUserMessage(turn.Text, _options.AttachmentAccountId));

            var model = ResolveModel(turn.Model);
            yield return new CodeAgentModelEvent(model);

            ChatOptions chatOptions = new()
            {
                ModelId = model,
                Tools = [],
                AdditionalProperties = BuildTurnProperties(turn)
            };

            string currentModel = model;
            // Accounts already used are kept case-insensitively so the router can skip them,
            // starting with the turn's own account if one was given.
            string? integrationAccountId = turn.IntegrationAccountId?.Trim();
            HashSet<string> triedIntegrationAccounts = new(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(integrationAccountId)) triedIntegrationAccounts.Add(integrationAccountId);
            ChatResponse? response = null;
            int fallbackAttempts = 0;

            while (true)
            {
                // The exception is stored and handled outside the catch because C# does not allow
                // yield return inside a try block that has a catch clause.
                Exception? primaryError = null;
                try
                {
                    response = await _chatClient.GetResponseAsync(_history, chatOptions, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    primaryError = ex;
                }

                if (primaryError is null) break;

                ProviderFallbackRoute? fallback = null;
                // Example: the first four failing calls may switch route, but a fifth failure is
                // always rethrown.
                if (fallbackAttempts < 4 &&
                    _options.ProviderFallbackEnabled &&
                    SingleAgentLlmExecutor.IsProviderFailoverCandidate(primaryError, ct))
                {
                    // The router may be the client itself or a layer found through GetService in a
                    // wrapped pipeline.
                    ProviderRoutingChatClient? router = _chatClient as ProviderRoutingChatClient
                        ?? _chatClient.GetService(typeof(ProviderRoutingChatClient)) as ProviderRoutingChatClient;
                    fallback = router?.SelectFallbackRoute(currentModel, integrationAccountId, triedIntegrationAccounts);
                }

                // Rethrows the original exception with its stack trace intact.
                if (fallback is null) ExceptionDispatchInfo.Throw(primaryError);

                fallbackAttempts++;
                triedIntegrationAccounts.Add(fallback.IntegrationAccountId);
                currentModel = fallback.ModelId;
                integrationAccountId = fallback.IntegrationAccountId;
                chatOptions = new ChatOptions
                {
                    ModelId = currentModel,
                    Tools = [],
                    AdditionalProperties = BuildTurnProperties(turn)
                };
                // Replaces the turn's account id set by BuildTurnProperties with the fallback
                // route's account.
                chatOptions.AdditionalProperties["dramenex.integration_account_id"] = integrationAccountId;
                yield return CodeAgentServiceEvent.Milestone($"Model changed to {currentModel} after provider error.", "model.changed", "Model changed");
                yield return new CodeAgentModelEvent(currentModel);
            }

            // The loop exits only after a call succeeds, so response is set here.
            foreach (var message in response!.Messages)
            {
                _history.Add(message);
            }

            // Text parts from all reply messages are joined with no separator, and reasoning parts
            // are collected apart from them.
            var textResponse = string.Concat(response.Messages.SelectMany(message => message.Contents.OfType<TextContent>()).Select(content => content.Text));
            var reasoningResponse = string.Concat(response.Messages.SelectMany(message => message.Contents.OfType<TextReasoningContent>()).Select(content => content.Text));
            if (!string.IsNullOrWhiteSpace(reasoningResponse))
            {
                yield return new CodeAgentReasoningEvent(reasoningResponse);
            }
            if (!string.IsNullOrWhiteSpace(textResponse))
            {
                yield return new CodeAgentTextEvent(textResponse);
            }
            else
            {
                yield return CodeAgentServiceEvent.Warning("The provider returned no text response.", "provider.empty-response", "Provider returned no response");
            }
        }
        finally
        {
            _turnLock.Release();
        }
    }

    private string ResolveModel(string? requestedModel)
    {
        var hinted = requestedModel?.Trim();
        // Example: a requested " auto " trims to "auto", so the configured model is used instead.
        // If that is also blank or "auto", the method throws.
        var resolved = string.IsNullOrWhiteSpace(hinted) || hinted == "auto" ? _options.Model.Trim() : hinted;
        if (string.IsNullOrWhiteSpace(resolved) || resolved == "auto")
            throw new InvalidOperationException("Plain chat requires a concrete provider model before dispatch.");
        return resolved;
    }

    /// <summary>
    /// Returns a new dictionary on each call, so the options built for each fallback never share
    /// properties with earlier attempts.
    /// </summary>
    private AdditionalPropertiesDictionary BuildTurnProperties(CodeAgentTurn turn)
    {
        AdditionalPropertiesDictionary properties = new()
        {
            ["dramenex.fast_mode"] = turn.FastMode
        };

        // The turn's thinking setting wins, and the configured effort is used only when the turn's
        // setting normalizes to null.
        var reasoningEffort = ReasoningEffortNormalizer.Normalize(turn.Thinking) ?? ReasoningEffortNormalizer.Normalize(_options.ReasoningEffort);
        if (reasoningEffort is not null) properties["reasoning_effort"] = reasoningEffort;

        if (!string.IsNullOrWhiteSpace(turn.Id))
            properties["dramenex.provider_turn_id"] = turn.Id;
        if (!string.IsNullOrWhiteSpace(turn.AcceptedMessageId))
            properties["dramenex.accepted_message_id"] = turn.AcceptedMessageId.Trim();
        if (!string.IsNullOrWhiteSpace(turn.IntegrationAccountId))
            properties["dramenex.integration_account_id"] = turn.IntegrationAccountId.Trim();

        return properties;
    }
}
