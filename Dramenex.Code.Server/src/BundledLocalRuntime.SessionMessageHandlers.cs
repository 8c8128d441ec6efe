namespace Dramenex.Code.Server;

using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Code.Server.Push;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.Roaming;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

// ListSessionMessages and PostSessionMessagesAsync, moved unchanged from BundledLocalRuntime.SessionHandlers so that the
// session handlers there build without the message list and append (mapped by .SessionMessageRoutes).
internal static partial class BundledLocalRuntime {
 private sealed partial class EndpointHandlers {
  internal IResult ListSessionMessages(HttpContext http, DeviceAuthService auth, string sessionId, int? after_seq, int? limit) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:read" });
   if (blocked != null) {
    return blocked;
   }
   if (!store.SessionExists(claims.AccountId, sessionId)) {
    // A missing session answers 410 with code session_gone rather than 404.
    return Results.Json(new { error = "Session gone", code = "session_gone", sessionId }, statusCode: 410);
   }
   // A negative after_seq is treated as 0. The limit defaults to 100 and is clamped to 1..500, so
   // 0 becomes 1 and 1000 becomes 500.
   var page = store.ListMessages(claims.AccountId, sessionId, Math.Max(0, after_seq ?? 0), Math.Clamp(limit ?? 100, 1, 500));
   return Results.Json(page, JsonOptions);
  }

  /// <summary>
  /// Order matters here: authorize, validate local ids and workflow lineage, append, run commit
  /// hooks, then notify. A rejection before the append stores nothing.
  /// </summary>
  internal async Task<IResult> PostSessionMessagesAsync(HttpContext http, DeviceAuthService auth, IMessageMiddlewarePipelineFactory middlewarePipelines, WorkflowVNextAgentEventDispatcher agentEventDispatcher, string sessionId) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var body = await http.Request.ReadFromJsonAsync<PostSessionMessagesBody>(JsonOptions);
   if (body?.Messages == null || body.Messages.Count == 0) {
    return Results.Json(new { error = "messages_required" }, statusCode: 400);
   }
   var launchWitness = coordinationStore.FindLaunchWitness(claims.AccountId, sessionId);
   var sessionMachineId = launchWitness?.MachineId;
   // Without a launch witness, the session's machine is resolved from the posted local ids. The
   // authorization and wake checks below both depend on it.
   if (launchWitness is null) {
    sessionMachineId = await WorkbenchInitialMessageAdmission.ResolveMachineIdAsync(
     claims,
     sessionId,
     body.Messages.Select(message => message.LocalId).ToArray(),
     store,
     http.RequestServices.GetRequiredService<IDbContextFactory<CellDbContext>>(),
     http.RequestAborted).ConfigureAwait(false);
   }
   // One disallowed local id rejects the whole batch with 403 before anything is stored.
   if (body.Messages.Any(message => !IsSessionMessageLocalIdAllowed(claims.PrincipalKind, claims.MachineId, sessionMachineId, message.LocalId))) {
    return Results.Json(new { error = "reserved_local_id" }, statusCode: 403);
   }
   // The prefix match ignores case, but the check below compares ordinally. So a differently cased
   // prefix still enters the workflow path and is then rejected.
   var hasWorkflowEventMessage = body.Messages.Any(message => message.LocalId?.StartsWith("daemon:wf-event:", StringComparison.OrdinalIgnoreCase) ?? false);
   WorkflowVNextCodeMessageLineage? lineage = null;
   if (body.WorkflowEventDeliveryId != null || hasWorkflowEventMessage) {
    // A workflow event post must come from a machine principal and carry exactly one message. The
    // delivery id must be non-blank and at most 200 characters, and the message's local id must be
    // exactly "daemon:wf-event:" plus that id.
    if (claims.PrincipalKind != "machine"
     || body.Messages.Count != 1
     || string.IsNullOrWhiteSpace(body.WorkflowEventDeliveryId)
     || body.WorkflowEventDeliveryId.Length > 200
     || !string.Equals(body.Messages[0].LocalId, "daemon:wf-event:" + body.WorkflowEventDeliveryId, StringComparison.Ordinal)) {
     return Results.Json(new { error = "workflow_event_message_not_authorized" }, statusCode: 403);
    }
    lineage = await agentEventDispatcher.ResolveSessionMessageLineageAsync(claims, sessionId, body.WorkflowEventDeliveryId, http.RequestAborted).ConfigureAwait(false);
    if (lineage is null) {
     return Results.Json(new { error = "workflow_event_message_not_authorized" }, statusCode: 403);
    }
   }
   // Blank-content messages are filtered only after the local-id checks, so their local ids are
   // still validated.
   var incoming = body.Messages
    .Where(message => !string.IsNullOrWhiteSpace(message.Content))
    .Select(message => new BundledLocalDataStore.IncomingMessageInput { LocalId = message.LocalId, Content = message.Content })
    .ToArray();
   var session = store.FindSession(claims.AccountId, sessionId);
   // Imported sessions are read-only. A missing session passes this check and gets 410 from the
   // append below.
   if (string.Equals(session?.Kind, "imported", StringComparison.Ordinal)) {
    return Results.Json(new { error = "session_read_only" }, statusCode: 403);
   }
   var result = store.AppendMessages(claims.AccountId, sessionId, incoming, lineage);
   if (result == null) {
    return Results.Json(new { error = "Session gone", code = "session_gone", sessionId }, statusCode: 410);
   }
   var executionContext = ExtensionExecutionContext.FromHost(claims.AccountId, claims.ResolvedApplicationId, claims.PrincipalKind, claims.PrincipalId, sessionId, null, "chat", null, "host");
   var middlewarePipeline = middlewarePipelines.Create(executionContext);
   // Hooks use CancellationToken.None because the messages are already committed, so they run even
   // if the client disconnects.
   await middlewarePipeline.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
   if (middlewarePipeline.HasHook(MessageMiddlewareOperation.MessageCommitted)) {
    // The result is round-tripped through JSON to read "messages", "id", "seq" and "createdAt".
    // GetProperty throws if "messages" or "id" is absent.
    using (var committed = JsonDocument.Parse(JsonSerializer.Serialize(result, JsonOptions))) {
     // Every message in this append shares one commit id.
     var commitId = Guid.NewGuid().ToString("N");
     foreach (var committedMessage in committed.RootElement.GetProperty("messages").EnumerateArray()) {
      var messageId = committedMessage.GetProperty("id").GetString();
      if (string.IsNullOrWhiteSpace(messageId)) {
       continue;
      }
      // Seq is passed as null if it is absent or not an integer. A missing createdAt falls back to
      // the current time.
      long? seq = committedMessage.TryGetProperty("seq", out var seqElement) && seqElement.TryGetInt64(out var seqValue)
       ? seqValue
       : null;
      var createdAt = committedMessage.TryGetProperty("createdAt", out var createdAtElement) && createdAtElement.TryGetInt64(out var createdAtMs)
       ? DateTimeOffset.FromUnixTimeMilliseconds(createdAtMs)
       : DateTimeOffset.UtcNow;
      await middlewarePipeline.MessageCommittedAsync(new MessageMiddlewareCommittedMessage(messageId, "user", commitId, seq, createdAt, null, 0, 0, 0), CancellationToken.None).ConfigureAwait(false);
     }
    }
   }
   // Notification failures are swallowed so the caller still receives the committed result. The
   // default token keeps this publish going after a client abort.
   try {
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-message", sid = sessionId } }, default);
   } catch {
   }
   // The wake target depends on the principal, the resolved and witnessed machines, and the posted
   // local ids. It includes dropped blank messages.
   var wakeMachineId = ResolveAppendedMessageWakeMachine(
    claims.PrincipalKind,
    claims.MachineId,
    sessionMachineId,
    launchWitness?.MachineId,
    body.Messages.Select(message => message.LocalId).ToArray());
   if (wakeMachineId != null) {
    // Wake failures are ignored because the messages are already stored.
    try {
     await controlEvents.PublishMachineAsync(claims.AccountId, wakeMachineId, "session.changed", new { sessionId, reason = "messages-appended" }, http.RequestAborted);
    } catch {
    }
   }
   return Results.Json(result, JsonOptions);
  }
 }
}
