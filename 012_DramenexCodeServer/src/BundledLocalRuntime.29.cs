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

internal static partial class BundledLocalRuntime {
 private sealed partial class EndpointHandlers {
  internal async Task<IResult> CreateSessionAsync(HttpContext http, DeviceAuthService auth, CreateSessionBody body) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   if (string.IsNullOrWhiteSpace(body.Tag)) {
    return Results.Json(new { error = "tag_required" }, statusCode: 400);
   }
   if (string.IsNullOrWhiteSpace(body.Metadata)) {
    return Results.Json(new { error = "metadata_required" }, statusCode: 400);
   }
   var (session, created) = store.CreateOrLoadSession(new BundledLocalDataStore.CreateSessionInput {
    AccountId = claims.AccountId,
    Tag = body.Tag,
    Metadata = body.Metadata,
    AgentState = body.AgentState,
    DataEncryptionKey = body.DataEncryptionKey,
    WorkspaceId = body.WorkspaceId,
    ProjectId = body.ProjectId,
   });
   // An existing session is returned without an event, so a repeated create does not announce it
   // again.
   if (created) {
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-session" } }, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { session }, JsonOptions);
  }

  internal async Task<IResult> ImportSessionAsync(HttpContext http, DeviceAuthService auth) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var body = await http.Request.ReadFromJsonAsync<ImportSessionBody>(JsonOptions);
   if (body is null) {
    return Results.Json(new { error = "invalid_json" }, statusCode: 400);
   }
   if (string.IsNullOrWhiteSpace(body.Tag)) {
    return Results.Json(new { error = "tag_required" }, statusCode: 400);
   }
   if (string.IsNullOrWhiteSpace(body.Metadata)) {
    return Results.Json(new { error = "metadata_required" }, statusCode: 400);
   }
   var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   var bundleSession = new ResumeBundleSession {
    Metadata = body.Metadata,
    DataEncryptionKey = body.DataEncryptionKey,
    Kind = string.IsNullOrWhiteSpace(body.Kind) ? "imported" : body.Kind,
   };
   // Blank-content messages are dropped before indexing, so a missing or non-positive Seq falls
   // back to the position among kept messages. For example, Seq values 0, 0 and 7 become 1, 2 and
   // 7. The Id fallback uses the supplied Seq, not the derived one.
   var messages = (body.Messages ?? Enumerable.Empty<ImportSessionMessageItem>())
    .Where(message => !string.IsNullOrWhiteSpace(message.Content))
    .Select((message, index) => new ResumeBundleMessage {
     Id = string.IsNullOrWhiteSpace(message.LocalId) ? $"imp_{message.Seq}" : message.LocalId,
     Seq = message.Seq > 0 ? message.Seq : index + 1,
     LocalId = message.LocalId,
     ContentCiphertext = message.Content,
     CreatedAt = ImportMessageCreatedAt(message, now),
    })
    .ToArray();
   var (sessionId, created) = store.ImportSessionIdempotent(claims.AccountId, body.Tag, bundleSession, messages, body.ProjectId, body.WorkspaceId);
   // Import is idempotent. A repeated import returns created=false and publishes nothing.
   if (created) {
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-session" } }, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { sessionId, created }, JsonOptions);
  }

  internal async Task<IResult> DeleteSessionAsync(HttpContext http, DeviceAuthService auth, string sessionId) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var deleted = store.DeleteSession(claims.AccountId, sessionId);
   if (deleted is null) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   // The launch witness is removed only after the session delete succeeded.
   coordinationStore.DeleteLaunchWitness(claims.AccountId, sessionId);
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "delete-session", sid = sessionId } }, http.RequestAborted).ConfigureAwait(false);
   return Results.Json(deleted, JsonOptions);
  }

  internal async Task<IResult> ArchiveSessionAsync(HttpContext http, DeviceAuthService auth, string sessionId, ArchiveSessionBody body) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   // An omitted Archived flag archives the session.
   var archived = body.Archived ?? true;
   if (!store.SetSessionArchived(claims.AccountId, sessionId, archived)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, archived } }, http.RequestAborted).ConfigureAwait(false);
   return Results.Json(new { success = true, archived }, JsonOptions);
  }

  internal async Task<IResult> UpdateSessionMetadataAsync(HttpContext http, DeviceAuthService auth, string sessionId, UpdateSessionMetadataBody body) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   if (string.IsNullOrWhiteSpace(body.Metadata)) {
    return Results.Json(new { error = "metadata_required" }, statusCode: 400);
   }
   if (!store.UpdateSessionMetadata(claims.AccountId, sessionId, body.Metadata, body.MetadataVersion)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   // The event carries the version the caller sent, not a value read back from the store.
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, metadata = new { version = body.MetadataVersion, value = body.Metadata } } }, http.RequestAborted).ConfigureAwait(false);
   // Only client-originated metadata changes notify the launching machine. Failures are ignored so
   // the update still succeeds.
   if (string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal)) {
    var witness = coordinationStore.FindLaunchWitness(claims.AccountId, sessionId);
    if (witness is not null && !string.IsNullOrEmpty(witness.MachineId)) {
     try {
      await controlEvents.PublishMachineAsync(claims.AccountId, witness.MachineId, "session.changed", new { sessionId, reason = "metadata-updated" }, http.RequestAborted);
     } catch {
     }
    }
   }
   return Results.Json(new { success = true, metadataVersion = body.MetadataVersion }, JsonOptions);
  }

  internal async Task<IResult> UpdateSessionAgentStateAsync(HttpContext http, DeviceAuthService auth, string sessionId, UpdateSessionAgentStateBody body) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   if (string.IsNullOrWhiteSpace(body.AgentState)) {
    return Results.Json(new { error = "agent_state_required" }, statusCode: 400);
   }
   var result = store.UpdateSessionAgentState(claims.AccountId, sessionId, body.AgentState, body.AgentStateVersion);
   if (!result.Found) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   // When the store did not apply the state, no event is sent. The response is still 200, with
   // applied=false and the version the store reports.
   if (result.Applied) {
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, agentState = new { version = result.AgentStateVersion, value = body.AgentState } } }, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { success = true, applied = result.Applied, agentStateVersion = result.AgentStateVersion }, JsonOptions);
  }

  internal async Task<IResult> SetSessionActiveAsync(HttpContext http, DeviceAuthService auth, string sessionId) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var body = await http.Request.ReadFromJsonAsync<SetSessionActiveBody>(JsonOptions);
   // A missing body or an absent Active value yields 400.
   if (body?.Active is not bool active) {
    return Results.Json(new { error = "active_required" }, statusCode: 400);
   }
   if (!store.SetSessionActive(claims.AccountId, sessionId, active)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   // Thinking is reported only while active and only when the body sets it to exactly true.
   var activityJson = JsonSerializer.Serialize(new {
    type = "activity",
    id = sessionId,
    active,
    thinking = active && body.Thinking == true,
    activeAt = now,
    updatedAt = now,
   }, JsonOptions);
   // This publish is not awaited and is not tied to request cancellation, so the response does not
   // wait for it.
   _ = controlEvents.PublishSerializedAsync(claims.AccountId, activityJson, null, default);
   var liveState = SessionLivePush.StateForActivity(active, body.Thinking);
   // No live push is sent when StateForActivity returns null.
   if (liveState != null) {
    var presence = AccountPresence(claims.AccountId);
    var deliveryTarget = ResolveDeliveryTarget(presence, null);
    var targetDevices = ChooseTargetDevices(presence, deliveryTarget);
    await SendSessionLivePushAsync(http.RequestServices, auth, claims.AccountId, sessionId, liveState, presence, targetDevices, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { success = true, active }, JsonOptions);
  }

  internal async Task<IResult> SetSessionAttentionAsync(HttpContext http, DeviceAuthService auth, string sessionId) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var body = await http.Request.ReadFromJsonAsync<SetSessionAttentionBody>(JsonOptions);
   // Any value other than "error" or "warning", including a missing body, clears attention to
   // null.
   var attention = body?.Attention is "error" or "warning" ? body.Attention : null;
   if (!store.SetSessionAttention(claims.AccountId, sessionId, attention)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, attention } }, http.RequestAborted).ConfigureAwait(false);
   return Results.Json(new { success = true, attention }, JsonOptions);
  }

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
