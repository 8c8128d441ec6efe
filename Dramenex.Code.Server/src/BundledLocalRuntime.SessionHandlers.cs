/*
 * Session HTTP handlers that each authorize with the "sessions:write" scope, validate the body,
 * and call the data store scoped to the caller's account id. A store result meaning "absent" maps
 * to a 404 JSON error. After a successful change, most handlers publish a "sync.update" event to
 * the account through controlEvents. Deletion and metadata updates also use coordinationStore
 * launch witnesses, and activity changes can send live pushes to the account's devices.
 */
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
  /// <summary>
  /// The body is bound before this runs; tag and metadata must be non-blank, and both are checked
  /// before the store is touched. The store decides whether to create a new session or return an
  /// existing one.
  /// </summary>
  internal async Task<IResult> CreateSessionAsync(HttpContext http, DeviceAuthService auth, CreateSessionBody body) {
   // A non-null blocked result is returned unchanged; otherwise claims.AccountId scopes every
   // store call below.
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
   // These are declared outside the try because they are assigned inside it and read after it.
   object session;
   bool created;
   try {
    (session, created) = store.CreateOrLoadSession(new BundledLocalDataStore.CreateSessionInput {
     AccountId = claims.AccountId,
     Tag = body.Tag,
     Metadata = body.Metadata,
     AgentState = body.AgentState,
     DataEncryptionKey = body.DataEncryptionKey,
     WorkspaceId = body.WorkspaceId,
     ProjectId = body.ProjectId,
    });
   } catch (InvalidOperationException refused) when (refused.Message is "workspace_not_found" or "project_not_found"
     or "workspace_project_mismatch" or "session_purpose_immutable" or "reserved_session_binding_mismatch") {
    // The store's refusals name their error code: what the account can't see is not found, a
    // binding that disagrees is a conflict.
    return Results.Json(new { error = refused.Message }, statusCode: refused.Message.EndsWith("_not_found", StringComparison.Ordinal) ? 404 : 409);
   }
   // Loading an existing session returns it without an event, so a repeated create does not send
   // "new-session" again.
   if (created) {
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-session" } }, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { session }, JsonOptions);
  }

  /// <summary>
  /// This handler reads the body itself, so a JSON null body is reported as invalid_json rather
  /// than failing binding.
  /// </summary>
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
   // One timestamp is taken for the whole request and passed to ImportMessageCreatedAt for every
   // message.
   var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   // A blank Kind becomes "imported".
   var bundleSession = new ResumeBundleSession {
    Metadata = body.Metadata,
    DataEncryptionKey = body.DataEncryptionKey,
    Kind = string.IsNullOrWhiteSpace(body.Kind) ? "imported" : body.Kind,
   };
   // Blank-content messages are dropped before indexing, so a missing or non-positive Seq falls
   // back to the position among kept messages. For example, Seq values 0, 0 and 7 become 1, 2 and
   // 7. The Id fallback uses the derived Seq, not the supplied one.
   var messages = (body.Messages ?? Enumerable.Empty<ImportSessionMessageItem>())
    .Where(message => !string.IsNullOrWhiteSpace(message.Content))
    .Select((message, index) => new ResumeBundleMessage {
     Id = string.IsNullOrWhiteSpace(message.LocalId) ? $"imp_{(message.Seq > 0 ? message.Seq : index + 1)}" : message.LocalId,
     Seq = message.Seq > 0 ? message.Seq : index + 1,
     LocalId = message.LocalId,
     ContentCiphertext = message.Content,
     CreatedAt = ImportMessageCreatedAt(message, now),
    })
    .ToArray();
   // The store returns the session id and whether this call created it; the created flag is
   // returned to the caller, and the event is published only when it is true.
   var (sessionId, created) = store.ImportSessionIdempotent(claims.AccountId, body.Tag, bundleSession, messages, body.ProjectId, body.WorkspaceId);
   if (created) {
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "new-session" } }, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { sessionId, created }, JsonOptions);
  }

  /// <summary>
  /// The store returns null when the account has no such session, and the deleted object otherwise,
  /// which becomes the response body.
  /// </summary>
  internal async Task<IResult> DeleteSessionAsync(HttpContext http, DeviceAuthService auth, string sessionId) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var deleted = store.DeleteSession(claims.AccountId, sessionId);
   if (deleted is null) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   // The launch witness is removed only after the session delete succeeds, and the delete event
   // carries the session id as sid.
   coordinationStore.DeleteLaunchWitness(claims.AccountId, sessionId);
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "delete-session", sid = sessionId } }, http.RequestAborted).ConfigureAwait(false);
   return Results.Json(deleted, JsonOptions);
  }

  internal async Task<IResult> ArchiveSessionAsync(HttpContext http, DeviceAuthService auth, string sessionId, ArchiveSessionBody body) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   // A body without Archived archives the session; sending false is the only way to unarchive.
   var archived = body.Archived ?? true;
   if (!store.SetSessionArchived(claims.AccountId, sessionId, archived)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, archived } }, http.RequestAborted).ConfigureAwait(false);
   return Results.Json(new { success = true, archived }, JsonOptions);
  }

  /// <summary>
  /// The supplied MetadataVersion goes to the store and is echoed unchanged in both the event and
  /// the response.
  /// </summary>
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
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, metadata = new { version = body.MetadataVersion, value = body.Metadata } } }, http.RequestAborted).ConfigureAwait(false);
   // Only for callers whose principal kind is "client": the machine recorded in the session's
   // launch witness is told directly that the metadata changed.
   if (string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal)) {
    var witness = coordinationStore.FindLaunchWitness(claims.AccountId, sessionId);
    if (witness is not null && !string.IsNullOrEmpty(witness.MachineId)) {
     // Any exception from this machine notice is swallowed, so the metadata update still reports
     // success.
     try {
      await controlEvents.PublishMachineAsync(claims.AccountId, witness.MachineId, "session.changed", new { sessionId, reason = "metadata-updated" }, http.RequestAborted);
     } catch {
     }
    }
   }
   return Results.Json(new { success = true, metadataVersion = body.MetadataVersion }, JsonOptions);
  }

  /// <summary>
  /// The store result separates Found from Applied: a found session whose update was not applied
  /// still gets 200 with applied false and the store's current version.
  /// </summary>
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
   if (result.Applied) {
    // The event carries the version returned by the store, not the one in the request.
    await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, agentState = new { version = result.AgentStateVersion, value = body.AgentState } } }, http.RequestAborted).ConfigureAwait(false);
   }
   return Results.Json(new { success = true, applied = result.Applied, agentStateVersion = result.AgentStateVersion }, JsonOptions);
  }

  /// <summary>
  /// Active must be a JSON boolean; a null body or a missing or null Active gives 400
  /// active_required.
  /// </summary>
  internal async Task<IResult> SetSessionActiveAsync(HttpContext http, DeviceAuthService auth, string sessionId) {
   var (blocked, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
   if (blocked != null) {
    return blocked;
   }
   var body = await http.Request.ReadFromJsonAsync<SetSessionActiveBody>(JsonOptions);
   if (body?.Active is not bool active) {
    return Results.Json(new { error = "active_required" }, statusCode: 400);
   }
   if (!store.SetSessionActive(claims.AccountId, sessionId, active)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
   // Thinking is true only when active and Thinking is explicitly true; for example, active false
   // with Thinking true gives thinking false. Both activeAt and updatedAt use the same now.
   var activityJson = JsonSerializer.Serialize(new {
    type = "activity",
    id = sessionId,
    active,
    thinking = active && body.Thinking == true,
    activeAt = now,
    updatedAt = now,
   }, JsonOptions);
   // The returned task is discarded and no cancellation token is passed, so the response does not
   // wait for this publish.
   _ = controlEvents.PublishSerializedAsync(claims.AccountId, activityJson, null, default);
   // When StateForActivity returns null, no live push is sent.
   var liveState = SessionLivePush.StateForActivity(active, body.Thinking);
   if (liveState != null) {
    // Devices are chosen from the account's presence with no preferred delivery target.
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
   // Only "error" and "warning" are kept; any other value, or a missing body, is passed on as
   // null. For example, "info" becomes null.
   var attention = body?.Attention is "error" or "warning" ? body.Attention : null;
   if (!store.SetSessionAttention(claims.AccountId, sessionId, attention)) {
    return Results.Json(new { error = "not_found" }, statusCode: 404);
   }
   // The event and the response carry the normalized attention value, which may be null.
   await controlEvents.PublishAccountAsync(claims.AccountId, "sync.update", new { body = new { t = "update-session", sid = sessionId, attention } }, http.RequestAborted).ConfigureAwait(false);
   return Results.Json(new { success = true, attention }, JsonOptions);
  }
 }
}
