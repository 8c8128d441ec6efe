/*
 * Sends native process-termination proof and acknowledgement requests to the daemon for a route's
 * account and machine, and checks each reply against the original request and route. Both public
 * methods go through PostAsync, which wraps the request and the route's IDs in one JSON body and
 * posts it through the router's authenticated maintenance call. A failed forward or a body that is
 * not a JSON object becomes a null result instead of an exception.
 */
using Dramenex.Contracts.Execution;
using Dramenex.ControlPlane;
using Dramenex.Daemon;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>Owner-routed daemon client for current-machine native process-termination evidence.</summary>
internal sealed class ExecutionNativeProcessTerminationDaemonClient(DaemonControlRouter router)
    : IExecutionNativeProcessTerminationDaemonClient
{
    /// <summary>
    /// Each forwarded post is given 15,000 ms, that is 15 seconds.
    /// </summary>
    private const int RequestTimeoutMilliseconds = 15_000;
    private const string ProofPath = "/_control/native-process-termination/proof";
    private const string AcknowledgementPath = "/_control/native-process-termination/acknowledgement";

    /// <inheritdoc />
    public async Task<ExecutionNativeProcessTerminationResponse?> ObserveAsync(
        ExecutionNativeWorkRouteBinding route,
        ExecutionNativeProcessTerminationRequest request,
        CancellationToken cancellationToken)
    {
        var forwarded = await PostAsync(route, ProofPath, request, cancellationToken)
            .ConfigureAwait(false);
        // An array, string or missing body yields null here, just as a failed forward does.
        if (!forwarded.Success || forwarded.Json is not { ValueKind: JsonValueKind.Object } json)
            return null;
        var response = json.Deserialize<ExecutionNativeProcessTerminationResponse>(
            ControlPlaneJson.Options);
        // A deserialized response is returned only in the form that RequireResponse gives back for
        // this request and route.
        return response is null
            ? null
            : ExecutionNativeProcessTerminationProtocol.RequireResponse(response, request, route);
    }

    /// <inheritdoc />
    public async Task<ExecutionNativeProcessTerminationAcknowledgementResponse?> AcknowledgeAsync(
        ExecutionNativeWorkRouteBinding route,
        ExecutionNativeProcessTerminationAcknowledgementRequest request,
        CancellationToken cancellationToken)
    {
        var forwarded = await PostAsync(route, AcknowledgementPath, request, cancellationToken)
            .ConfigureAwait(false);
        // This follows the same null rules as ObserveAsync.
        if (!forwarded.Success || forwarded.Json is not { ValueKind: JsonValueKind.Object } json)
            return null;
        var response = json.Deserialize<
            ExecutionNativeProcessTerminationAcknowledgementResponse>(
            ControlPlaneJson.Options);
        return response is null
            ? null
            : ExecutionNativeProcessTerminationProtocol.RequireAcknowledgementResponse(
                response,
                request,
                route);
    }

    private Task<DaemonLoopbackApiProxy.ForwardJsonResponse> PostAsync<TRequest>(
        ExecutionNativeWorkRouteBinding route,
        string path,
        TRequest request,
        CancellationToken cancellationToken)
    {
        // The account and machine IDs go both to the router as routing arguments and into the JSON
        // body with the target ID.
        return router.PostAuthenticatedMaintenanceJsonAsync(
            route.AccountId,
            route.MachineId,
            path,
            JsonSerializer.SerializeToElement(
                new { accountId = route.AccountId, machineId = route.MachineId, targetId = route.TargetId, request },
                ControlPlaneJson.Options),
            RequestTimeoutMilliseconds,
            cancellationToken);
    }
}
