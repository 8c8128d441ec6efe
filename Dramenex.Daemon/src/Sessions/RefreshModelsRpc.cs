/*
 * Registers an RPC handler that, on each refreshServedModels request, resolves a provider
 * endpoint, asks it for its served models and returns them as model options. The request message
 * carries no data. ModelOption and the ack carry JSON property names, so they serialize under
 * lowercase keys.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Daemon.Rpc;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

public sealed record ModelOption(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("description")] string Description);

public static class RefreshModelsRpcRouter
{
    public const string Method = "refreshServedModels";

    public static void Install(
        RpcHandlerManager rpc,
        IHttpClientFactory httpFactory,
        Func<CancellationToken, Task<(string BaseUrl, string ApiKey)>> getFreshProviderEndpoint,
        string configuredModel,
        ILogger logger)
    {
        // Null checks run once at install time, not on each request; configuredModel is left
        // unchecked because BuildOptions skips a null or blank value.
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(httpFactory);
        ArgumentNullException.ThrowIfNull(getFreshProviderEndpoint);
        ArgumentNullException.ThrowIfNull(logger);

        rpc.RegisterHandler<RefreshModelsRpcMessage, RefreshModelsRpcAck>(
            Method,
            async (_, ct) =>
            {
                var http = httpFactory.CreateClient();
                // The endpoint delegate is awaited inside the handler, so it runs on every refresh
                // rather than once at install.
                var (base_, key) = await getFreshProviderEndpoint(ct).ConfigureAwait(false);
                var served = await ServedModels
                    .FetchAsync(http, base_, key, attempts: 3, perAttemptTimeoutSeconds: 6, logger, ct)
                    .ConfigureAwait(false);
                var options = ServedModels.BuildOptions(configuredModel, served);

                logger.LogInformation(
                    "refreshServedModels RPC: served={Served} options={Options} ok={Ok}.",
                    served.Count,
                    options.Count,
                    served.Count > 0);

                // Ok reflects only the live query: a fallback list holding just the configured
                // model still returns Ok false.
                return new RefreshModelsRpcAck(Ok: served.Count > 0, Models: options);
            });
    }
}

public sealed record RefreshModelsRpcMessage;

public sealed record RefreshModelsRpcAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("models")] IReadOnlyList<ModelOption> Models);
