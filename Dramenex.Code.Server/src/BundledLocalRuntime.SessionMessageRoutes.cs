using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Moved unchanged from BundledLocalRuntime.AccountAndMachineRoutes (its map of session messages, queued messages, stream
    // deltas and notifications); MapRoutes calls it.
    private static void MapSessionMessageRoutes(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
        // One LocalRouteState serves every queue, stream-delta and notification route mapped
        // below.
        var routes = new LocalRouteState(homeDir, store, coordinationStore, environmentStore, controlEvents);
        // The query name "after_seq" binds to after. limit is optional. An unknown session throws
        // a validation error with "session_not_found".
        app.MapGet("/v3/sessions/{sessionId}/messages", (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            [Microsoft.AspNetCore.Mvc.FromQuery(Name = "after_seq")] int? after,
            int? limit) =>
        {
            var actor = RequireRestAccountAsync(context, deviceAuth).GetAwaiter().GetResult();
            var session = cellSessionsCore.GetSessionAsync(actor.AccountId, sessionId, context.RequestAborted).GetAwaiter().GetResult();
            if (session is null)
                throw DeviceAuthException.Validation("Session was not found on this server.", "session_not_found");

            var machineIds = GetPtyMachineIds(actor.AccountId, session);
            // Stale agent runs are expired before the transcript is built, so the transcript is
            // read after that change.
            GetRequestClock(context).ExpireStaleAgentRuns(actor.AccountId, session.Id);
            var transcript = cellSessionsCore.BuildAccountLocalSessionTranscriptAsync(
                actor.AccountId,
                session.Id,
                context.RequestAborted).GetAwaiter().GetResult();

            return Results.Ok(ApiSessionMessages(
                actor.AccountId,
                store,
                sessionId,
                transcript,
                after,
                limit));
        });

        // Workflow vNext is always on here, and code-session turns never force live routing.
        app.MapPost("/v3/sessions/{sessionId}/messages", (
            HttpContext context,
            DeviceAuthService deviceAuth,
            IMessageMiddlewarePipelineFactory messageMiddlewarePipelineFactory,
            WorkflowVNextAgentEventDispatcher agentEventDispatcher,
            string sessionId
        ) => RestResultHelpers.ToRouteResultAsync(ponyChatApiService.ExecuteMessageCommandAsync(
            context,
            deviceAuth,
            sessionId,
            workflowVNextEnabled: true,
            emitWorkflowVNextHostEvent: eventBody => PublishAgentOutputEventAsync(context, eventBody, agentEventDispatcher, "workflows-vnext"),
            processActiveExecutionApi: (target, command, ct) => ponyChatActiveExecutionCommandProcessor.ExecuteAsync(
                sessionId,
                target.ActorAccountId,
                target.MachineId,
                command,
                GetRequestClock(context).UtcNow,
                ct),
            prepareMessageTurnProductAsync: async (target, authorization, request, command, userMessageId, committed, emitWorkflowVNextHostEvent, ct) =>
            {
                // The core runtime scope is held for the whole skill activation.
                await using var codeCoreScopeAsync = codeCoreRuntimeObject.Enter();
                // The idempotency key comes from X-Dramenex-Memory-Idempotency-Key, then
                // Idempotency-Key, else "chat-request:{sessionId}:{userMessageId}", e.g.
                // "chat-request:s1:m7".
                return await ActivateConsumerSkillsForMessageAsync(
                    target.ActorAccountId,
                    target.MachineId,
                    sessionId,
                    authorization,
                    request,
                    userMessageId,
                    persistApiResponse: false,
                    mutationMode: ConsumerSkillMutationMode.PrepareProductCommand,
                    callerMachineKind: "local-runtime",
                    operationIdempotencyKey: context.Request.Headers.TryGetValue("X-Dramenex-Memory-Idempotency-Key", out var requestKey)
                        ? requestKey.ToString()
                        : context.Request.Headers.TryGetValue("Idempotency-Key", out var header)
                            ? header.ToString()
                            : "chat-request:" + sessionId + ":" + userMessageId,
                    emitWorkflowVNextHostEvent,
                    ct);
            },
            processMiddlewareApi: (ctx, ct) => ProcessMessageMiddlewareApiAsync(context, messageMiddlewarePipelineFactory, agentEventDispatcher, ctx, ct),
            processCodeSessionTurnApi: (target, turn, ct) => codeCoreRuntimeObject.ProcessTurnAsync(target, turn, forceLiveRouting: false, ct),
            clock: context.ResolvePonyChatApiClock())));

        app.MapGet("/v3/sessions/{sessionId}/queued-messages", (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
            routes.ListQueue(context, deviceAuth, sessionId));

        app.MapPost("/v3/sessions/{sessionId}/queued-messages", (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
            routes.EnqueueMessageAsync(context, deviceAuth, sessionId));

        app.MapMethods("/v3/sessions/{sessionId}/queued-messages/{queueId}", ["PATCH"], (HttpContext context, DeviceAuthService deviceAuth, string sessionId, string queueId) =>
            routes.UpdateQueuedMessageAsync(context, deviceAuth, sessionId, queueId));

        // expectedVersion is read from the query string.
        app.MapDelete("/v3/sessions/{sessionId}/queued-messages/{queueId}", (HttpContext context, DeviceAuthService deviceAuth, string sessionId, string queueId, int? expectedVersion) =>
            routes.DeleteQueuedMessageAsync(context, deviceAuth, sessionId, queueId, expectedVersion));

        app.MapPost("/v3/sessions/{sessionId}/queued-messages/{queueId}/send-now", (HttpContext context, DeviceAuthService deviceAuth, string sessionId, string queueId) =>
            routes.PromoteQueuedMessageAsync(context, deviceAuth, sessionId, queueId));

        app.MapPost("/v3/sessions/{sessionId}/queued-messages/claim-next", (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
            routes.DeliverNextQueuedMessageAsync(context, deviceAuth, sessionId));

        app.MapPost("/v3/sessions/{sessionId}/stream-deltas", (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
            routes.PublishStreamDeltaAsync(context, deviceAuth, sessionId));

        app.MapPost("/v3/sessions/{sessionId}/notifications", (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
            routes.PublishSessionNotificationAsync(context, deviceAuth, sessionId));

        app.MapPost("/v3/notifications", (HttpContext context, DeviceAuthService deviceAuth) =>
            routes.PublishAccountNotificationAsync(context, deviceAuth));

    }
}
