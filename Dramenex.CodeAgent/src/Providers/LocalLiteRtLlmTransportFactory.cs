/*
 * Defines the contracts for running a local LiteRT model: a fault exception for backend failures,
 * an engine that streams tokens for a raw prompt, and an immutable request describing one
 * conversation turn with its tools and tool-call requirements.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Llm;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using GemmaToolArguments = System.Collections.Generic.Dictionary<string, object?>;

namespace Dramenex.CodeAgent.Providers;

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch backend
/// faults.
/// </summary>
public sealed class LocalLiteRtBackendFaultException : InvalidOperationException
{
    public LocalLiteRtBackendFaultException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public interface ILocalLiteRtEngine : IDisposable
{
    IAsyncEnumerable<LocalLiteRtToken> GenerateAsync(
        string rawPrompt,
        int maxOutputTokens,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default implementation returns a faulted ValueTask instead of throwing synchronously.
    /// Engines that can count tokens exactly override it.
    /// </summary>
    public ValueTask<int> CountTokensAsync(
        string rawPrompt,
        CancellationToken cancellationToken = default) =>
        ValueTask.FromException<int>(new NotSupportedException(
            "This local model engine does not expose exact tokenizer counts."));
}

public sealed class LocalLiteRtConversationRequest
{
    public LocalLiteRtConversationRequest(
        string? systemMessage,
        IEnumerable<LocalLiteRtMessage> history,
        LocalLiteRtMessage currentMessage,
        IEnumerable<LocalLiteRtTool> tools,
        bool requireToolCall,
        string? requiredFunctionName,
        int maxOutputTokens)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(currentMessage);
        ArgumentNullException.ThrowIfNull(tools);
        // Zero or negative limits throw; systemMessage and requiredFunctionName may be null.
        if (maxOutputTokens <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxOutputTokens));
        }
        SystemMessage = systemMessage;
        // Each message is taken through Snapshot() and the sequences are materialized into
        // read-only arrays here. Later changes to the caller's collections therefore don't alter
        // the request, though tool objects are kept as given.
        History = Array.AsReadOnly(history.Select(message => message.Snapshot()).ToArray());
        CurrentMessage = currentMessage.Snapshot();
        Tools = Array.AsReadOnly(tools.ToArray());
        RequireToolCall = requireToolCall;
        RequiredFunctionName = requiredFunctionName;
        MaxOutputTokens = maxOutputTokens;
    }

    public string? SystemMessage { get; }
    public IReadOnlyList<LocalLiteRtMessage> History { get; }
    public LocalLiteRtMessage CurrentMessage { get; }
    public IReadOnlyList<LocalLiteRtTool> Tools { get; }
    public bool RequireToolCall { get; }
    public string? RequiredFunctionName { get; }
    public int MaxOutputTokens { get; }
}
