/*
 * Scans requests sent through GetResponseAsync, GetStreamingResponseAsync and
 * GetRequestBudgetAsync for likely secrets before the inner chat client receives them. Each path
 * first copies the messages into a bounded list, then ThrowIfSensitive hands message authors,
 * properties, contents, options and tool declarations to SensitiveEgressInspector piece by piece.
 * Any reported kind, or any count or size over the fixed limits, is logged with its boundary label
 * and raised as SensitiveValueBlockedException. The scanned list is the same object that is
 * forwarded, so a lazily produced sequence is enumerated only once.
 */
using System.Text;
using Dramenex.CodeAgent.Security;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Last-resort guard for every provider request.
/// </summary>
public sealed class SecretGuardChatClient(
    IChatClient inner,
    ILogger logger) : DelegatingChatClient(inner), IChatRequestBudgetProvider
{
    private readonly ILogger log = logger;
    /// <summary>
    /// Going over MaxMessages throws at once without logging. The other limits are reported as the
    /// "inspection-budget-exceeded" kind through ThrowIfMatched, so they are logged like a match.
    /// </summary>
    private const int MaxMessages = 10_000;
    private const int MaxContents = 100_000;
    private const int MaxTextDataBytes = 4 * 1024 * 1024;
    private const int MaxBinaryDataBytes = 16 * 1024 * 1024;
    private const int MaxTools = 10_000;

    public override Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The scan and the inner call get the same list, so a one-shot enumerable is not used up
        // by the scan before it is forwarded.
        var materialized = MaterializeMessages(messages);
        this.ThrowIfSensitive(materialized, options);
        return base.GetResponseAsync(materialized, options, cancellationToken);
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        // Because this is an async iterator, materializing and scanning run when enumeration
        // begins, not when the method is called.
        var materialized = MaterializeMessages(messages);
        this.ThrowIfSensitive(materialized, options);
        await foreach (var update in base.GetStreamingResponseAsync(materialized, options, cancellationToken)
            .ConfigureAwait(false))
            yield return update;
    }

    /// <summary>
    /// Returning this for the budget interface sends budget queries made through the pipeline to
    /// the guard, so their messages are scanned before the inner provider is asked.
    /// </summary>
    public override object? GetService(Type serviceType, object? serviceKey = null)
        => serviceType == typeof(IChatRequestBudgetProvider) ? this : base.GetService(serviceType, serviceKey);

    public async ValueTask<ChatRequestBudget?> GetRequestBudgetAsync(
        IReadOnlyList<ChatMessage> messages,
        ChatOptions? options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);
        var materialized = MaterializeMessages(messages);
        this.ThrowIfSensitive(materialized, options);
        // The scan runs before the inner provider is looked up, so a blocked request throws even
        // when no budget can be measured; with no inner provider the result is null.
        if (InnerClient.GetService(typeof(IChatRequestBudgetProvider)) is not IChatRequestBudgetProvider budget)
            return null;
        return await budget.GetRequestBudgetAsync(materialized, options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Options are only checked for null and passed on here, with no scan; the result is false when
    /// the inner client offers no budget provider.
    /// </summary>
    public ValueTask<bool> CanMeasureRequestAsync(
        ChatOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        return InnerClient.GetService(typeof(IChatRequestBudgetProvider)) is IChatRequestBudgetProvider budget
            ? budget.CanMeasureRequestAsync(options, cancellationToken)
            : ValueTask.FromResult(false);
    }

    private void ThrowIfSensitive(IEnumerable<ChatMessage> messages, ChatOptions? options)
    {
        // The content count runs across all messages, so the 100,001st content throws wherever it
        // appears, e.g. in the eleventh message after ten messages of 10,000 contents each.
        var contentCount = 0;
        foreach (var message in messages)
        {
            ThrowIfMatched(SensitiveEgressInspector.FindKinds(message.AuthorName), "message:author");
            ThrowIfMatched(SensitiveEgressInspector.FindKinds(message.AdditionalProperties), "message:properties");
            foreach (var content in message.Contents)
            {
                if (++contentCount > MaxContents)
                    ThrowIfMatched(["inspection-budget-exceeded"], "message:contents");
                // Textual DataContent is decoded and scanned. Non-textual data over 16 MiB is
                // rejected. Smaller non-textual data and unlisted content types have only their
                // AdditionalProperties scanned, not their payload.
                IReadOnlyList<string> kinds = content switch
                {
                    TextContent text => SensitiveEgressInspector.FindKinds(text.Text),
                    FunctionCallContent call => SensitiveEgressInspector.FindKinds(
                        new object?[] { call.CallId, call.Name, call.Arguments, call.AdditionalProperties }),
                    FunctionResultContent result => SensitiveEgressInspector.FindKinds(
                        new object?[] { result.CallId, result.Result, result.AdditionalProperties }),
                    UriContent uri => SensitiveEgressInspector.FindKinds(
                        new object?[] { uri.Uri.ToString(), uri.MediaType, uri.AdditionalProperties }),
                    DataContent data when IsTextualMediaType(data.MediaType) => InspectTextData(data),
                    DataContent data when data.Data.Length > MaxBinaryDataBytes =>
                        ["inspection-budget-exceeded"],
                    _ => SensitiveEgressInspector.FindKinds(content.AdditionalProperties)
                };
                // The boundary label carries the role, e.g. "message:user".
                ThrowIfMatched(kinds, "message:" + message.Role.Value);
            }
        }

        // Without options, only the messages are checked.
        if (options is null) return;
        ThrowIfMatched(SensitiveEgressInspector.FindKinds(options.AdditionalProperties), "options:properties");
        ThrowIfMatched(SensitiveEgressInspector.FindKinds(options.StopSequences), "options:stop-sequences");
        ThrowIfMatched(SensitiveEgressInspector.FindKinds(options.ModelId), "options:model");
        if (options.Tools is null) return;
        // Only AIFunctionDeclaration entries are inspected below; other tool types in the list
        // pass without a scan.
        if (options.Tools.Count > MaxTools)
            ThrowIfMatched(["inspection-budget-exceeded"], "options:tools");
        foreach (var declaration in options.Tools.OfType<AIFunctionDeclaration>())
        {
            ThrowIfMatched(SensitiveEgressInspector.FindKinds(declaration.Name), "tool-schema:name");
            ThrowIfMatched(SensitiveEgressInspector.FindKinds(declaration.Description), "tool-schema:description");
            ThrowIfMatched(SensitiveEgressInspector.FindKinds(declaration.JsonSchema), "tool-schema:json");
            ThrowIfMatched(SensitiveEgressInspector.FindKinds(declaration.AdditionalProperties),
                "tool-schema:properties");
            // This entry is scanned again on its own so that a match is logged under a separate
            // boundary label.
            if (declaration.AdditionalProperties.TryGetValue("dramenex.parametersSchema", out var parametersSchema))
                ThrowIfMatched(SensitiveEgressInspector.FindKinds(parametersSchema), "tool-schema:parameters");
        }
    }

    private static IReadOnlyList<string> InspectTextData(DataContent data)
    {
        // 4 MiB is the cap for attachments that get decoded, which is a quarter of the binary cap.
        if (data.Data.Length > MaxTextDataBytes) return ["inspection-budget-exceeded"];
        try
        {
            // The decoder emits no byte order mark and throws on invalid bytes instead of
            // replacing them, so undecodable input reaches the catch rather than being scanned in
            // altered form.
            return SensitiveEgressInspector.FindKinds(new UTF8Encoding(false, true).GetString(data.Data.Span));
        }
        catch (DecoderFallbackException)
        {
            // Fail closed for a text-class attachment that we cannot inspect.
            return ["uninspectable-text-attachment"];
        }
    }

    private static IReadOnlyList<ChatMessage> MaterializeMessages(IEnumerable<ChatMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // A read-only list is returned as it is, without copying, once its count is within the
        // limit.
        if (messages is IReadOnlyList<ChatMessage> fixedList)
        {
            if (fixedList.Count > MaxMessages) throw new SensitiveValueBlockedException();
            return fixedList;
        }
        var list = new List<ChatMessage>();
        foreach (var message in messages)
        {
            // Copying stops when a 10,001st message appears, so an endless sequence is not read to
            // its end.
            if (list.Count >= MaxMessages) throw new SensitiveValueBlockedException();
            list.Add(message);
        }
        return list;
    }

    private static bool IsTextualMediaType(string? mediaType)
    {
        if (string.IsNullOrWhiteSpace(mediaType)) return false;
        // Parameters after the first ';' are dropped, so "application/JSON; charset=utf-8" becomes
        // "application/JSON" and matches case-insensitively; "application/vnd.api+json" matches
        // through the suffix test.
        var baseType = mediaType.Split(';', 2)[0].Trim();
        return baseType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/xml", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/javascript", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/x-javascript", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/yaml", StringComparison.OrdinalIgnoreCase)
            || baseType.Equals("application/x-yaml", StringComparison.OrdinalIgnoreCase)
            || baseType.EndsWith("+json", StringComparison.OrdinalIgnoreCase)
            || baseType.EndsWith("+xml", StringComparison.OrdinalIgnoreCase);
    }

    private void ThrowIfMatched(IReadOnlyList<string> kinds, string boundary)
    {
        // Any non-empty kinds list blocks the request. The log holds only the boundary and the
        // distinct kind names, never the matched value.
        if (kinds.Count == 0) return;
        this.log.LogWarning(
            "Provider request blocked by the sensitive-value guard: boundary={Boundary} kinds={Kinds}.",
            boundary,
            string.Join(',', kinds.Distinct(StringComparer.Ordinal)));
        throw new SensitiveValueBlockedException();
    }
}

/// <summary>
/// Exception thrown when a likely secret is blocked before provider delivery.
/// The message is intentionally value-free and safe for logs and the UI.
/// </summary>
public sealed class SensitiveValueBlockedException()
    : InvalidOperationException(
        "A likely secret was blocked before provider delivery. "
        + "Save it in the Dramenex vault and send only its named reference.");
