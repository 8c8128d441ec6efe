using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Message middleware run by the server for the daemon's sessions: each pipeline asks the
/// server which hooks the session's installed middleware has and runs them there.
/// </summary>
public sealed class ServerMessageMiddlewarePipelineFactory : IMessageMiddlewarePipelineFactory
{
    private readonly InstalledMessageMiddlewareServerClient _client;

    public ServerMessageMiddlewarePipelineFactory(InstalledMessageMiddlewareServerClient client) => _client = client;

    public IMessageMiddlewarePipeline Create(ExtensionExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new Pipeline(_client, context.SessionId);
    }

    /// <summary>
    /// The session id may be null. Hooks start empty, so no hook runs until RefreshAsync has filled
    /// them.
    /// </summary>
    private sealed class Pipeline(InstalledMessageMiddlewareServerClient client, string? sessionId) : IMessageMiddlewarePipeline
    {
        private IReadOnlySet<string> _hooks = new HashSet<string>(StringComparer.Ordinal);

        public async ValueTask RefreshAsync(CancellationToken cancellationToken)
        {
            // Without a session the server has nothing to run for this context.
            _hooks = string.IsNullOrWhiteSpace(sessionId)
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(await client.GetHooksAsync(sessionId, cancellationToken).ConfigureAwait(false), StringComparer.Ordinal);
        }

        /// <summary>
        /// An operation with no bridge name never counts as having a hook.
        /// </summary>
        public bool HasHook(MessageMiddlewareOperation operation) =>
            Name(operation) is { } name && _hooks.Contains(name);

        public ValueTask<MessageMiddlewareTransformResult> BeforeProviderRequestAsync(MessageMiddlewareConversation conversation, CancellationToken cancellationToken) =>
            TransformAsync(MessageMiddlewareOperation.BeforeProviderRequest, conversation, cancellationToken);

        public ValueTask<MessageMiddlewareTransformResult> TransformAssistantResponseAsync(MessageMiddlewareConversation conversation, CancellationToken cancellationToken) =>
            TransformAsync(MessageMiddlewareOperation.TransformAssistantResponse, conversation, cancellationToken);

        /// <summary>
        /// The id cannot be null here, because hooks are only filled when refresh had a session.
        /// </summary>
        public async ValueTask<MessageMiddlewareObserverResult> ProviderCompletedAsync(MessageMiddlewareProviderCompletion completion, CancellationToken cancellationToken) =>
            !HasHook(MessageMiddlewareOperation.ProviderCompleted)
                ? Empty
                : await client.InvokeAsync<MessageMiddlewareObserverResult>(sessionId!, "completed", completion, cancellationToken).ConfigureAwait(false);

        /// <summary>The server's bridge runs no committed-input hooks.</summary>
        public ValueTask<MessageMiddlewareObserverResult> MessageCommittedAsync(MessageMiddlewareCommittedMessage message, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Empty);

        private async ValueTask<MessageMiddlewareTransformResult> TransformAsync(
            MessageMiddlewareOperation operation,
            MessageMiddlewareConversation conversation,
            CancellationToken cancellationToken)
        {
            if (!HasHook(operation))
            {
                // With no hook, the conversation passes through unchanged with no audit entries.
                return new MessageMiddlewareTransformResult(conversation, conversation, []);
            }
            var payload = await client.InvokeAsync<TransformPayload>(sessionId!, Name(operation)!, conversation, cancellationToken).ConfigureAwait(false);
            // The original conversation is kept beside the transformed one. A missing audit list
            // becomes empty.
            return new MessageMiddlewareTransformResult(conversation, payload.Transformed, payload.Audit ?? []);
        }

        /// <summary>
        /// A new empty result is built on each access.
        /// </summary>
        private static MessageMiddlewareObserverResult Empty => new([], []);

        /// <summary>
        /// These names are compared against the server's hook list and sent as the invoke
        /// operation, so both uses must agree.
        /// </summary>
        private static string? Name(MessageMiddlewareOperation operation) => operation switch
        {
            MessageMiddlewareOperation.BeforeProviderRequest => "before-provider",
            MessageMiddlewareOperation.ProviderCompleted => "completed",
            MessageMiddlewareOperation.TransformAssistantResponse => "transform-response",
            _ => null,
        };

        private sealed record TransformPayload(MessageMiddlewareConversation Transformed, IReadOnlyList<MessageMiddlewareAuditEntry>? Audit);
    }
}
