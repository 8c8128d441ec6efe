/*
 * Runs each chat call to the inner client as a provider round, calling budget.ReserveProviderRound
 * before the call and budget.RecordResponse with the resulting estimate after it. Each round
 * follows a fixed order: reserve, check for a stored fatal failure, begin the round on the HTTP
 * client factory, await the beforeProviderRequest hook, then call the inner client. Streaming
 * responses are buffered in full, with caps on update count and text size, before being replayed.
 * Size-cap failures are raised as WorkflowVNextLlmNodeException, which carries a code, a category
 * and an outcome label.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.AI;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextLlmNodeException : InvalidOperationException
{
    /// <summary>
    /// The code string is also used as the exception message.
    /// </summary>
    public WorkflowVNextLlmNodeException(
        string code,
        string category,
        bool outcomeUnknown = false,
        string? outcome = null) : base(code)
    {
        this.Code = code;
        Category = category;
        OutcomeUnknown = outcomeUnknown;
        // When outcomeUnknown is true, any given outcome is ignored; otherwise a null outcome
        // becomes "failed".
        Outcome = outcomeUnknown ? "outcome-unknown" : outcome ?? "failed";
    }

    public string Code { get; }
    public string Category { get; }
    public bool OutcomeUnknown { get; }
    public string Outcome { get; }
}

internal sealed class WorkflowVNextBudgetedChatClient : DelegatingChatClient
{
    /// <summary>
    /// Limits the total UTF-8 bytes of content text across one whole stream.
    /// </summary>
    private const int MaxBufferedResponseBytes = 64000;
    private const int MaxBufferedResponseUpdates = 4096;
    private readonly WorkflowVNextLlmBudget budget;
    private readonly WorkflowVNextAgentFatalFailure fatalFailure;
    private readonly Func<CancellationToken, Task> beforeProviderRequest;
    private readonly WorkflowVNextProviderHttpClientFactory providerHttpClients;

    public WorkflowVNextBudgetedChatClient(
        IChatClient inner,
        WorkflowVNextLlmBudget budget,
        WorkflowVNextAgentFatalFailure fatalFailure,
        Func<CancellationToken, Task> beforeProviderRequest,
        WorkflowVNextProviderHttpClientFactory providerHttpClients) : base(inner)
    {
        this.budget = budget;
        this.fatalFailure = fatalFailure;
        this.beforeProviderRequest = beforeProviderRequest;
        this.providerHttpClients = providerHttpClients;
    }

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The messages are enumerated once, so the same array is both estimated and sent.
        var request = messages.ToArray();
        var estimate = this.budget.ReserveProviderRound(request, options);
        this.fatalFailure.ThrowIfPresent();
        providerHttpClients.BeginProviderRound();
        await this.beforeProviderRequest(cancellationToken).ConfigureAwait(false);
        var response = await base.GetResponseAsync(request, options, cancellationToken)
            .ConfigureAwait(false);
        // Runs only when the inner call returns; if it throws, nothing is recorded.
        this.budget.RecordResponse(response, estimate);
        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = messages.ToArray();
        var estimate = this.budget.ReserveProviderRound(request, options);
        this.fatalFailure.ThrowIfPresent();
        providerHttpClients.BeginProviderRound();
        await this.beforeProviderRequest(cancellationToken).ConfigureAwait(false);

        // The caller receives no update until the provider finishes, and an oversized stream
        // throws before any update is yielded.
        var updates = new List<ChatResponseUpdate>();
        var generatedBytes = 0;
        await foreach (var update in base.GetStreamingResponseAsync(
                               request,
                               options,
                               cancellationToken)
                           .ConfigureAwait(false))
        {
            // The check runs before adding, so the 4097th update throws and at most 4096 are kept.
            if (updates.Count >= MaxBufferedResponseUpdates)
            {
                throw new WorkflowVNextLlmNodeException(
                    "provider_response_too_large",
                    "provider");
            }

            foreach (var content in update.Contents)
            {
                // Content is measured by its ToString text, and a null result counts as 0 bytes.
                var text = content.ToString() ?? string.Empty;
                var bytes = Encoding.UTF8.GetByteCount(text);
                // Comparing against the remaining room avoids overflow. For example, after 63990
                // bytes only 10 remain, so a 20-byte text throws.
                if (bytes > MaxBufferedResponseBytes - generatedBytes)
                {
                    throw new WorkflowVNextLlmNodeException(
                        "provider_response_too_large",
                        "provider");
                }

                generatedBytes += bytes;
            }

            updates.Add(update);
        }

        var response = updates.ToChatResponse();
        // The merged response is recorded before replay, so the round is recorded even if the
        // caller stops reading early.
        this.budget.RecordResponse(response, estimate);
        foreach (var update in updates)
        {
            yield return update;
        }
    }
}
