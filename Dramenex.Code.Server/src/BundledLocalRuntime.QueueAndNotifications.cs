/*
 * Serves the HTTP endpoints for a session's queue of pending messages, for live stream and
 * notification fan-out, and for reading or patching projects and listing their materializations.
 * Every handler starts with AuthorizeWithClaims for one scope and returns its error result
 * unchanged. It then works through the shared store, keyed by the caller's account id. Queue
 * changes are limited to "client" principals, while taking the next queued message is limited to
 * "machine" principals. After a successful queue change, handlers publish "sync.update" events
 * through controlEvents so connected devices refetch. Notification handlers use account presence
 * to pick target devices and send wake pushes to the targeted devices that are offline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Code.Server.Push;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class LocalRouteState
    {
        /// <summary>
        /// Needs only the read scope and works for any principal kind. A null result from the store
        /// is treated as a deleted session and returns 410 rather than 404, so callers can tell
        /// "session gone" from "queue empty".
        /// </summary>
        internal IResult ListQueue(HttpContext http, DeviceAuthService auth, string sessionId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:read");
            if (err is not null) return err;
            // The null-forgiving operator on claims is valid because a null err means
            // authorization produced claims.
            var queued = store.ListQueuedMessages(claims!.AccountId, sessionId);
            if (queued is not null) return Results.Json(new { messages = queued }, BundledLocalRuntime.JsonOptions);
            return Results.Json(new { error = "session_gone", sessionId }, statusCode: StatusCodes.Status410Gone);
        }

        /// <summary>
        /// Adds a message to a session's queue on behalf of a client device. The checks run in
        /// order: scope, principal kind, non-blank content, then local id. Only after all of them
        /// pass is the store touched and an event published.
        /// </summary>
        internal async Task<IResult> EnqueueMessageAsync(HttpContext http, DeviceAuthService auth, string sessionId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            if (!string.Equals(claims!.PrincipalKind, "client", StringComparison.Ordinal))
                return Results.Json(new { error = "client_required" }, statusCode: StatusCodes.Status403Forbidden);
            var req = await http.Request.ReadFromJsonAsync<BundledLocalRuntime.QueueSessionMessageBody>(BundledLocalRuntime.JsonOptions);
            if (string.IsNullOrWhiteSpace(req?.Content))
                return Results.Json(new { error = "content_required" }, statusCode: StatusCodes.Status400BadRequest);
            // Passes null as the third argument and checks the client-supplied LocalId against the
            // principal kind and machine id. Ids refused by this check are rejected with 403
            // before anything is stored.
            if (!BundledLocalRuntime.IsSessionMessageLocalIdAllowed(claims.PrincipalKind, claims.MachineId, null, req.LocalId))
                return Results.Json(new { error = "reserved_local_id" }, statusCode: StatusCodes.Status403Forbidden);
            // Only "not_found" and "read_only" are handled as failures here. Every other status
            // falls through as success, publishes the event and returns result.Message.
            var result = store.EnqueueMessage(claims.AccountId, sessionId, req.LocalId, req.Content);
            if (result.Status == "not_found") return Results.Json(new { error = "session_gone", sessionId }, statusCode: StatusCodes.Status410Gone);
            if (result.Status == "read_only") return Results.Json(new { error = "session_read_only" }, statusCode: StatusCodes.Status403Forbidden);
            // The event carries only the kind "message-queue" and the session id, not the message.
            // Listeners must refetch the queue, for example through ListQueue.
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "message-queue", id = sessionId } });
            return Results.Json(new { queuedMessage = result.Message }, BundledLocalRuntime.JsonOptions);
        }

        /// <summary>
        /// Edits the content and, optionally, the position of one queued message, using the version
        /// sent by the client as an optimistic concurrency check.
        /// </summary>
        internal async Task<IResult> UpdateQueuedMessageAsync(HttpContext http, DeviceAuthService auth, string sessionId, string queueId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            if (!string.Equals(claims!.PrincipalKind, "client", StringComparison.Ordinal))
                return Results.Json(new { error = "client_required" }, statusCode: StatusCodes.Status403Forbidden);
            var req = await http.Request.ReadFromJsonAsync<BundledLocalRuntime.UpdateQueuedSessionMessageBody>(BundledLocalRuntime.JsonOptions);
            if (string.IsNullOrWhiteSpace(req?.Content))
                return Results.Json(new { error = "content_required" }, statusCode: StatusCodes.Status400BadRequest);
            // A body without Version is sent to the store as -1. A "version_conflict" status
            // becomes 409 carrying the store's message. Any status other than "ok" becomes 404, so
            // both an unknown queue id and an unknown session give the same answer.
            var result = store.UpdateQueuedMessage(claims.AccountId, sessionId, queueId, req.Content, req.Position, req.Version ?? -1);
            if (result.Status == "version_conflict") return Results.Json(new { error = "version_conflict", message = result.Message }, statusCode: StatusCodes.Status409Conflict);
            if (result.Status != "ok") return Results.Json(new { error = "queued_message_not_found" }, statusCode: StatusCodes.Status404NotFound);
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "message-queue", id = sessionId } });
            return Results.Json(new { queuedMessage = result.Message }, BundledLocalRuntime.JsonOptions);
        }

        /// <summary>
        /// Works like UpdateQueuedMessageAsync but reads no body. The version arrives as a method
        /// argument, and a missing one is sent as -1 in the same way.
        /// </summary>
        internal async Task<IResult> DeleteQueuedMessageAsync(HttpContext http, DeviceAuthService auth, string sessionId, string queueId, int? version)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            if (!string.Equals(claims!.PrincipalKind, "client", StringComparison.Ordinal))
                return Results.Json(new { error = "client_required" }, statusCode: StatusCodes.Status403Forbidden);
            var result = store.DeleteQueuedMessage(claims.AccountId, sessionId, queueId, version ?? -1);
            if (result.Status == "version_conflict") return Results.Json(new { error = "version_conflict", message = result.Message }, statusCode: StatusCodes.Status409Conflict);
            if (result.Status != "ok") return Results.Json(new { error = "queued_message_not_found" }, statusCode: StatusCodes.Status404NotFound);
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "message-queue", id = sessionId } });
            // Success returns only { ok = true }. The removed message is not echoed back.
            return Results.Json(new { ok = true }, BundledLocalRuntime.JsonOptions);
        }

        /// <summary>
        /// Lets a client pull one specific queued message out of the queue ahead of the rest by
        /// calling ClaimQueuedMessage with its queueId. The same store call with a null id is what
        /// DeliverNextQueuedMessageAsync uses to take the next message.
        /// </summary>
        internal async Task<IResult> PromoteQueuedMessageAsync(HttpContext http, DeviceAuthService auth, string sessionId, string queueId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            if (!string.Equals(claims!.PrincipalKind, "client", StringComparison.Ordinal))
                return Results.Json(new { error = "client_required" }, statusCode: StatusCodes.Status403Forbidden);
            var result = store.ClaimQueuedMessage(claims.AccountId, sessionId, queueId);
            // A result marked "ok" but without a Message is also answered with 404. This guard is
            // what makes the Message dereferences in the response below valid.
            if (result.Status != "ok" || result.Message is null)
                return Results.Json(new { error = "queued_message_not_found" }, statusCode: StatusCodes.Status404NotFound);
            // Two events go out in this order: "new-message" because the session gained a message,
            // then "message-queue" because the queue shrank.
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-message", id = sessionId } });
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "message-queue", id = sessionId } });
            // The machine named by the session's launch witness is told separately with
            // "session.changed". A missing witness or an empty MachineId skips this step, and the
            // request still succeeds.
            var witness = coordinationStore.FindLaunchWitness(claims.AccountId, sessionId);
            if (witness is not null && !string.IsNullOrEmpty(witness.MachineId))
                await controlEvents.PublishMachineAsync(claims.AccountId, witness.MachineId, "session.changed", new { sessionId, reason = "queued-message-promoted" }, http.RequestAborted);
            // The response holds the claimed queue entry plus a small projection of the created
            // message (id, seq, localId, timestamps) instead of the full message object.
            return Results.Json(new
            {
                queuedMessage = result.QueuedMessage,
                message = new { id = result.Message.Id, seq = result.Message.Seq, localId = result.Message.LocalId, createdAt = result.Message.CreatedAt, updatedAt = result.Message.UpdatedAt }
            }, BundledLocalRuntime.JsonOptions);
        }

        /// <summary>
        /// Called by a machine to take the next queued message for a session. A null queueId lets
        /// the store choose which one.
        /// </summary>
        internal async Task<IResult> DeliverNextQueuedMessageAsync(HttpContext http, DeviceAuthService auth, string sessionId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            if (!string.Equals(claims!.PrincipalKind, "machine", StringComparison.Ordinal))
                return Results.Json(new { error = "machine_required" }, statusCode: StatusCodes.Status403Forbidden);
            var result = store.ClaimQueuedMessage(claims.AccountId, sessionId, null);
            // "not_found" gives 410 and "empty" gives delivered = false with status 200, so a
            // machine polling an idle queue does not get an error. Any other status counts as
            // delivered.
            if (result.Status == "not_found") return Results.Json(new { error = "session_gone", sessionId }, statusCode: StatusCodes.Status410Gone);
            if (result.Status == "empty") return Results.Json(new { delivered = false }, BundledLocalRuntime.JsonOptions);
            // These are the same two events as in PromoteQueuedMessageAsync. No "session.changed"
            // is sent here because the caller is the machine.
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-message", id = sessionId } });
            await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "message-queue", id = sessionId } });
            return Results.Json(new { delivered = true }, BundledLocalRuntime.JsonOptions);
        }

        /// <summary>
        /// Relays a chunk of streamed session output to the account's listeners without storing it.
        /// Beyond the scope, there is no principal-kind check.
        /// </summary>
        internal async Task<IResult> PublishStreamDeltaAsync(HttpContext http, DeviceAuthService auth, string sessionId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            var body = await http.Request.ReadFromJsonAsync<BundledLocalRuntime.StreamDeltaBody>(BundledLocalRuntime.JsonOptions);
            if (string.IsNullOrWhiteSpace(body?.C))
                return Results.Json(new { error = "c_required" }, statusCode: StatusCodes.Status400BadRequest);
            // Only existence is checked. The session is not loaded, and its read-only state is not
            // looked at here.
            if (!store.SessionExists(claims!.AccountId, sessionId))
                return Results.Json(new { error = "not_found" }, statusCode: StatusCodes.Status404NotFound);
            // When the body has no T, ts falls back to the current time in Unix milliseconds, for
            // example 1700000000000. A client-supplied T is used as is.
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                t = "stream",
                id = sessionId,
                c = body.C,
                ts = body.T ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, BundledLocalRuntime.JsonOptions);
            // The publish task is discarded rather than awaited, so the response does not wait on
            // delivery. A null device set is passed here, while the notification handlers below
            // pass a chosen set.
            _ = controlEvents.PublishSerializedAsync(claims.AccountId, payload, null);
            return Results.Ok();
        }

        /// <summary>
        /// Sends a session notification to chosen devices, then a live push, then wake pushes to
        /// offline devices. The live push is awaited and also receives the request's abort token.
        /// </summary>
        internal async Task<IResult> PublishSessionNotificationAsync(HttpContext http, DeviceAuthService auth, string sessionId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            var body = await http.Request.ReadFromJsonAsync<BundledLocalRuntime.SessionNotificationBody>(BundledLocalRuntime.JsonOptions);
            if (string.IsNullOrWhiteSpace(body?.C))
                return Results.Json(new { error = "c_required" }, statusCode: StatusCodes.Status400BadRequest);
            if (!store.SessionExists(claims!.AccountId, sessionId))
                return Results.Json(new { error = "not_found" }, statusCode: StatusCodes.Status404NotFound);
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                t = "notification",
                id = sessionId,
                c = body.C,
                ts = body.T ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, BundledLocalRuntime.JsonOptions);
            var presence = BundledLocalRuntime.AccountPresence(claims.AccountId);
            // Passing null means the default delivery target is taken from presence alone.
            // PublishAccountNotificationAsync instead passes body.DeliveryTarget.
            var target = BundledLocalRuntime.ResolveDeliveryTarget(presence, null);
            var targetSet = BundledLocalRuntime.ChooseTargetDevices(presence, target);
            _ = controlEvents.PublishSerializedAsync(claims.AccountId, payload, targetSet);
            await BundledLocalRuntime.SendSessionLivePushAsync(http.RequestServices, auth, claims.AccountId, sessionId, body.LiveState, presence, targetSet, http.RequestAborted).ConfigureAwait(false);

            // Push-notify offline devices so they wake and catch up on
            // the new activity even when the app isn't connected. Only fires
            // when a push sender is configured and there are targeted offline
            // devices — otherwise this is a no-op.
            var pushSender = http.RequestServices.GetService(typeof(Dramenex.Code.Server.Push.IPushSender)) as Dramenex.Code.Server.Push.IPushSender;
            if (pushSender is not null && pushSender.IsConfigured)
            {
                // Built from the same presence snapshot used to choose targetSet. For example,
                // with A online and B offline and both targeted, only B is sent the wake message.
                var onlineIds = presence.Where(p => p.Value.Online).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
                var targets = await auth.ListPushTargetsAsync(claims.AccountId, targetSet, http.RequestAborted);
                var wakeMessage = new Dramenex.Code.Server.Push.PushMessage(
                    CollapseId: "dramenex-session-wake",
                    DeepLink: $"glixocode:///sessions/{Uri.EscapeDataString(sessionId)}",
                    Title: "Dramenex Code",
                    Data: new Dictionary<string, string> { ["type"] = "wake" });
                foreach (var pushTarget in targets)
                {
                    if (onlineIds.Contains(pushTarget.DeviceId)) continue;
                    // The task returned by SendAsync is neither awaited nor observed, so the loop
                    // does not wait for one send before starting the next, and the response does
                    // not wait for them either.
                    pushSender.SendAsync(pushTarget, wakeMessage, http.RequestAborted);
                }
            }
            return Results.Ok();
        }

        /// <summary>
        /// Sends a notification that belongs to the account rather than to a session. It uses the
        /// fixed id "account", adds the K field to the payload, and lets the caller choose the
        /// delivery target.
        /// </summary>
        internal async Task<IResult> PublishAccountNotificationAsync(HttpContext http, DeviceAuthService auth)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "sessions:write");
            if (err is not null) return err;
            var body = await http.Request.ReadFromJsonAsync<BundledLocalRuntime.AccountNotificationBody>(BundledLocalRuntime.JsonOptions);
            if (string.IsNullOrWhiteSpace(body?.C))
                return Results.Json(new { error = "c_required" }, statusCode: StatusCodes.Status400BadRequest);
            // The payload keeps the same t = "notification" shape as session notifications, so
            // listeners can handle both. Only id and the extra k tell them apart.
            var payload = System.Text.Json.JsonSerializer.Serialize(new
            {
                t = "notification",
                id = "account",
                c = body.C,
                k = body.K,
                ts = body.T ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, BundledLocalRuntime.JsonOptions);
            var presence = BundledLocalRuntime.AccountPresence(claims!.AccountId);
            // body.DeliveryTarget is the caller's choice and is resolved against presence. Unlike
            // the session variant, no live push follows.
            var target = BundledLocalRuntime.ResolveDeliveryTarget(presence, body.DeliveryTarget);
            var targetSet = BundledLocalRuntime.ChooseTargetDevices(presence, target);
            _ = controlEvents.PublishSerializedAsync(claims.AccountId, payload, targetSet);

            var pushSender = http.RequestServices.GetService(typeof(Dramenex.Code.Server.Push.IPushSender)) as Dramenex.Code.Server.Push.IPushSender;
            if (pushSender is not null && pushSender.IsConfigured)
            {
                var onlineIds = presence.Where(p => p.Value.Online).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
                var targets = await auth.ListPushTargetsAsync(claims.AccountId, targetSet, http.RequestAborted);
                // This uses a different collapse id from the session wake,
                // "dramenex-account-wake". Its deep link points at the app root instead of a
                // session.
                var wakeMessage = new Dramenex.Code.Server.Push.PushMessage(
                    CollapseId: "dramenex-account-wake",
                    DeepLink: "glixocode:///",
                    Title: "Dramenex Code",
                    Data: new Dictionary<string, string> { ["type"] = "wake" });
                foreach (var pushTarget in targets)
                {
                    if (onlineIds.Contains(pushTarget.DeviceId)) continue;
                    pushSender.SendAsync(pushTarget, wakeMessage, http.RequestAborted);
                }
            }
            return Results.Ok();
        }

        internal IResult GetProject(HttpContext http, DeviceAuthService auth, string projectId)
        {
            // The project endpoints require the "code:session" scope instead of the session read
            // or write scopes used above.
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (err is not null) return err;
            var project = store.GetProject(claims!.AccountId, projectId);
            if (project is not null) return Results.Json(project, BundledLocalRuntime.JsonOptions);
            return Results.Json(new { error = "project_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        /// <summary>
        /// The body is bound by the framework and handed to the store unchanged. A null return from
        /// the store means the project does not exist for this account.
        /// </summary>
        internal IResult PatchProject(HttpContext http, DeviceAuthService auth, string projectId, BundledLocalDataStore.PatchProjectInput body)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (err is not null) return err;
            try
            {
                var project = store.PatchProject(claims!.AccountId, projectId, body);
                return project is null
                    ? Results.Json(new { error = "project_not_found" }, statusCode: StatusCodes.Status404NotFound)
                    : Results.Json(project, BundledLocalRuntime.JsonOptions);
            }
            catch (ArgumentException error)
            {
                // The store reports invalid patch input by throwing ArgumentException. Its message
                // goes back as the error text with 400. Other exception types are not caught here.
                return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status400BadRequest);
            }
        }

        internal IResult ListMaterializations(HttpContext http, DeviceAuthService auth, string projectId)
        {
            var (err, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (err is not null) return err;
            // The existence check comes first so that an unknown project gives 404 instead of an
            // empty materializations list.
            if (!store.ProjectExists(claims!.AccountId, projectId))
                return Results.Json(new { error = "project_not_found" }, statusCode: StatusCodes.Status404NotFound);
            return Results.Json(new { materializations = store.ListMaterializations(claims.AccountId, projectId) }, BundledLocalRuntime.JsonOptions);
        }
    }

}
