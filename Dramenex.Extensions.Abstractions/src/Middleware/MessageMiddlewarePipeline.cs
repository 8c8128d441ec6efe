using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Abstractions.Middleware;

/// <summary>The message hooks an installed middleware may run.</summary>
public enum MessageMiddlewareOperation
{
    CommittedInput,
    BeforeProviderRequest,
    ProviderCompleted,
    TransformAssistantResponse,
}

/// <summary>What the host does when a middleware run fails or times out.</summary>
public enum MessageMiddlewareFailurePolicy
{
    Continue,
    Block,
}

/// <summary>The middleware hooks that apply to one execution context.</summary>
public interface IMessageMiddlewarePipeline
{
    ValueTask RefreshAsync(CancellationToken cancellationToken);
    bool HasHook(MessageMiddlewareOperation operation);
    ValueTask<MessageMiddlewareTransformResult> BeforeProviderRequestAsync(MessageMiddlewareConversation conversation, CancellationToken cancellationToken);
    ValueTask<MessageMiddlewareTransformResult> TransformAssistantResponseAsync(MessageMiddlewareConversation conversation, CancellationToken cancellationToken);
    ValueTask<MessageMiddlewareObserverResult> ProviderCompletedAsync(MessageMiddlewareProviderCompletion completion, CancellationToken cancellationToken);
    ValueTask<MessageMiddlewareObserverResult> MessageCommittedAsync(MessageMiddlewareCommittedMessage message, CancellationToken cancellationToken);
}

/// <summary>Creates the pipeline for an execution context.</summary>
public interface IMessageMiddlewarePipelineFactory
{
    IMessageMiddlewarePipeline Create(ExtensionExecutionContext context);
}

/// <summary>Runs one installed middleware hook in its guest component.</summary>
public interface IMessageMiddlewareGuestInvoker
{
    ValueTask<IAsyncDisposable> PrepareAsync(
        InstalledMessageMiddleware contribution,
        MessageMiddlewareOperation operation,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken);

    ValueTask<JsonElement> InvokeAsync(
        InstalledMessageMiddleware contribution,
        MessageMiddlewareOperation operation,
        JsonElement request,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken,
        IAsyncDisposable? preparation = null);
}

/// <summary>Queues observer hooks to run after the caller has moved on.</summary>
public interface IMessageMiddlewareObserverQueue
{
    ValueTask EnqueueAsync(
        InstalledMessageMiddleware contribution,
        MessageMiddlewareOperation operation,
        JsonElement request,
        ExtensionExecutionContext context,
        CancellationToken cancellationToken);
}

/// <summary>Records middleware provenance (transform audit, queued observers).</summary>
public interface IMessageMiddlewareResultSink
{
    ValueTask RecordTransformAsync(ExtensionExecutionContext context, MessageMiddlewareTransformResult result, CancellationToken ct);
    ValueTask RecordObserversQueuedAsync(ExtensionExecutionContext context, MessageMiddlewareObserverResult result, CancellationToken ct);
}
