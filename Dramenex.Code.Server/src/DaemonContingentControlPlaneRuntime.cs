/*
 * Sends at-start cleanup proof and acknowledgement requests to a daemon and returns its typed
 * reply. Both public methods go through PostAsync, which wraps the caller's request together with
 * the route's account, machine and target ids and posts it through the router's authenticated
 * maintenance JSON call with a fixed timeout. A failed call, a missing or non-object JSON body, or
 * a body that cannot be deserialized all yield null instead of an exception, so callers must treat
 * null as "no usable answer".
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.ControlPlane;
using Microsoft.AspNetCore.WebSockets;
using ModelContextProtocol.Protocol;

namespace Dramenex.Code.Server
{
    internal sealed class ExecutionNativeAtStartCleanupDaemonClient
        : IExecutionNativeAtStartCleanupDaemonClient
    {
        /// <summary>
        /// Passed to the router on every post, so each call is given 15 seconds.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 15000;
        private const string ProofPath = "/_control/native-at-start-cleanup/proof";
        private const string AcknowledgementPath =
            "/_control/native-at-start-cleanup/acknowledgement";
        private readonly DaemonControlRouter controlRouter;

        public ExecutionNativeAtStartCleanupDaemonClient(DaemonControlRouter router)
        {
            controlRouter = router;
        }

        public Task<ExecutionNativeAtStartCleanupChallengeResponse> ObserveAsync(
            ExecutionNativeWorkRouteBinding route,
            ExecutionNativeAtStartCleanupChallengeRequest request,
            CancellationToken cancellationToken)
            => PostAsync<ExecutionNativeAtStartCleanupChallengeResponse>(
                route,
                ProofPath,
                request,
                cancellationToken);

        public Task<ExecutionNativeAtStartCleanupAcknowledgementResponse> AcknowledgeAsync(
            ExecutionNativeWorkRouteBinding route,
            ExecutionNativeAtStartCleanupAcknowledgementRequest request,
            CancellationToken cancellationToken)
            => PostAsync<ExecutionNativeAtStartCleanupAcknowledgementResponse>(
                route,
                AcknowledgementPath,
                request,
                cancellationToken);

        private async Task<TResponse> PostAsync<TResponse>(
            ExecutionNativeWorkRouteBinding route,
            string path,
            object request,
            CancellationToken cancellationToken)
            where TResponse : class
        {
            ArgumentNullException.ThrowIfNull(route);
            ArgumentNullException.ThrowIfNull(request);
            // The daemon receives the route identity next to the payload, so it can check which
            // account, machine and target the request claims to be for.
            var routeIdentity = JsonSerializer.SerializeToElement(
                new
                {
                    accountId = route.AccountId,
                    machineId = route.MachineId,
                    targetId = route.TargetId,
                    request
                },
                ControlPlaneJson.Options);
            var response = await controlRouter.PostAuthenticatedMaintenanceJsonAsync(
                route.AccountId,
                route.MachineId,
                path,
                routeIdentity,
                RequestTimeoutMilliseconds,
                cancellationToken).ConfigureAwait(false);
            // With TResponse constrained to class, default! is null here even though the signature
            // promises a non-null result.
            if (!response.Success
                || !response.Json.HasValue
                || response.Json.Value.ValueKind != JsonValueKind.Object)
            {
                return default!;
            }
            try
            {
                return JsonSerializer.Deserialize<TResponse>(
                    response.Json.Value,
                    ControlPlaneJson.Options)!;
            }
            catch (JsonException)
            {
                // Only JSON errors are turned into null; any other exception from deserialization
                // reaches the caller.
                return default!;
            }
        }
    }
}
