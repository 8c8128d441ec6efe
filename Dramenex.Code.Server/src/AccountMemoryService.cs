/*
 * Routes account-scoped memory operations to one of two backends, chosen per account by its stored
 * provider setting: a local pgvector store or the Mem0 HTTP API. Listing works only on the local
 * backend. Search maps either backend's rows into AccountMemoryHit; Mem0 rows are parsed from
 * loosely shaped JSON and then filtered again locally by workspace scope. Mem0 writes go through a
 * receipt row in the cell database, keyed by a hash of the operation, scope and text. The row is
 * reserved as "pending" under a claim owner before the HTTP call and finalized with the provider
 * outcome afterwards, so a repeated request replays the stored result instead of writing twice.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.CodeAgent.Memory;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server
{
    /// <summary>
    /// Account-scoped memory. Lists, searches and saves notes in the local vector store or in Mem0 Platform,
    /// depending on the account's selected provider.
    /// </summary>
    internal sealed class AccountMemoryService
    {
        /// <summary>
        /// Bounds each database step of the receipt protocol and the read of the Mem0 add response.
        /// It is a separate token from the caller's, so a caller who aborts mid-write still gets
        /// the reserve and finalize steps persisted.
        /// </summary>
        private static readonly TimeSpan ReceiptPersistenceTimeout =
            TimeSpan.FromSeconds(15);

        internal const string Mem0BaseUrl = "https://api.mem0.ai";
        /// <summary>
        /// Supplies each account's provider choice and Mem0 credential. It is read on every call,
        /// so a provider switch takes effect on the next request without restarting the service.
        /// </summary>
        private readonly BundledLocalDataStore _store;
        private readonly LocalPgVectorMemoryStore _local;
        private readonly CorePgliteSidecarHostedService _pgliteSidecar;
        /// <summary>
        /// Creates a fresh database context per Mem0 write for the receipt rows; no context is held
        /// between calls.
        /// </summary>
        private readonly IDbContextFactory<CellDbContext> _contextFactory;
        private readonly IHttpClientFactory _httpFactory;
        private readonly ILogger<AccountMemoryService> _logger;

        public AccountMemoryService(
            BundledLocalDataStore store,
            LocalPgVectorMemoryStore local,
            CorePgliteSidecarHostedService pgliteSidecar,
            IDbContextFactory<CellDbContext> contextFactory,
            IHttpClientFactory httpFactory,
            ILogger<AccountMemoryService> logger)
        {
            _store = store;
            _local = local;
            _pgliteSidecar = pgliteSidecar;
            _contextFactory = contextFactory;
            _httpFactory = httpFactory;
            _logger = logger;
        }

        // ──── list (browse before any query) ────

        public async Task<AccountMemoryListResult> ListPageAsync(
            string accountId,
            int limit,
            string? cursor,
            string? workspaceId,
            CancellationToken ct)
        {
            // Only the local backend supports paging through memories without a query.
            var settings = _store.GetMemoryProviderSettings(accountId);
            // For Mem0 accounts this is not an error: the result reports Unsupported with no hits,
            // no further page and a null cursor.
            if (settings.Provider != "local")
                return new AccountMemoryListResult(AccountMemoryListStatus.Unsupported, [], false, null);
            var page = await _local.ListPageAsync(accountId, limit, workspaceId, cursor, ct)
                .ConfigureAwait(false);
            // Local rows carry no explicit scope, so it is derived from the workspace: a null
            // workspace id means User scope, anything else means Workspace scope. The source id
            // slot is always null here.
            var hits = page.Hits.Select(hit => new AccountMemoryHit(
                hit.Id,
                hit.EntityType,
                hit.WorkspaceId,
                hit.Preview,
                hit.Similarity,
                hit.CreatedAt,
                "local",
                null,
                hit.WorkspaceId is null
                    ? AgentMemoryScope.User
                    : AgentMemoryScope.Workspace)).ToArray();
            // The store's cursor is passed back unchanged so the caller can hand it to the next
            // ListPageAsync call.
            return new AccountMemoryListResult(AccountMemoryListStatus.Available,
                hits, page.HasMore, page.NextCursor);
        }

        public async Task<IReadOnlyList<AccountMemoryHit>> SearchAsync(
            string accountId,
            string query,
            int limit,
            double minSimilarity,
            string? workspaceId,
            CancellationToken ct)
        {
            var settings = _store.GetMemoryProviderSettings(accountId);
            if (settings.Provider == "local")
            {
                // The local store applies the limit, threshold and workspace filter itself, so no
                // local scope check follows on this path.
                var results = await _local.SearchAsync(accountId, query, limit, minSimilarity,
                    workspaceId, ct).ConfigureAwait(false);
                return results.Select(hit => new AccountMemoryHit(
                    hit.Id,
                    hit.EntityType,
                    hit.WorkspaceId,
                    hit.Preview,
                    hit.Similarity,
                    hit.CreatedAt,
                    "local",
                    null,
                    hit.WorkspaceId is null
                        ? AgentMemoryScope.User
                        : AgentMemoryScope.Workspace)).ToArray();
            }

            // Throws InvalidOperationException when no Mem0 key is stored. CheckHealthAsync turns
            // that into an unhealthy report with the exception message.
            var credential = RequiredMem0Credential(accountId);
            var filters = BuildMem0SearchFilters(accountId, workspaceId);
            // Both bounds are clamped before sending, e.g. a limit of 0 becomes top_k 1, a limit
            // of 500 becomes 100, and a minSimilarity of 1.5 becomes threshold 1.0.
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.mem0.ai/v3/memories/search/")
            {
                Content = JsonContent.Create(new {
                    query,
                    filters,
                    top_k = Math.Clamp(limit, 1, 100),
                    threshold = Math.Clamp(minSimilarity, 0.0, 1.0)
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Token", credential.ApiKey);
            using var response = await _httpFactory.CreateClient("AccountMemoryService").SendAsync(request, ct)
                .ConfigureAwait(false);
            // Only the status code goes into the exception; the response body is not read on
            // failure.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Mem0 search failed with HTTP {(int)response.StatusCode}.");
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            // A body without a "results" array is treated as no matches rather than as a failure.
            if (!document.RootElement.TryGetProperty("results", out var rows) ||
                rows.ValueKind != JsonValueKind.Array)
                return [];
            // Rows that fail to parse come back as null and are dropped. So are rows whose
            // scrubbed preview is blank and rows outside the requested scope, so fewer than limit
            // hits may be returned.
            return rows.EnumerateArray()
                .Select(TryParseMem0SearchHit)
                .Where(hit => hit is not null && !string.IsNullOrWhiteSpace(hit.Preview) &&
                    IsWithinRequestedScope(hit, workspaceId))
                .Select(hit => hit!)
                .ToArray();
        }

        /// <summary>
        /// Decides whether a Mem0 hit may be shown for the requested workspace, because the
        /// server-side filter only narrows by equality. With no workspace requested, only
        /// account-global rows (no workspace id, User scope) pass. With workspace "ws1",
        /// account-global rows pass, plus Workspace-scoped rows whose trimmed id is exactly "ws1"
        /// under ordinal comparison.
        /// </summary>
        internal static bool IsWithinRequestedScope(AccountMemoryHit hit, string? requestedWorkspaceId)
        {
            // Mem0 filters cannot express "this workspace or legacy account-global rows" in one predicate.
            // Enforce the same grouped scope locally before exposing rows to a workspace-pinned caller.
            var normalized = string.IsNullOrWhiteSpace(requestedWorkspaceId)
                ? null
                : requestedWorkspaceId.Trim();
            // Blank or whitespace requests count as no workspace. Any row tied to a workspace, or
            // carrying a null scope, is then rejected.
            if (normalized is null)
                return hit.WorkspaceId is null && hit.Scope == AgentMemoryScope.User;
            // A row without a workspace id must be explicitly User-scoped. A null scope, which the
            // parser yields when no workspace key exists at all, fails here.
            if (hit.WorkspaceId is null)
                return hit.Scope == AgentMemoryScope.User;
            // A row with a workspace id must also be Workspace-scoped. A User-scoped row that
            // names a workspace is rejected in every case.
            return hit.Scope == AgentMemoryScope.Workspace &&
                string.Equals(hit.WorkspaceId.Trim(), normalized, StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns one Mem0 result object into a hit, reading each field from metadata first and the
        /// top-level object second. It returns null when the id or memory text is missing or blank.
        /// </summary>
        internal static AccountMemoryHit? TryParseMem0SearchHit(JsonElement item)
        {
            var id = ReadString(item, "id");
            var text = ReadString(item, "memory");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(text)) return null;
            // When metadata is absent or not an object, this holds a default JsonElement. The read
            // helpers reject it because its kind is not Object, so every metadata lookup simply
            // yields null.
            var metadata = item.TryGetProperty("metadata", out var nested) && nested.ValueKind == JsonValueKind.Object
                ? nested : default;
            // First string wins, in this order: metadata snake_case, metadata camelCase, top-level
            // snake_case, top-level camelCase.
            var workspaceId = ReadString(metadata, "workspace_id") ?? ReadString(metadata, "workspaceId") ??
                ReadString(item, "workspace_id") ?? ReadString(item, "workspaceId");
            // Tracks whether a workspace key exists at all, whatever its value. A key holding JSON
            // null therefore counts as present even though workspaceId stays null.
            var workspaceIdPresent = HasProperty(metadata, "workspace_id") || HasProperty(metadata, "workspaceId") ||
                HasProperty(item, "workspace_id") || HasProperty(item, "workspaceId");
            // An explicit scope string wins and is parsed case-insensitively. Otherwise a string
            // workspace id gives Workspace, a workspace key without a string value gives User, and
            // no key gives null. For example {"metadata":{"workspace_id":null}} becomes User
            // scope.
            var scope = ParseScope(ReadString(metadata, "scope") ?? ReadString(item, "scope")) ??
                (workspaceId is not null ? AgentMemoryScope.Workspace :
                    workspaceIdPresent ? AgentMemoryScope.User :
                    null);
            // Falls back to "memory" when no kind or entity type is given anywhere.
            var entityType = ReadString(metadata, "kind") ?? ReadString(metadata, "entity_type") ??
                ReadString(metadata, "entityType") ?? ReadString(item, "entityType") ?? "memory";
            // A missing or non-numeric score becomes 0, not an error.
            var similarity = item.TryGetProperty("score", out var score) && score.ValueKind == JsonValueKind.Number
                ? score.GetDouble() : 0;
            // The preview is the scrubbed and trimmed memory text. The timestamp is taken from
            // whichever of the four locations parses first, and the source id comes only from
            // metadata.
            return new AccountMemoryHit(
                id,
                entityType,
                workspaceId,
                MemorySecretFilter.Scrub(text).Trim(),
                similarity,
                ReadDateTimeOffset(item, "created_at") ?? ReadDateTimeOffset(item, "createdAt") ??
                    ReadDateTimeOffset(metadata, "created_at") ?? ReadDateTimeOffset(metadata, "createdAt"),
                "mem0",
                ReadString(metadata, "source_id") ?? ReadString(metadata, "sourceId"),
                scope);
        }

        /// <summary>
        /// Builds the equality filters sent with a Mem0 search. The user and app keys always scope
        /// results to this account and this application.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> BuildMem0SearchFilters(
            string accountId,
            string? workspaceId)
        {
            // Mem0 accepts flat equality filters.
            var filters = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["user_id"] = accountId,
                ["app_id"] = "dramenex-code"
            };
            // A workspace filter is added only for a non-blank id, after trimming. Without it the
            // search spans every row of the account, and IsWithinRequestedScope then keeps only
            // account-global ones.
            if (!string.IsNullOrWhiteSpace(workspaceId))
                filters["workspace_id"] = workspaceId.Trim();
            return filters;
        }

        // ──── write (idempotent; same account-scoped store as plain memory) ────

        public async Task<AccountMemoryWriteResult> SaveCodeNoteAsync(
            string accountId, string text, string? workspaceId, string? sessionId, string? entityType,
            CancellationToken ct, string? operationId = null)
        {
            // The emptiness check runs on the filtered, trimmed text, so a note that is blank once
            // filtered is rejected as well.
            var trimmed = MemorySecretFilter.Scrub(text).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                throw new ArgumentException("Memory note cannot be empty.", nameof(text));
            var settings = _store.GetMemoryProviderSettings(accountId);
            if (settings.Provider == "local")
            {
                // The local store receives the raw workspace and entity type, and no receipt is
                // kept; it reports "indexed" straight away.
                var localId = await _local.SaveCodeNoteAsync(accountId, trimmed, workspaceId, ct, entityType)
                    .ConfigureAwait(false);
                return new AccountMemoryWriteResult(localId, "local", "indexed");
            }

            // Without a caller operation id a fresh GUID is used, so two calls with identical text
            // become two separate Mem0 writes. Passing the same operation id on a retry is what
            // makes the write idempotent.
            var logicalOperationId = string.IsNullOrWhiteSpace(operationId)
                ? Guid.NewGuid().ToString("N")
                : operationId.Trim();
            // Blank entity types default to "code_note", and blank workspace or session ids become
            // null, before they feed the receipt key.
            var normalizedEntityType = string.IsNullOrWhiteSpace(entityType) ? "code_note" : entityType.Trim();
            var normalizedWorkspaceId = string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId.Trim();
            var normalizedSessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId.Trim();
            // The key also covers a hash of the text, so reusing an operation id with different
            // text or a different workspace yields a different receipt rather than replaying the
            // old one.
            var receiptOperationId = CreateReceiptOperationId(logicalOperationId, normalizedWorkspaceId,
                normalizedSessionId, normalizedEntityType, trimmed);
            // The logical operation id is also sent to Mem0 as the memory's source id.
            return await SaveMem0Async(accountId, trimmed, normalizedWorkspaceId, normalizedSessionId,
                normalizedEntityType, receiptOperationId, logicalOperationId, ct).ConfigureAwait(false);
        }

        /// <summary>Imports a memory fact with its original identity.</summary>
        public async Task<AccountMemoryWriteResult> SaveFactAsync(
            string accountId,
            string id,
            string entityType,
            string text,
            string? workspaceId,
            CancellationToken ct)
        {
            // The fact's own id serves as the logical operation id, so importing the same fact
            // again with the same scope, type and text maps onto the same receipt.
            var normalizedId = id.Trim();
            if (normalizedId.Length == 0)
                throw new ArgumentException("Memory fact id cannot be empty.", nameof(id));
            var sanitized = MemorySecretFilter.Scrub(text).Trim();
            if (sanitized.Length == 0)
                throw new ArgumentException("Memory fact cannot be empty.", nameof(text));
            // Blank entity types default to "import-fact".
            var normalizedEntityType = string.IsNullOrWhiteSpace(entityType)
                ? "import-fact"
                : entityType.Trim();
            var settings = _store.GetMemoryProviderSettings(accountId);
            if (settings.Provider == "local")
            {
                var localId = await _local.SaveFactAsync(accountId, normalizedId,
                    normalizedEntityType, sanitized, workspaceId, ct).ConfigureAwait(false);
                return new AccountMemoryWriteResult(localId, "local", "indexed");
            }

            // No session takes part in a fact's key. The workspace id is passed as given;
            // CreateReceiptOperationId trims and nulls it itself.
            var operationId = CreateReceiptOperationId(
                normalizedId, workspaceId, null, normalizedEntityType, sanitized);
            return await SaveMem0Async(
                accountId, sanitized, workspaceId, null, normalizedEntityType,
                operationId, normalizedId, ct).ConfigureAwait(false);
        }

        // ──── health ────

        public async Task<MemoryProviderHealth> CheckHealthAsync(string accountId, CancellationToken ct)
        {
            // Read before the try block so that the provider name is reported even when the check
            // fails.
            var settings = _store.GetMemoryProviderSettings(accountId);
            try
            {
                // A provider must prove end-to-end availability (credential, storage connection, auth and
                // search request) rather than only reporting configuration presence.
                await SearchAsync(accountId, "dramenex memory health check", 1, 0.0, null, ct).ConfigureAwait(false);
                return new MemoryProviderHealth(settings.Provider, true, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Memory provider health check failed for account {AccountId}.", accountId);
                return new MemoryProviderHealth(settings.Provider, false, ex.Message);
            }
        }

        /// <summary>Resets and repairs the local provider, then reports its health.</summary>
        public async Task<MemoryProviderHealth> RepairAsync(string accountId, CancellationToken ct)
        {
            var settings = _store.GetMemoryProviderSettings(accountId);
            if (settings.Provider == "local")
            {
                // The local store is reset before its sidecar is repaired. Mem0 accounts skip both
                // steps and only get a fresh health check.
                await _local.ResetAsync(ct).ConfigureAwait(false);
                await _pgliteSidecar.RepairAsync(ct).ConfigureAwait(false);
            }
            return await CheckHealthAsync(accountId, ct).ConfigureAwait(false);
        }

        private BundledLocalDataStore.Mem0CredentialProfile RequiredMem0Credential(string accountId)
        {
            // Null from the store means no Mem0 key is kept for this account.
            return _store.GetMem0Credential(accountId) ??
                throw new InvalidOperationException("Mem0 Platform is selected but its API key is unavailable.");
        }

        /// <summary>
        /// Performs one Mem0 add guarded by a receipt row identified by account and operation id.
        /// The steps are: reserve or reclaim the row as "pending" with a unique claim owner, send
        /// the request, then finalize the row only if this attempt still owns it. Any path that
        /// finds another attempt's row returns that row's stored result instead of writing.
        /// </summary>
        private async Task<AccountMemoryWriteResult> SaveMem0Async(
            string accountId, string text, string? workspaceId, string? sessionId, string entityType,
            string operationId, string sourceId, CancellationToken ct)
        {
            // Reserve durable intent before any Mem0 side effect. A per-operation record prevents a concurrent
            // duplicate request from deleting or replacing the original receipt before it is resolved.
            using var intentCts = new CancellationTokenSource(ReceiptPersistenceTimeout);
            // Database steps use only the timeout token, not ct, so an aborted caller cannot leave
            // the reservation half written.
            var intentCt = intentCts.Token;
            await using var context = await _contextFactory.CreateDbContextAsync(intentCt).ConfigureAwait(false);
            var existing = await context.MemoryWriteReceipts.SingleOrDefaultAsync(row =>
                row.AccountId == accountId &&
                row.OperationId == operationId, intentCt).ConfigureAwait(false);
            // Any status other than "failed" is replayed, including "pending" and
            // "outcome_unknown". Only a definite rejection allows a new attempt.
            if (existing is not null && !string.Equals(existing.Status, "failed", StringComparison.Ordinal))
                // A request that found its own outcome and lost its response must replay the provider ID. Creating
                // a second pending event could insert the same memory twice if the original Mem0 write succeeded.
                return MapReceiptToWriteResult(existing);
            var credential = RequiredMem0Credential(accountId);
            var normalizedWorkspaceId = string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId.Trim();
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Unique per attempt; the finalize step matches on it, so only the attempt that
            // claimed the row can resolve it.
            var writeClaimOwner = "mwrwrite_" + Guid.NewGuid().ToString("N");
            // The lease is five minutes past now, i.e. now plus 300000 milliseconds.
            var writeClaimLeaseExpiresAt = now + (long)TimeSpan.FromMinutes(5).TotalMilliseconds;
            var inserted = existing is null;
            // A new receipt starts from account, operation id and creation time; the loop below
            // fills in everything else.
            existing ??= new Dramenex.Cell.Db.Entities.CellMemoryWriteReceipt
            {
                AccountId = accountId, OperationId = operationId, CreatedAt = now
            };
            if (inserted) context.MemoryWriteReceipts.Add(existing);
            // For a new row these assignments are what gets inserted. For an existing failed row
            // they only change the tracked copy; the conditional update below writes the row, and
            // the Clear calls discard this copy.
            existing.WorkspaceId = normalizedWorkspaceId;
            existing.Provider = "mem0";
            existing.EntityType = entityType;
            existing.Status = "pending";
            existing.ProviderEventId = null;
            existing.ProviderMemoryId = null;
            existing.LastError = null;
            existing.AttemptCount = 0;
            existing.ClaimOwner = writeClaimOwner;
            existing.ClaimLeaseExpiresAt = writeClaimLeaseExpiresAt;
            existing.ResolvedAt = null;
            existing.NextPollAt = null;
            existing.UpdatedAt = now;
            if (inserted)
            {
                // Inserting the row is the reservation, and it happens before any request is sent
                // to Mem0.
                try { await context.SaveChangesAsync(intentCt).ConfigureAwait(false); }
                catch (DbUpdateException)
                {
                    // A concurrent request won the unique per-operation row after this stale read.
                    context.ChangeTracker.Clear();
                    var concurrentReceipt = await context.MemoryWriteReceipts
                        .AsNoTracking().SingleOrDefaultAsync(row =>
                            row.AccountId == accountId && row.OperationId == operationId, intentCt)
                        .ConfigureAwait(false);
                    // The winner's stored state is returned. If no row can be found after the
                    // conflict, the original database error is rethrown.
                    if (concurrentReceipt is not null) return MapReceiptToWriteResult(concurrentReceipt);
                    throw;
                }
            }
            else
            {
                // Acts as a compare-and-set: the update matches only while the status is still
                // "failed". If two retries race, one updates a single row and the other updates
                // none.
                var claimed = await context.MemoryWriteReceipts
                    .Where(row => row.AccountId == accountId &&
                        row.OperationId == operationId && row.Status == "failed")
                    .ExecuteUpdateAsync(updates => updates
                        .SetProperty(row => row.WorkspaceId, normalizedWorkspaceId)
                        .SetProperty(row => row.Provider, "mem0")
                        .SetProperty(row => row.EntityType, entityType)
                        .SetProperty(row => row.Status, "pending")
                        .SetProperty(row => row.ProviderEventId, null as string)
                        .SetProperty(row => row.ProviderMemoryId, null as string)
                        .SetProperty(row => row.AttemptCount, 0)
                        .SetProperty(row => row.ClaimOwner, writeClaimOwner)
                        .SetProperty(row => row.ClaimLeaseExpiresAt, writeClaimLeaseExpiresAt)
                        .SetProperty(row => row.LastError, (string?)null)
                        .SetProperty(row => row.ResolvedAt, null as long?)
                        .SetProperty(row => row.NextPollAt, null as long?)
                        .SetProperty(row => row.UpdatedAt, now), intentCt).ConfigureAwait(false);
                // Zero rows means another attempt reclaimed the row or it was already resolved.
                // Its current state is returned; if the row is gone entirely, an exception is
                // thrown.
                if (claimed == 0)
                {
                    context.ChangeTracker.Clear();
                    var concurrentAttempt = await context.MemoryWriteReceipts
                        .Where(row => row.AccountId == accountId && row.OperationId == operationId)
                        .AsNoTracking().SingleOrDefaultAsync(intentCt).ConfigureAwait(false);
                    if (concurrentAttempt is not null) return MapReceiptToWriteResult(concurrentAttempt);
                    throw new InvalidOperationException(
                        "Memory write receipt disappeared before its retry could be claimed.");
                }
                context.ChangeTracker.Clear();
                // Reloads the row after the bulk update so the tracked copy no longer holds stale
                // values.
                existing = await context.MemoryWriteReceipts.SingleAsync(row =>
                    row.AccountId == accountId &&
                    row.OperationId == operationId, intentCt).ConfigureAwait(false);
            }

            // A blank session sends a null run_id. The metadata carries the source id, the entity
            // type as "kind" and the normalized workspace, which TryParseMem0SearchHit reads back
            // on search.
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.mem0.ai/v3/memories/add/")
            {
                Content = JsonContent.Create(new
                {
                    messages = new[] { new { role = "user", content = text } },
                    user_id = accountId,
                    app_id = "dramenex-code",
                    agent_id = "dramenex-code-agent",
                    run_id = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId,
                    metadata = new
                    {
                        app = "dramenex-code",
                        source_id = sourceId,
                        kind = entityType,
                        workspace_id = normalizedWorkspaceId
                    }
                })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Token", credential.ApiKey);

            // Mem0 may accept the request before its response arrives. Every ambiguous outcome is kept as
            // "outcome_unknown" rather than stored as a terminal failure.
            string? providerEventId = null;
            string? errorDetail = null;
            string finalStatus = "outcome_unknown";
            HttpResponseMessage? response = null;
            try
            {
                // The send honours the caller's token, but the outcome is recorded below either
                // way. Only headers are awaited here, and the body is read under its own timeout.
                response = await _httpFactory.CreateClient("AccountMemoryService").SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            // The caller may have aborted after the provider accepted. Keep the outcome unknown rather than
            // storing a false terminal failure.
            catch (OperationCanceledException) { errorDetail = "Transport ended before Mem0 returned a receipt."; }
            catch (HttpRequestException) { errorDetail = "Transport ended before Mem0 returned a receipt."; }
            // A null response means the transport failed, so the unknown outcome and its error
            // detail stand.
            if (response is not null)
            {
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var statusCode = (int)response.StatusCode;
                        // 408 and any 5xx stay "outcome_unknown" because Mem0 may still have
                        // stored the note. Other errors such as 400 or 401 become "failed", which
                        // lets a later request with the same key retry. A 503, for example,
                        // records "Mem0 returned an error and may have accepted the write with
                        // HTTP 503."
                        finalStatus = statusCode == 408 || statusCode >= 500 ? "outcome_unknown" : "failed";
                        var outcome = finalStatus == "failed"
                            ? "Mem0 rejected the write"
                            : "Mem0 returned an error and may have accepted the write";
                        errorDetail = outcome + " with HTTP " + statusCode + ".";
                    }
                    else try
                    {
                        // Reading the body uses a fresh timeout rather than ct, so a caller
                        // aborting at this point does not lose a receipt that has already arrived.
                        using var responseReadCts = new CancellationTokenSource(ReceiptPersistenceTimeout);
                        var responseReadCt = responseReadCts.Token;
                        await using var stream = await response.Content.ReadAsStreamAsync(responseReadCt)
                            .ConfigureAwait(false);
                        using var document = await JsonDocument.ParseAsync(
                            stream, cancellationToken: responseReadCt).ConfigureAwait(false);
                        // Mem0 v3 async add returns a trackable event ID. A successful HTTP status without one is
                        // not a persisted write, and accepting it would orphan a provider operation.
                        var receiptEventId = ReadString(document.RootElement, "event_id");
                        // A success without an event id keeps "outcome_unknown" instead of
                        // "pending".
                        if (string.IsNullOrWhiteSpace(receiptEventId))
                            errorDetail = "Mem0 accepted the request but returned no trackable event ID.";
                        else
                        {
                            // Only this branch yields "pending": the request was accepted and the
                            // event id can be tracked.
                            finalStatus = "pending";
                            providerEventId = receiptEventId;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        errorDetail = "Mem0 may have accepted the write, but its receipt could not be read.";
                    }
                    catch (JsonException)
                    {
                        errorDetail = "Mem0 may have accepted the write, but its receipt was invalid.";
                    }
                    catch (HttpRequestException)
                    {
                        errorDetail = "Mem0 may have accepted the write, but its receipt could not be read.";
                    }
                }
            }

            // Resolution time is taken after the call, not at reservation.
            var resolvedNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var finalizeCts = new CancellationTokenSource(ReceiptPersistenceTimeout);
            var finalizeCt = finalizeCts.Token;
            // Matches only the row still pending under this attempt's claim owner, so an attempt
            // whose row was taken over cannot overwrite the other attempt's result.
            var finalized = await context.MemoryWriteReceipts
                .Where(row => row.AccountId == accountId &&
                    row.OperationId == operationId &&
                    row.Status == "pending" &&
                    row.ClaimOwner == writeClaimOwner)
                .ExecuteUpdateAsync(updates => updates
                    .SetProperty(row => row.Status, finalStatus)
                    .SetProperty(row => row.ProviderEventId, providerEventId)
                    .SetProperty(row => row.LastError, errorDetail)
                    .SetProperty(row => row.ResolvedAt, finalStatus == "pending" ? null : (long?)resolvedNow)
                    .SetProperty(row => row.UpdatedAt, resolvedNow)
                    .SetProperty(row => row.NextPollAt, finalStatus == "pending"
                        ? (long?)resolvedNow : null)
                    // Relinquish the attempt only after its provider outcome is durable.
                    .SetProperty(row => row.ClaimOwner, (string?)null)
                    .SetProperty(row => row.ClaimLeaseExpiresAt, (long?)null), finalizeCt)
                .ConfigureAwait(false);
            // Zero rows means the row changed hands during the call; its current state is
            // returned. SingleAsync throws if the row no longer exists.
            if (finalized == 0)
            {
                context.ChangeTracker.Clear();
                var concurrentAttempt = await context.MemoryWriteReceipts.Where(row =>
                    row.AccountId == accountId && row.OperationId == operationId)
                    .AsNoTracking().SingleAsync(finalizeCt).ConfigureAwait(false);
                return MapReceiptToWriteResult(concurrentAttempt);
            }
            // The id is the event id, which is null unless the status is "pending".
            return new AccountMemoryWriteResult(providerEventId, "mem0", finalStatus, errorDetail);
        }

        /// <summary>Derives a stable receipt key from the logical operation, its scope and the sanitized text.</summary>
        internal static string CreateReceiptOperationId(
            string logicalOperationId,
            string? workspaceId,
            string? sessionId,
            string entityType,
            string sanitizedText)
        {
            // Only a lowercase SHA-256 hex digest of the text enters the key, so the note text
            // itself is not stored in the receipt key.
            var contentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sanitizedText)))
                .ToLowerInvariant();
            // The v field is part of the hashed identity, so changing it yields new keys for the
            // same inputs. Blank and padded scope values are normalized first, so " ws1 " and
            // "ws1" give the same key.
            var identity = JsonSerializer.SerializeToUtf8Bytes(new {
                v = 1,
                logicalOperationId,
                workspaceId = string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId.Trim(),
                sessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId.Trim(),
                entityType = entityType.Trim(),
                contentHash
            });
            // The result is "mwr_" followed by 64 lowercase hex characters.
            return "mwr_" + Convert.ToHexString(SHA256.HashData(identity)).ToLowerInvariant();
        }

        private static AccountMemoryWriteResult MapReceiptToWriteResult(Dramenex.Cell.Db.Entities.CellMemoryWriteReceipt receipt)
        {
            // Prefers the resolved memory id and falls back to the event id, so a replay returns
            // whichever provider identifier the receipt holds.
            return new AccountMemoryWriteResult(
                string.IsNullOrWhiteSpace(receipt.ProviderMemoryId) ? receipt.ProviderEventId : receipt.ProviderMemoryId,
                receipt.Provider,
                receipt.Status,
                receipt.LastError);
        }

        private static string? ReadString(JsonElement root, string name)
        {
            // Returns null for a non-object root (including the default element used for absent
            // metadata), a missing property, or a non-string value such as a number or JSON null.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value) ||
                value.ValueKind != JsonValueKind.String) return null;
            return value.GetString();
        }

        private static DateTimeOffset? ReadDateTimeOffset(JsonElement root, string name)
        {
            // Parses with the invariant culture. A timestamp without an offset is read as UTC, and
            // any result is converted to UTC. An unparseable string yields null, so the caller
            // moves on to its next fallback location.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value) ||
                value.ValueKind != JsonValueKind.String ||
                !DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                return null;
            return parsed;
        }

        /// <summary>
        /// True for any value, JSON null included, which lets the scope fallback tell a null
        /// workspace key apart from a missing one.
        /// </summary>
        private static bool HasProperty(JsonElement root, string name) =>
            root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out _);

        private static AgentMemoryScope? ParseScope(string? value)
        {
            // The match is case-insensitive. A null or unrecognized value yields null rather than
            // a default scope.
            return Enum.TryParse<AgentMemoryScope>(value, true, out var scope) ? scope : null;
        }
    }
}
