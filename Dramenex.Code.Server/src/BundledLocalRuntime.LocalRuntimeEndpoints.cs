/*
 * Serves the local runtime's HTTP endpoints for account memory, storage OAuth and session
 * attachments, using the instance's store, coordinationStore, storageProviders, homeDir and
 * JsonOptions. Digest candidates are claimed in a claim store before anything is written to
 * memory, then the provider outcome is written back to that claim, so a repeated candidate is
 * answered from its recorded state instead of being saved again. Fact import writes straight to
 * AccountMemoryService and maps its exceptions to HTTP statuses. Attachment uploads write the
 * file, then metadata.json, into a directory per account and attachment, may also link the file to
 * an external storage provider, and are later served back by id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Dramenex.Auth;
using Dramenex.CodeAgent.Memory;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Daemon.Connect;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class LocalRuntimeEndpoints
    {
        /// <summary>
        /// Runs authorize, parse, validate, scrub, hash, claim, save and resolve in that order; the
        /// claim is taken before SaveCodeNoteAsync so only one caller writes a given candidate, and
        /// the write's outcome is then recorded on that claim.
        /// </summary>
        internal async Task<IResult> HandleSessionDigestCandidateAcceptAsync(
            HttpContext http,
            DeviceAuthService auth,
            AccountMemoryService memory,
            SessionDigestCandidateClaimStore claimStore)
        {
            // Either scope is enough; claims.AccountId then scopes every lookup and hash below.
            var (denied, claims) = AuthorizeWithAnyScope(http, auth, "code:session", "code:daemon");
            if (denied is not null) return denied;

            LocalSessionDigestCandidateAcceptBody? body;
            try
            {
                // Only JsonException is mapped to 400 here; a body of JSON null still reaches the
                // field checks through body?. and fails as missing_fields.
                body = await http.Request.ReadFromJsonAsync<LocalSessionDigestCandidateAcceptBody>(
                        JsonOptions, http.RequestAborted)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json", message = "Request body must be valid JSON." }, statusCode: 400);
            }

            // All four identity and text fields must survive normalization as non-null, otherwise
            // the request fails with a single missing_fields error.
            var workspaceId = NormalizeOptionalString(body?.WorkspaceId);
            var sessionId = NormalizeOptionalString(body?.SessionId);
            var candidateId = NormalizeOptionalString(body?.CandidateId);
            var text = NormalizeOptionalString(body?.Text);
            if (workspaceId is null || sessionId is null || candidateId is null || text is null)
            {
                return Results.Json(new
                {
                    error = "missing_fields",
                    message = "workspaceId, sessionId, candidateId, and text are required.",
                }, statusCode: 400);
            }

            // Both lookups are keyed by the caller's account, so a workspace or session that
            // belongs to another account reads as 404 rather than as a mismatch.
            var workspace = store.FindWorkspace(claims.AccountId, workspaceId);
            if (workspace is null)
            {
                return Results.Json(new { error = "workspace_not_found" }, statusCode: 404);
            }

            var session = store.FindSession(claims.AccountId, sessionId);
            if (session is null)
            {
                return Results.Json(new { error = "session_not_found" }, statusCode: 404);
            }

            // The session must name this workspace and share its project; the comparison is
            // ordinal, so ids that differ only by case are a 409 mismatch.
            if (!string.Equals(session.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !string.Equals(session.ProjectId, workspace.ProjectId, StringComparison.Ordinal))
            {
                return Results.Json(new { error = "session_workspace_mismatch" }, statusCode: 409);
            }

            // EntityType is optional and stays null when absent; the "code_note" default below
            // applies only to the receipt id.
            var entityType = NormalizeOptionalString(body?.EntityType);
            // Emptiness is checked again after scrubbing and trimming, so text that passed the
            // earlier check but scrubs down to whitespace is still rejected with 400.
            var scrubbedText = MemorySecretFilter.Scrub(text).Trim();
            if (string.IsNullOrWhiteSpace(scrubbedText))
            {
                return Results.Json(new { error = "missing_text", message = "Text is required." }, statusCode: 400);
            }

            // Canonical content binds to the candidate identity: same key never arrives with different content.
            string payloadHash = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(candidateId + "\n" + (entityType ?? string.Empty) + "\n" + scrubbedText))).ToLowerInvariant();
            // The operation id hashes only account, workspace, session and candidate, each joined
            // by a newline, and never the text, so every retry of one candidate reuses the same
            // "mwr_" plus 64 lowercase hex id; content drift is caught by payloadHash instead.
            var operationId = "mwr_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                claims.AccountId + "\n" + workspaceId + "\n" + sessionId + "\n" + candidateId))).ToLowerInvariant();
            // SaveCodeNoteAsync later receives the raw entityType, which may be null, while the
            // receipt id is built from this defaulted value.
            var memoryEntityType = entityType ?? "code_note";
            var receiptOperationId = AccountMemoryService.CreateReceiptOperationId(
                operationId,
                workspaceId,
                sessionId,
                memoryEntityType,
                scrubbedText);
            // Identifies this host and process as the claim holder, for example "HOST:1234".
            var owner = $"{System.Environment.MachineName}:{System.Environment.ProcessId}";

            // The claim is keyed by account, workspace, session and candidate and carries
            // payloadHash, so the same key arriving with a different hash yields PayloadMismatch
            // and a 409.
            var claim = await claimStore.TryClaimAsync(
                claims.AccountId, workspaceId, sessionId, candidateId, payloadHash, owner, http.RequestAborted, receiptOperationId).ConfigureAwait(false);
            if (claim.Outcome == SessionDigestClaimOutcome.PayloadMismatch)
                return Results.Conflict(new
                    { error = "candidate_payload_mismatch", message = "This candidate identity is already bound to different sanitized content." });

            string finalStatus;
            string? providerName = null;
            string? providerEventId = null;
            string? errorMessage = null;

            // A rejected claim is never written again; its row is reconciled with its own
            // 10-second token, independent of the request token, and claim.Row is reported if
            // reconciliation returns null.
            if (claim.Outcome == SessionDigestClaimOutcome.Rejected)
            {
                // Recover to confirmed/ambiguous identity; confirmed attempts are never replayed.
                using var recoveryCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var recovered = await claimStore.ReconcileOneAsync(claim.Row.Id, recoveryCts.Token).ConfigureAwait(false) ?? claim.Row;
                return Results.Json(new
                {
                    accepted = recovered.Status is "ProviderConfirmed" or "ProviderIndexed",
                    status = recovered.Status,
                    provider = string.IsNullOrWhiteSpace(recovered.Provider) ? null : MemorySecretFilter.Scrub(recovered.Provider).Trim(),
                    eventId = string.IsNullOrWhiteSpace(recovered.ProviderEventId) ? null : MemorySecretFilter.Scrub(recovered.ProviderEventId).Trim(),
                    error = string.IsNullOrWhiteSpace(recovered.Error) ? null : MemorySecretFilter.Scrub(recovered.Error).Trim(),
                }, JsonOptions);
            }
            // Reached only when the claim is neither PayloadMismatch nor Rejected, so at most this
            // caller performs the provider write for the current attempt.
            try
            {
                var result = await memory.SaveCodeNoteAsync(
                    claims.AccountId,
                    scrubbedText,
                    workspaceId,
                    sessionId,
                    entityType,
                    http.RequestAborted,
                    operationId).ConfigureAwait(false);
                providerName = result.Provider;
                providerEventId = string.IsNullOrWhiteSpace(result.Id) ? null : result.Id;
                errorMessage = result.Error;
                // Provider statuses map onto claim states: "pending" becomes ProviderConfirmed and
                // therefore counts as accepted, and any unrecognized status becomes OutcomeUnknown
                // rather than a failure.
                finalStatus = result.Status switch
                {
                    "indexed" => "ProviderIndexed",
                    "pending" => "ProviderConfirmed",
                    "failed" => "DefinitelyFailed",
                    _ => "OutcomeUnknown",
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation may arrive after the provider already stored the note, so the
                // attempt is recorded as unknown rather than failed.
                finalStatus = "OutcomeUnknown";
                errorMessage = "transport was interrupted; provider outcome is unknown";
            }
            catch (ArgumentException ex)
            {
                // ArgumentException is the one exception treated as a definite failure; every
                // other exception leaves the outcome unknown.
                finalStatus = "DefinitelyFailed";
                errorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                finalStatus = "OutcomeUnknown";
                errorMessage = ex.Message;
            }

            {
                // Resolution gets a fresh 15-second token so the claim is still updated after the
                // client disconnects; the update is conditional on the attempt number taken when
                // the claim was made.
                using var recoveryCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var resolved = await claimStore.TryResolveAsync(
                    claim.Row.Id, (int)claim.Row.Attempt, finalStatus, providerName, providerEventId, errorMessage, recoveryCts.Token).ConfigureAwait(false);
                if (!resolved)
                {
                    // CAS lost: a race resolution stands and is exactly what this response reports.
                    var actual = await claimStore.FindAsync(claims.AccountId, workspaceId, sessionId, candidateId, recoveryCts.Token).ConfigureAwait(false);
                    // If the row cannot be found, the locally computed status and provider fields
                    // are reported unchanged.
                    if (actual is not null)
                    {
                        finalStatus = actual.Status;
                        providerName = actual.Provider;
                        providerEventId = actual.ProviderEventId;
                        errorMessage = actual.Error;
                    }
                }
            }

            // Provider, event id and error are scrubbed again before leaving the server; status is
            // one of the fixed claim state strings, and only ProviderConfirmed or ProviderIndexed
            // set accepted to true.
            return Results.Json(new
            {
                accepted = finalStatus is "ProviderConfirmed" or "ProviderIndexed",
                status = finalStatus,
                provider = string.IsNullOrWhiteSpace(providerName) ? null : MemorySecretFilter.Scrub(providerName).Trim(),
                eventId = string.IsNullOrWhiteSpace(providerEventId) ? null : MemorySecretFilter.Scrub(providerEventId).Trim(),
                error = string.IsNullOrWhiteSpace(errorMessage) ? null : MemorySecretFilter.Scrub(errorMessage).Trim(),
            }, JsonOptions);
        }

        /// <summary>
        /// Upserts one memory fact under the caller-supplied id; text is checked before id, so a
        /// body missing both gets missing_text.
        /// </summary>
        internal async Task<IResult> HandleMemoryFactImportAsync(HttpContext http, DeviceAuthService auth, AccountMemoryService memory)
        {
            var (denied, claims) = AuthorizeWithAnyScope(http, auth, "code:session", "code:daemon");
            if (denied is not null) return denied;

            LocalMemoryFactBody? body;
            try
            {
                body = await http.Request.ReadFromJsonAsync<LocalMemoryFactBody>(JsonOptions, http.RequestAborted).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json", message = "Request body must be valid JSON." }, statusCode: 400);
            }

            var text = NormalizeOptionalString(body?.Text);
            var id = NormalizeOptionalString(body?.Id);
            if (text is null)
            {
                return Results.Json(new { error = "missing_text", message = "Text is required." }, statusCode: 400);
            }

            if (id is null)
            {
                return Results.Json(new { error = "missing_id", message = "Id is required for fact upsert." }, statusCode: 400);
            }

            // WorkspaceId is optional and looked up only when it is non-blank; it is passed to
            // SaveFactAsync as sent, without normalization.
            if (!string.IsNullOrWhiteSpace(body?.WorkspaceId)
                && store.FindWorkspace(claims.AccountId, body.WorkspaceId) is null)
            {
                return Results.Json(new { error = "workspace_not_found" }, statusCode: 404);
            }

            try
            {
                // EntityType falls back to "import-fact" only when it is null.
                var result = await memory.SaveFactAsync(
                        claims.AccountId,
                        id,
                        body?.EntityType ?? "import-fact",
                        text,
                        body?.WorkspaceId,
                        http.RequestAborted)
                    .ConfigureAwait(false);
                // Accepted is read directly from the provider's status, so "failed" or any other
                // status still returns HTTP 200 with accepted false.
                var accepted = result.Status is "indexed" or "pending";
                return Results.Json(new
                {
                    accepted,
                    id = string.IsNullOrWhiteSpace(result.Id) ? null : MemorySecretFilter.Scrub(result.Id).Trim(),
                    provider = MemorySecretFilter.Scrub(result.Provider).Trim(),
                    status = result.Status,
                    error = result.Error is null ? null : MemorySecretFilter.Scrub(result.Error).Trim(),
                }, JsonOptions);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException from the save maps to 503 and ArgumentException to
                // 400.
                return Results.Json(
                    new { error = "memory_unavailable", message = ex.Message },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(
                    new { error = "invalid_memory_fact", message = ex.Message },
                    statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other failure maps to 500; the filter lets OperationCanceledException
                // propagate instead of becoming a response.
                return Results.Json(
                    new { error = "memory_write_failed", message = ex.Message },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Runs an OAuth authorization for a configured storage provider and returns the resulting
        /// tokens in the response body; only the "code:session" scope is accepted.
        /// </summary>
        internal async Task<IResult> HandleStorageOAuthConnectAsync(
            HttpContext http,
            DeviceAuthService auth,
            string providerId)
        {
            var denied = Authorize(http, auth, "code:session");
            if (denied is not null) return denied;

            var provider = storageProviders.FindProvider(providerId);
            if (provider is null)
            {
                return Results.Json(new { ok = false, error = "storage_provider_not_found" }, statusCode: 404);
            }
            // The provider needs an authorization URL, a token URL and at least one scope,
            // otherwise the request fails with 409 before the body is read.
            if (provider.OAuth is null
                || string.IsNullOrWhiteSpace(provider.OAuth.AuthorizationUrl)
                || string.IsNullOrWhiteSpace(provider.OAuth.TokenUrl)
                || provider.OAuth.Scopes.Count == 0)
            {
                return Results.Json(new { ok = false, error = "storage_provider_oauth_not_configured" }, statusCode: 409);
            }

            var body = await http.Request.ReadFromJsonAsync<StorageOAuthConnectBody>(JsonOptions, http.RequestAborted).ConfigureAwait(false);
            // The client id is taken from the first non-blank source: the request body, then the
            // provider's DefaultClientId, then ResolveStorageOAuthClientId.
            var clientId = body?.ClientId?.Trim();
            if (string.IsNullOrWhiteSpace(clientId))
            {
                clientId = provider.OAuth.DefaultClientId?.Trim();
            }
            if (string.IsNullOrWhiteSpace(clientId))
            {
                clientId = ResolveStorageOAuthClientId(provider.ImplementationId);
            }
            if (string.IsNullOrWhiteSpace(clientId))
            {
                return Results.Json(
                    new
                    {
                        ok = false,
                        error = "storage_oauth_client_id_required",
                        message = $"Configure a client id override or set {StorageOAuthClientIdEnvName(provider.ImplementationId)}.",
                    },
                    statusCode: 409);
            }

            try
            {
                // A new HttpClient is created for each connect and disposed when the handler
                // returns; scopes are joined with single spaces, and any exception from the flow
                // becomes a 502 carrying its message.
                using var oauthHttp = new HttpClient();
                var authenticator = new VendorAuthenticator(oauthHttp);
                var tokens = await authenticator.AuthenticateAsync(new VendorOAuthConfig(
                    provider.Label,
                    clientId,
                    provider.OAuth.AuthorizationUrl,
                    provider.OAuth.TokenUrl,
                    string.Join(' ', provider.OAuth.Scopes),
                    StorageOAuthDefaultPort(provider.ImplementationId),
                    StorageOAuthExtraAuthorizeParams(provider.ImplementationId)), http.RequestAborted).ConfigureAwait(false);
                return Results.Json(new { ok = true, tokens }, JsonOptions);
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, error = ex.Message }, statusCode: 502);
            }
        }

        /// <summary>
        /// Accepts an attachment upload for a caller holding "code:session"; the shared core does
        /// all of the file handling.
        /// </summary>
        internal async Task<IResult> HandleCreateSessionAsync(
            HttpContext http,
            DeviceAuthService auth)
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null) return denied;

            return await HandleCreateSessionCoreAsync(http, claims).ConfigureAwait(false);
        }

        /// <summary>
        /// Same upload, but it requires "sessions:write" plus writer authorization built from the
        /// session, its launch witness and the current writer lease, checked against the current
        /// time in Unix milliseconds.
        /// </summary>
        internal async Task<IResult> HandleCreateSessionArtifactAsync(
            HttpContext http,
            DeviceAuthService auth,
            string sessionId)
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:write");
            if (denied is not null) return denied;

            var session = store.FindSession(claims.AccountId, sessionId);
            var witness = coordinationStore.FindLaunchWitness(claims.AccountId, sessionId);
            // The lease is looked up only when the session exists and has a non-empty ProjectId;
            // otherwise null is passed, as the session and witness may also be.
            CellCoordinationStore.WriterLease? lease = session?.ProjectId is { Length: > 0 } canonicalScope
                ? coordinationStore.CurrentWriterLease(claims.AccountId, canonicalScope) : null;
            if (!NativeSessionArtifactAuthorization.IsAuthorized(
                    claims.PrincipalKind,
                    claims.MachineId,
                    claims.AccountId,
                    session,
                    witness,
                    lease,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                return Results.Json(new { error = "session_artifact_writer_required" }, statusCode: 403);
            }

            return await HandleCreateSessionCoreAsync(http, claims).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the multipart form, enforces size and type limits, stores the file under
        /// AttachmentRoot(homeDir, account)/attachmentId, then optionally links it to external
        /// storage.
        /// </summary>
        internal async Task<IResult> HandleCreateSessionCoreAsync(HttpContext http, DeviceAuthClaims claims)
        {
            if (!http.Request.HasFormContentType)
            {
                return Results.Json(new { error = "multipart_required" }, statusCode: StatusCodes.Status400BadRequest);
            }

            IFormCollection form;
            try
            {
                form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                return Results.Json(new { error = "invalid_multipart", message = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
            }

            // The form field named "file" is preferred; without it the first uploaded file of any
            // field name is used.
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file is null)
            {
                return Results.Json(new { error = "file_required" }, statusCode: StatusCodes.Status400BadRequest);
            }
            // The limit is checked against the declared file length before anything is written,
            // and the 413 response reports maxBytes.
            if (file.Length > MaxAttachmentBytes)
            {
                return Results.Json(new { error = "file_too_large", maxBytes = MaxAttachmentBytes }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            var fileName = NormalizeAttachmentFileName(file.FileName);
            if (IsBlockedAttachment(fileName, file.ContentType))
            {
                return Results.Json(new { error = "file_type_blocked" }, statusCode: StatusCodes.Status415UnsupportedMediaType);
            }

            var attachmentId = NewAttachmentId();
            var attachmentDirectory = Path.Combine(AttachmentRoot(homeDir, claims.AccountId), attachmentId);
            // Each upload gets a fresh attachment id, so uploads never share a directory.
            Directory.CreateDirectory(attachmentDirectory);
            var contentType = NormalizeAttachmentContentType(fileName, file.ContentType);
            var filePath = Path.Combine(attachmentDirectory, "content");
            // The copy uses the request token, and metadata.json is written only after the content
            // copy has completed.
            await using (var source = file.OpenReadStream())
            await using (var destination = File.Create(filePath))
            {
                await source.CopyToAsync(destination, http.RequestAborted).ConfigureAwait(false);
            }

            // Size is the declared file.Length, and the creation time is stored in Unix
            // milliseconds.
            var metadata = new UploadedAttachmentMetadata(
                attachmentId,
                fileName,
                file.Length,
                contentType,
                claims.AccountId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            await File.WriteAllTextAsync(
                    Path.Combine(attachmentDirectory, "metadata.json"),
                    JsonSerializer.Serialize(metadata, JsonOptions),
                    http.RequestAborted)
                .ConfigureAwait(false);

            // A non-null result switches the response to kind "link" with the remote URL; the
            // local copy stays on disk and is still exposed as localUrl.
            var linkedAttachment = await TryCreateLinkedAttachmentAsync(
                    store,
                    claims.AccountId,
                    storageProviders,
                    http.RequestServices.GetRequiredService<StorageAdapterRegistry>(),
                    http.RequestServices.GetRequiredService<IHttpClientFactory>(),
                    form,
                    attachmentId,
                    fileName,
                    filePath,
                    file.Length,
                    contentType,
                    http.RequestAborted)
                .ConfigureAwait(false);
            if (linkedAttachment is not null)
            {
                return Results.Json(new
                {
                    id = attachmentId,
                    url = linkedAttachment.Url.ToString(),
                    localUrl = BuildLocalAttachmentUrl(http, attachmentId),
                    name = fileName,
                    size = file.Length,
                    contentType,
                    kind = "link",
                    storageProviderId = linkedAttachment.StorageProviderId,
                }, JsonOptions);
            }

            // Without a link, the local attachment URL is the only URL and storageProviderId is
            // explicitly null.
            return Results.Json(new
            {
                id = attachmentId,
                url = BuildLocalAttachmentUrl(http, attachmentId),
                name = fileName,
                size = file.Length,
                contentType,
                kind = "inline",
                storageProviderId = (string?)null,
            }, JsonOptions);
        }

        /// <summary>
        /// Serves a stored attachment to the authenticated account; a malformed id and a missing
        /// attachment both return 404, and the id is checked before it is used to build a path.
        /// </summary>
        internal IResult HandleGetSessionArtifact(
            HttpContext http,
            DeviceAuthService auth,
            string attachmentId)
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null) return denied;
            if (!IsSafeAttachmentId(attachmentId)
                || !TryReadAttachment(homeDir, claims.AccountId, attachmentId, out var filePath, out var metadata))
            {
                return Results.NotFound();
            }

            // Content type and download name come from the stored metadata, not from the request,
            // and range requests are supported.
            return Results.File(filePath, metadata.ContentType, metadata.FileName, enableRangeProcessing: true);
        }
    }
}
