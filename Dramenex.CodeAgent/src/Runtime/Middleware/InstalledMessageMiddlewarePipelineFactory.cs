/*
 * Creates message-middleware pipelines bound to one execution context. Each pipeline starts with
 * an empty middleware list and receives a callback that looks up the installed middleware for that
 * context when the pipeline asks, passing its own cancellation token. The guest invoker and the
 * optional observer queue and result sink are shared by every pipeline this factory creates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;

namespace Dramenex.CodeAgent.Runtime.Middleware;

public sealed class InstalledMessageMiddlewarePipelineFactory : IMessageMiddlewarePipelineFactory
{
    /// <summary>
    /// Given the context and a cancellation token, returns the installed middleware to run.
    /// </summary>
    private readonly Func<ExtensionExecutionContext, CancellationToken, Task<IReadOnlyList<InstalledMessageMiddleware>>> _resolve;
    private readonly IMessageMiddlewareGuestInvoker _invoker;
    private readonly IMessageMiddlewareObserverQueue? _observerQueue;
    private readonly IMessageMiddlewareResultSink? _resultSink;

    public InstalledMessageMiddlewarePipelineFactory(
        Func<ExtensionExecutionContext, CancellationToken, Task<IReadOnlyList<InstalledMessageMiddleware>>> resolve,
        IMessageMiddlewareGuestInvoker invoker,
        IMessageMiddlewareObserverQueue? observerQueue = null,
        IMessageMiddlewareResultSink? resultSink = null)
    {
        // The resolver and invoker must not be null. The observer queue and result sink may be
        // null.
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _invoker = invoker ?? throw new ArgumentNullException(nameof(invoker));
        _observerQueue = observerQueue;
        _resultSink = resultSink;
    }

    public IMessageMiddlewarePipeline Create(ExtensionExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The closure captures the context, so each pipeline resolves middleware only for the
        // context it was created with.
        return new InstalledMessageMiddlewarePipeline(
            context,
            Array.Empty<InstalledMessageMiddleware>(),
            _invoker,
            _observerQueue,
            _resultSink,
            cancellationToken => _resolve(context, cancellationToken));
    }
}
