using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;

namespace Dramenex.CodeAgent.Runtime.Middleware;

/// <summary>
/// Runs the installed message middleware of one execution context in order. Transform hooks
/// (before the provider request, on the assistant response) run in line and may patch text parts;
/// observer hooks (provider completed, committed input) go to the observer queue when there is one
/// and run in line otherwise. A failing middleware with the Block policy stops the turn.
/// </summary>
public sealed class InstalledMessageMiddlewarePipeline : IMessageMiddlewarePipeline
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, for both
    /// the guest request and its response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ExtensionExecutionContext _context;
    private readonly IMessageMiddlewareGuestInvoker _invoker;
    private readonly IMessageMiddlewareObserverQueue? _observerQueue;
    private readonly IMessageMiddlewareResultSink? _resultSink;
    private readonly Func<CancellationToken, Task<IReadOnlyList<InstalledMessageMiddleware>>>? _resolve;
    private IReadOnlyList<InstalledMessageMiddleware> _middleware;

    public InstalledMessageMiddlewarePipeline(
        ExtensionExecutionContext context,
        IReadOnlyList<InstalledMessageMiddleware> middleware,
        IMessageMiddlewareGuestInvoker invoker,
        IMessageMiddlewareObserverQueue? observerQueue = null,
        IMessageMiddlewareResultSink? resultSink = null,
        Func<CancellationToken, Task<IReadOnlyList<InstalledMessageMiddleware>>>? resolve = null)
    {
        // The observer queue, result sink and resolver may be null; without a queue every observer
        // hook runs in line.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _invoker = invoker ?? throw new ArgumentNullException(nameof(invoker));
        _observerQueue = observerQueue;
        _resultSink = resultSink;
        _resolve = resolve;
        // Sorts by Order, then by PackageId and ContributionId ordinally, so ties run in a fixed
        // order whatever order the list arrived in. A null list becomes an empty pipeline.
        _middleware = Ordered(middleware ?? []);
    }

    /// <summary>
    /// Without a resolver this keeps the list given at construction. With one, the whole list is
    /// replaced and not merged.
    /// </summary>
    public async ValueTask RefreshAsync(CancellationToken cancellationToken)
    {
        if (_resolve is not null)
            _middleware = Ordered(await _resolve(cancellationToken).ConfigureAwait(false));
    }

    public bool HasHook(MessageMiddlewareOperation operation) => _middleware.Any(item => item.Hooks.Contains(operation));

    public ValueTask<MessageMiddlewareTransformResult> BeforeProviderRequestAsync(MessageMiddlewareConversation conversation, CancellationToken cancellationToken)
        => TransformAsync(MessageMiddlewareOperation.BeforeProviderRequest, conversation, cancellationToken);

    public ValueTask<MessageMiddlewareTransformResult> TransformAssistantResponseAsync(MessageMiddlewareConversation conversation, CancellationToken cancellationToken)
        => TransformAsync(MessageMiddlewareOperation.TransformAssistantResponse, conversation, cancellationToken);

    public ValueTask<MessageMiddlewareObserverResult> ProviderCompletedAsync(MessageMiddlewareProviderCompletion completion, CancellationToken cancellationToken)
        => ObserveAsync(MessageMiddlewareOperation.ProviderCompleted, id => new(1, "provider_completed", id, Completion: completion), cancellationToken);

    public ValueTask<MessageMiddlewareObserverResult> MessageCommittedAsync(MessageMiddlewareCommittedMessage message, CancellationToken cancellationToken)
        => ObserveAsync(MessageMiddlewareOperation.CommittedInput, id => new(1, "committed_input", id, CommittedMessage: message), cancellationToken);

    private async ValueTask<MessageMiddlewareTransformResult> TransformAsync(
        MessageMiddlewareOperation operation, MessageMiddlewareConversation original, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Each middleware sees the conversation as patched by the ones before it; the result keeps
        // both the original and the final version.
        var current = original;
        var audit = new List<MessageMiddlewareAuditEntry>();
        foreach (var middleware in _middleware.Where(item => item.Hooks.Contains(operation)))
        {
            var startedAt = DateTimeOffset.UtcNow;
            var request = Request(new(1, OperationName(operation), Guid.NewGuid().ToString("N"), Conversation: current));
            try
            {
                var response = await InvokeAsync(middleware, operation, request, cancellationToken).ConfigureAwait(false);
                // Apply patches a copy of the message array, so if one patch is invalid none of
                // this middleware's patches reach current.
                var (patched, changes) = Apply(current, response.TextPatches ?? []);
                current = patched;
                audit.Add(Audit(middleware, operation, startedAt, "succeeded", null, response.AuditDescription, changes));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                var code = FailureCode(ex);
                // Block stops at the first failure. Audit entries gathered so far are not handed
                // to the sink.
                if (middleware.FailurePolicy == MessageMiddlewareFailurePolicy.Block)
                    throw new MessageMiddlewareBlockedException(middleware.PackageId, middleware.ContributionId, operation, code);
                // With any other policy the turn goes on with the conversation as it was before
                // this middleware.
                audit.Add(Audit(middleware, operation, startedAt, "failed", code, null, null));
            }
        }
        var result = new MessageMiddlewareTransformResult(original, current, audit);
        // If no middleware has this hook, the audit list is empty and nothing is recorded.
        if (_resultSink is not null && audit.Count > 0)
        {
            try { await _resultSink.RecordTransformAsync(_context, result, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { throw new MessageMiddlewareAuditPersistenceException(ex); }
        }
        return result;
    }

    private async ValueTask<MessageMiddlewareObserverResult> ObserveAsync(
        MessageMiddlewareOperation operation, Func<string, MessageMiddlewareRequest> build, CancellationToken cancellationToken)
    {
        var observations = new List<MessageMiddlewareObservation>();
        var audit = new List<MessageMiddlewareAuditEntry>();
        foreach (var middleware in _middleware.Where(item => item.Hooks.Contains(operation)))
        {
            var startedAt = DateTimeOffset.UtcNow;
            // Each middleware gets its own request id.
            var request = Request(build(Guid.NewGuid().ToString("N")));
            // With a queue the guest is not invoked here: the audit says "queued" and no
            // observation is returned. An enqueue failure is not caught and propagates.
            if (_observerQueue is not null)
            {
                await _observerQueue.EnqueueAsync(middleware, operation, request, _context, cancellationToken).ConfigureAwait(false);
                audit.Add(Audit(middleware, operation, startedAt, "queued", null, null, null));
                continue;
            }
            try
            {
                var response = await InvokeAsync(middleware, operation, request, cancellationToken).ConfigureAwait(false);
                // Observers may not change text, so returned patches count as a failure of this
                // middleware.
                if (response.TextPatches is { Count: > 0 })
                    throw new InvalidDataException("observer_returned_transform");
                if (response.Observation is { } data)
                    observations.Add(new(middleware.PackageId, middleware.ContributionId, middleware.PackageVersion, middleware.PackageDigest,
                        operation, startedAt, DateTimeOffset.UtcNow, data.Clone(), response.AuditDescription ?? ""));
                audit.Add(Audit(middleware, operation, startedAt, "succeeded", null, response.AuditDescription, []));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                audit.Add(Audit(middleware, operation, startedAt, "failed", FailureCode(ex), null, []));
            }
        }
        var result = new MessageMiddlewareObserverResult(observations, audit);
        if (_resultSink is not null && audit.Count > 0)
            await _resultSink.RecordObserversQueuedAsync(_context, result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<MessageMiddlewareResponse> InvokeAsync(
        InstalledMessageMiddleware middleware, MessageMiddlewareOperation operation, JsonElement request, CancellationToken cancellationToken)
    {
        // The prepared invocation is disposed when this method exits, on success and on failure.
        await using var prepared = await _invoker.PrepareAsync(middleware, operation, _context, cancellationToken).ConfigureAwait(false);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Max(1, …) turns a zero or negative timeout into 1 ms instead of no limit or an exception
        // from CancelAfter.
        timeout.CancelAfter(Math.Max(1, middleware.TimeoutMilliseconds));
        var raw = await _invoker.InvokeAsync(middleware, operation, request, _context, timeout.Token, prepared).ConfigureAwait(false);
        // The limit counts UTF-8 bytes of the raw JSON and is checked before deserializing. A
        // MaximumBytes of 0 or less allows 1 byte.
        if (Encoding.UTF8.GetByteCount(raw.GetRawText()) > Math.Max(1, middleware.MaximumBytes))
            throw new InvalidDataException("response_too_large");
        // A JSON null literal deserializes to null and is reported as invalid_response.
        return raw.Deserialize<MessageMiddlewareResponse>(Json) ?? throw new InvalidDataException("invalid_response");
    }

    /// <summary>
    /// Each patch replaces the text of one text part; a patch naming no such part, or a part of a
    /// host-authority message, fails the middleware run.
    /// </summary>
    private static (MessageMiddlewareConversation, IReadOnlyList<MessageMiddlewareAuditChange>) Apply(
        MessageMiddlewareConversation conversation, IReadOnlyList<MessageMiddlewareTextPatch> patches)
    {
        var changes = new List<MessageMiddlewareAuditChange>();
        var messages = conversation.Messages.ToArray();
        foreach (var patch in patches)
        {
            // Targets the first message with a matching id.
            var index = Array.FindIndex(messages, message => message.Id == patch.MessageId);
            var message = index < 0 ? null : messages[index];
            var part = message?.Parts.FirstOrDefault(item => item.Id == patch.PartId && item.Kind == "text");
            if (message is null || part is null || message.IsHostAuthority)
                throw new InvalidDataException("patch_target_invalid");
            // Patches apply in order, so a second patch on the same part sees the first one's text
            // and hashes that text as its "before".
            messages[index] = message with { Parts = message.Parts.Select(item => item == part ? item with { Text = patch.Text } : item).ToArray() };
            // The audit stores SHA-256 hashes of the old and new text, not the text itself.
            changes.Add(new(patch.MessageId, patch.PartId, Sha256(part.Text), Sha256(patch.Text)));
        }
        return (conversation with { Messages = messages }, changes);
    }

    private static MessageMiddlewareAuditEntry Audit(InstalledMessageMiddleware middleware, MessageMiddlewareOperation operation,
        DateTimeOffset startedAt, string outcome, string? failureCode, string? description, IReadOnlyList<MessageMiddlewareAuditChange>? changes)
        => new(middleware.PackageId, middleware.ContributionId, middleware.PackageVersion, middleware.PackageDigest, operation,
            startedAt, DateTimeOffset.UtcNow, outcome, failureCode, description ?? "", changes);

    /// <summary>
    /// Cancellation only gets here when the caller's token is not cancelled, so it is reported as a
    /// timeout. An InvalidDataException message is used as the failure code.
    /// </summary>
    private static string FailureCode(Exception ex) => ex switch
    {
        OperationCanceledException => "timeout",
        InvalidDataException data => data.Message,
        JsonException => "invalid_response",
        _ => "guest_failed",
    };

    private static JsonElement Request(MessageMiddlewareRequest request) => JsonSerializer.SerializeToElement(request, Json);

    /// <summary>
    /// Any operation not listed maps to committed_input.
    /// </summary>
    private static string OperationName(MessageMiddlewareOperation operation) => operation switch
    {
        MessageMiddlewareOperation.BeforeProviderRequest => "before_provider_request",
        MessageMiddlewareOperation.TransformAssistantResponse => "transform_assistant_response",
        MessageMiddlewareOperation.ProviderCompleted => "provider_completed",
        _ => "committed_input",
    };

    /// <summary>
    /// Lowercase hex, 64 characters. Null text gives null, not the hash of an empty string.
    /// </summary>
    private static string? Sha256(string? text) => text is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// ToArray fixes the order once, so hook lookups do not sort again.
    /// </summary>
    private static IReadOnlyList<InstalledMessageMiddleware> Ordered(IEnumerable<InstalledMessageMiddleware> middleware)
        => middleware.OrderBy(item => item.Order).ThenBy(item => item.PackageId, StringComparer.Ordinal)
            .ThenBy(item => item.ContributionId, StringComparer.Ordinal).ToArray();
}
