// Left out of the build (NotYetBuilt). The inline handlers of BundledLocalRuntime.SessionMessageRoutes whose
// paths go to the runtime's handler class LocalRouteState (BundledLocalRuntime.QueueAndNotifications), moved here
// unchanged: queued messages (list, add, patch, delete, send-now, claim-next), stream deltas and the
// session and account notifications.
namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Maps the queued-message, stream-delta and notification paths with inline handlers on the
    /// ponyChat services. Every queue route shares ExecuteQueueCommandAsync and the same
    /// active-execution callback, which reads the request clock when it runs.
    /// </summary>
    private static void MapSessionMessageRouteRepeats(WebApplication app, BundledLocalDataStore store)
    {
        // Listing uses the same command executor as the writes and passes no operationPath.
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

        // Each id is escaped on its own, so an id like "a/b" becomes "a%2Fb" and stays one path
        // segment.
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

        // expectedVersion comes from the query string and is null when absent.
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

        // The operationPath carries the "/send-now" suffix, so it differs from the PATCH and
        // DELETE paths for the same queueId.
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
            // The clock is read once, so all busy checks see the same time.
            var clock = GetRequestClock(context);
            // The coordination lease, the command scope and the core scope are entered in that
            // order and released in reverse when the handler returns.
            await using var coordinationLease = await blockIfCoordinationStoreActive.AcquireAsync(context.RequestAborted);
            await using var process = ponyChatSessionMessageProcess.EnterProcessCommandScope(out var claimTarget);
            await using var codeCoreScopeValue = codeCoreRuntimeObject.Enter();
            claimTarget = await ResolvePonyChatApiTargetAsync(context, sessionId, deviceAuth);
            var agentBusyReason = GetCodeAgentBusyReason(claimTarget.ActorAccountId, sessionId, clock.UtcNow);
            var sessionActiveRunBusy = !string.IsNullOrWhiteSpace(agentBusyReason);
            var sessionMessageProcessBusy = ponyChatSessionMessageProcess.IsBusy(sessionId);
            var sessionTerminalActionBusy = ponyChatSessionMessageProcess.IsTerminalBusy(claimTarget.ActorAccountId, claimTarget.MachineId, sessionId);
            var storageBusy = await TryGetPonyChatStorageBusyAsync(claimTarget.ActorAccountId, claimTarget.MachineId, context.RequestAborted);
            // activeBusy leaves out storageBusy.
            var activeBusy = sessionActiveRunBusy || sessionMessageProcessBusy || sessionTerminalActionBusy;
            var busyReason = JsonClientOrchestrator.NormalizeNullable(agentBusyReason);
            // Busy reason precedence: the normalized agent reason, then "session_message_process",
            // then "terminal_action". storageBusy never sets a reason, so storage alone does not
            // block a claim.
            busyReason ??= sessionMessageProcessBusy
                ? "session_message_process"
                : sessionTerminalActionBusy
                    ? "terminal_action"
                    : null;
            var busy = busyReason is not null;
            // The first queued message is only read here; nothing in this handler removes it from
            // the queue.
            var claimed = busy ? null : store.ListQueuedMessages(claimTarget.ActorAccountId, sessionId).FirstOrDefault();
            // storageBusy is reported under two names with the same value.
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
            // The account is required before the device is inferred or the body is read.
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
            // 200 with an empty body once the delta is processed.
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
            // Unlike the session route, this returns the service's own result.
            return await ponyChatNotificationPublicationService.PublishForAgentAsync(
                actor,
                await InferNotificationPublishingDeviceIdAsync(context, deviceAuth),
                context.Request.Body,
                GetRequestHost(context),
                context.RequestAborted);
        });
    }
}
