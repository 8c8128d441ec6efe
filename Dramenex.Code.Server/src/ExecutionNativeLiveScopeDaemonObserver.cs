/*
 * Implements the live-scope observer by passing each observation request, with its route binding
 * and cancellation token, unchanged to a daemon client.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal sealed class ExecutionNativeLiveScopeDaemonObserver : IExecutionNativeLiveScopeObserver
{
    private ExecutionNativeLiveScopeDaemonClient _client;

    public ExecutionNativeLiveScopeDaemonObserver(ExecutionNativeLiveScopeDaemonClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Returns the client's task directly without awaiting it, so its result, exceptions and
    /// cancellation come straight from the client.
    /// </summary>
    public Task<ExecutionNativeLiveScopeResponse> ObserveAsync(
        ExecutionNativeWorkRouteBinding route,
        ExecutionNativeLiveScopeRequest request,
        CancellationToken cancellationToken
    ) => _client.ObserveAsync(route, request, cancellationToken);
}
