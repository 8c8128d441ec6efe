using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Moved unchanged from BundledLocalRuntime.2 (its map of session messages, queued messages, stream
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
        app.MapGet("/v3/sessions/{sessionId}/messages", (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            int? after,
            int? limit) =>
        {
            var actor = RequireRestAccountAsync(context, deviceAuth).GetAwaiter().GetResult();
            var session = cellSessionsCore.GetSessionAsync(actor.AccountId, sessionId, context.RequestAborted).GetAwaiter().GetResult();
            if (session is null)
                throw DeviceAuthException.Validation("Session was not found on this server.", "session_not_found");

            var machineIds = GetPtyMachineIds(actor.AccountId, session);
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

        app.MapPost("/v3/sessions/{sessionId}/messages", async (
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
                await using var codeCoreScopeAsync = codeCoreRuntimeObject.Enter();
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

        app.MapGet("/v3/sessions/{sessionId}/queued-messages", (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId) => RestResultHelpers.ToRouteResultAsync(
                ponyChatApiService.ExecuteQueueCommandAsync(
                    context,
                    deviceAuth,
                    sessionId,
                    processActiveExecutionApi: (target, command, ct) => ponyChatActiveExecutionCommandProcessor.ExecuteAsync(
                        sessionId,
                        target.ActorAccountId,
                        target.MachineId,
                        command,
                        GetRequestClock(context).UtcNow,
                        ct),
                    clock: context.ResolvePonyChatApiClock())));

        app.MapPost("/v3/sessions/{sessionId}/queued-messages", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId
        ) => RestResultHelpers.ToRouteResultAsync(ponyChatApiService.ExecuteQueueCommandAsync(
            context,
            deviceAuth,
            sessionId,
            processActiveExecutionApi: (target, command, ct) => ponyChatActiveExecutionCommandProcessor.ExecuteAsync(
                sessionId,
                target.ActorAccountId,
                target.MachineId,
                command,
                GetRequestClock(context).UtcNow,
                ct),
            clock: context.ResolvePonyChatApiClock())));

        app.MapMethods("/v3/sessions/{sessionId}/queued-messages/{queueId}", ["PATCH"], async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            string queueId
        ) => RestResultHelpers.ToRouteResultAsync(ponyChatApiService.ExecuteQueueCommandAsync(
            context,
            deviceAuth,
            sessionId,
            processActiveExecutionApi: (target, command, ct) => ponyChatActiveExecutionCommandProcessor.ExecuteAsync(
                sessionId,
                target.ActorAccountId,
                target.MachineId,
                command,
                GetRequestClock(context).UtcNow,
                ct),
            operationPath: "/v3/sessions/" + Uri.EscapeDataString(sessionId) + "/queued-messages/" + Uri.EscapeDataString(queueId),
            clock: context.ResolvePonyChatApiClock())));

        app.MapDelete("/v3/sessions/{sessionId}/queued-messages/{queueId}", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            string queueId,
            int? expectedVersion
        ) => RestResultHelpers.ToRouteResultAsync(ponyChatApiService.ExecuteQueueCommandAsync(
            context,
            deviceAuth,
            sessionId,
            processActiveExecutionApi: (target, command, ct) => ponyChatActiveExecutionCommandProcessor.ExecuteAsync(
                sessionId,
                target.ActorAccountId,
                target.MachineId,
                command,
                GetRequestClock(context).UtcNow,
                ct),
            queryExpectedVersion: expectedVersion,
            operationPath: "/v3/sessions/" + Uri.EscapeDataString(sessionId) + "/queued-messages/" + Uri.EscapeDataString(queueId),
            clock: context.ResolvePonyChatApiClock())));

        app.MapPost("/v3/sessions/{sessionId}/queued-messages/{queueId}/send-now", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId,
            string queueId
        ) => RestResultHelpers.ToRouteResultAsync(ponyChatApiService.ExecuteQueueCommandAsync(
            context,
            deviceAuth,
            sessionId,
            processActiveExecutionApi: (target, command, ct) => ponyChatActiveExecutionCommandProcessor.ExecuteAsync(
                sessionId,
                target.ActorAccountId,
                target.MachineId,
                command,
                GetRequestClock(context).UtcNow,
                ct),
            operationPath: "/v3/sessions/" + Uri.EscapeDataString(sessionId) + "/queued-messages/" + Uri.EscapeDataString(queueId) + "/send-now",
            clock: context.ResolvePonyChatApiClock())));

        app.MapPost("/v3/sessions/{sessionId}/queued-messages/claim-next", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId
        ) =>
        {
            var clock = GetRequestClock(context);
            await using var coordinationLease = await blockIfCoordinationStoreActive.AcquireAsync(context.RequestAborted);
            await using var process = ponyChatSessionMessageProcess.EnterProcessCommandScope(out var claimTarget);
            await using var codeCoreScopeValue = codeCoreRuntimeObject.Enter();
            claimTarget = await ResolvePonyChatApiTargetAsync(context, sessionId, deviceAuth);
            var agentBusyReason = GetCodeAgentBusyReason(claimTarget.ActorAccountId, sessionId, clock.UtcNow);
            var sessionActiveRunBusy = !string.IsNullOrWhiteSpace(agentBusyReason);
            var sessionMessageProcessBusy = ponyChatSessionMessageProcess.IsBusy(sessionId);
            var sessionTerminalActionBusy = ponyChatSessionMessageProcess.IsTerminalBusy(claimTarget.ActorAccountId, claimTarget.MachineId, sessionId);
            var storageBusy = await TryGetPonyChatStorageBusyAsync(claimTarget.ActorAccountId, claimTarget.MachineId, context.RequestAborted);
            var activeBusy = sessionActiveRunBusy || sessionMessageProcessBusy || sessionTerminalActionBusy;
            var busyReason = JsonClientOrchestrator.NormalizeNullable(agentBusyReason);
            busyReason ??= sessionMessageProcessBusy
                ? "session_message_process"
                : sessionTerminalActionBusy
                    ? "terminal_action"
                    : null;
            var busy = busyReason is not null;
            var claimed = busy ? null : store.ListQueuedMessages(claimTarget.ActorAccountId, sessionId).FirstOrDefault();
            return Results.Ok(new
            {
                claimed,
                busy,
                busyReason,
                activeBusy,
                sessionActiveRunBusy,
                sessionMessageProcessBusy,
                sessionTerminalActionBusy,
                agentBusyReason,
                storageBusy,
                storageMutationBusy = storageBusy,
            });
        });

        app.MapPost("/v3/sessions/{sessionId}/stream-deltas", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId
        ) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            await ponyChatStreamDeltaLifecycleService.ProcessAsync(
                actor,
                await InferStreamDeltaDeviceIdAsync(context, deviceAuth),
                sessionId,
                context.Request.Body,
                GetRequestHost(context),
                context.RequestAborted,
                cellRunResourceCore,
                ponyChatSessionLauncher,
                ponyChatSessionMessageProcess);
            return Results.Ok();
        });

        app.MapPost("/v3/sessions/{sessionId}/notifications", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string sessionId
        ) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            await ponyChatNotificationPublicationService.PublishShadowAsync(
                actor,
                await InferNotificationPublishingDeviceIdAsync(context, deviceAuth),
                sessionId,
                context.Request.Body,
                GetRequestHost(context),
                context.RequestAborted);
            return Results.Ok();
        });

        app.MapPost("/v3/notifications", async (
            HttpContext context,
            DeviceAuthService deviceAuth
        ) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            return await ponyChatNotificationPublicationService.PublishForAgentAsync(
                actor,
                await InferNotificationPublishingDeviceIdAsync(context, deviceAuth),
                context.Request.Body,
                GetRequestHost(context),
                context.RequestAborted);
        });

    }
}
