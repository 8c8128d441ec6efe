/*
 * Keeps per-account text memories in a PGlite database reached over an HTTP loopback API, with a
 * pgvector column for similarity search. Every public operation first goes through
 * GetCollectionAsync, which reads the capability file for the API URL and bearer token, reuses or
 * rebuilds one shared HttpClient, and prepares the account's table and HNSW cosine index once per
 * client. Writes scrub and trim text, embed it with a local hashing embedder, and upsert it by ID.
 * Search ranks rows by cosine distance, and listing pages through rows newest first with opaque
 * cursors bound to the account and workspace. The client, its capability identity and the set of
 * prepared tables are shared state guarded by one semaphore.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.PlatformServices;

namespace Dramenex.Code.Server;

internal sealed class LocalPgVectorMemoryStore : IDisposable
{
    private const string CollectionPrefix = "dramenex_code_memory_";
    /// <summary>
    /// Width of every embedding built by LocalTextEmbedding and of the vector column declared in
    /// EnsureCollectionAsync. Existing tables keep whatever width they were created with, because
    /// the table is only created when missing.
    /// </summary>
    private const int EmbeddingDimensions = 384;
    /// <summary>
    /// Caps both the token length DecodeListCursor accepts and the length EncodeListCursor will
    /// emit. The lower ID cap leaves room for the scope, the timestamp and base64 growth.
    /// </summary>
    private const int MaxListCursorLength = 8192;
    private const int MaxListCursorIdLength = 6000;

    private readonly string _homeDir;
    private readonly ILogger<LocalPgVectorMemoryStore> _logger;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Table names already prepared through the current client. This is cleared whenever the client
    /// is replaced or reset, so each table is ensured again against the new endpoint.
    /// </summary>
    private readonly HashSet<string> _collections = new(StringComparer.Ordinal);
    private HttpClient? _client;
    /// <summary>
    /// ApiUrl and token joined by a newline, exactly as used to build _client. A different value on
    /// a later call means the capability changed and the client must be rebuilt.
    /// </summary>
    private string? _capabilityIdentity;

    public LocalPgVectorMemoryStore(string homeDir, ILogger<LocalPgVectorMemoryStore> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        _homeDir = homeDir;
        _logger = logger;
    }

    /// <summary>
    /// Embeds the query with the same hashing embedder used on save, then asks for rows whose
    /// cosine similarity (1 minus the pgvector &lt;=&gt; distance) is at least minSimilarity,
    /// nearest first. Rows with no workspace match every workspace, and rows tagged with another
    /// workspace are excluded. minSimilarity is clamped to 0..1 and limit to 1..100, so a limit of
    /// 0 still returns up to one hit.
    /// </summary>
    public async Task<IReadOnlyList<LocalMemoryHit>> SearchAsync(
        string accountId,
        string query,
        int limit,
        double minSimilarity,
        string? workspaceId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(query);

        var (client, collection) = await GetCollectionAsync(accountId, ct).ConfigureAwait(false);
        var embedding = LocalTextEmbedding.Create(query);
        var hits = new List<LocalMemoryHit>();

        // The parameters are $1 the vector literal, $2 the threshold, $3 the row cap and $4 the
        // workspace. When the workspace is null, workspace_id = $4 is never true, so only
        // workspace-less rows pass.
        using var document = await QueryAsync(
            client,
            $"""
            SELECT id, entity_type, workspace_id, text, created_at,
                   1 - (embedding <=> CAST($1 AS vector)) AS similarity
            FROM {QuoteIdentifier(collection)}
            WHERE 1 - (embedding <=> CAST($1 AS vector)) >= $2
              AND (workspace_id IS NULL OR workspace_id = $4)
            ORDER BY embedding <=> CAST($1 AS vector)
            LIMIT $3;
            """,
            [
                FormatEmbedding(embedding),
                Math.Clamp(minSimilarity, 0d, 1d),
                Math.Clamp(limit, 1, 100),
                NormalizeOptional(workspaceId)
            ],
            ct).ConfigureAwait(false);

        foreach (var row in document.RootElement.GetProperty("rows").EnumerateArray())
        {
            var id = row.GetProperty("id").GetString();
            var entityType = row.GetProperty("entity_type").GetString();
            var workspace = row.TryGetProperty("workspace_id", out var workspaceProperty) &&
                            workspaceProperty.ValueKind == JsonValueKind.String
                ? workspaceProperty.GetString()
                : null;
            // Text is scrubbed on read as well as on write, so every returned row passes through
            // the current filter.
            var rowText = MemorySecretFilter.Scrub(row.GetProperty("text").GetString()).Trim();
            var similarity = row.GetProperty("similarity").GetDouble();
            var createdAt = row.GetProperty("created_at").GetDateTimeOffset();
            hits.Add(new LocalMemoryHit(id!, entityType!, workspace, rowText, similarity, createdAt));
        }

        return hits;
    }

    /// <summary>
    /// Pages through non-blank rows visible to the workspace, newest first. Ties on created_at are
    /// broken by ID in byte order (COLLATE "C"), so the order does not depend on database locale. A
    /// cursor resumes strictly after the previous page's last row: either older rows, or rows at
    /// the same instant with a greater ID. The query fetches one row beyond the clamped limit to
    /// learn whether another page exists without a count query.
    /// </summary>
    public async Task<LocalMemoryListPage> ListPageAsync(
        string accountId,
        int limit,
        string? workspaceId,
        string? cursor,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);

        var (client, collection) = await GetCollectionAsync(accountId, ct).ConfigureAwait(false);
        var normalizedWorkspace = NormalizeOptional(workspaceId);
        (DateTimeOffset CreatedAt, string Id)? position = string.IsNullOrWhiteSpace(cursor)
            ? null
            : DecodeListCursor(cursor, accountId, normalizedWorkspace);
        var boundedLimit = Math.Clamp(limit, 1, 100);

        using var document = await QueryAsync(
            client,
            $"""
            SELECT id, entity_type, workspace_id, text, created_at
            FROM {QuoteIdentifier(collection)}
            WHERE (workspace_id IS NULL OR workspace_id = $1)
              AND length(btrim(text)) > 0
              AND (
                  $2::timestamptz IS NULL
                  OR created_at < CAST($2 AS timestamptz)
                  OR (created_at = CAST($2 AS timestamptz) AND id COLLATE "C" > CAST($3 AS text) COLLATE "C")
              )
            ORDER BY created_at DESC, id COLLATE "C" ASC
            LIMIT $4;
            """,
            [
                normalizedWorkspace,
                position?.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
                position?.Id,
                boundedLimit + 1
            ],
            ct).ConfigureAwait(false);

        var rows = new List<LocalMemoryHit>(boundedLimit + 1);
        foreach (var row in document.RootElement.GetProperty("rows").EnumerateArray())
        {
            // Unlike search, listing rejects the whole page when any row lacks a usable ID, text
            // or timestamp. Such a row could not serve as a cursor position for the next page.
            if (row.ValueKind != JsonValueKind.Object ||
                !row.TryGetProperty("id", out var idProperty) ||
                idProperty.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(idProperty.GetString()) ||
                !row.TryGetProperty("text", out var textProperty) ||
                textProperty.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(textProperty.GetString()) ||
                !row.TryGetProperty("created_at", out var createdAtProperty) ||
                createdAtProperty.ValueKind != JsonValueKind.String ||
                !createdAtProperty.TryGetDateTimeOffset(out var createdAt))
            {
                throw new JsonException("Local memory list returned a row without a stable ID, text, or creation time.");
            }

            var id = idProperty.GetString()!;
            var rawText = textProperty.GetString()!;
            // A null entity_type is reported as "memory". Similarity is 0 because no query vector
            // is involved.
            rows.Add(new LocalMemoryHit(
                id,
                row.GetProperty("entity_type").GetString() ?? "memory",
                row.TryGetProperty("workspace_id", out var workspaceProperty) && workspaceProperty.ValueKind == JsonValueKind.String
                    ? workspaceProperty.GetString()
                    : null,
                MemorySecretFilter.Scrub(rawText).Trim(),
                Similarity: 0d,
                CreatedAt: createdAt));
        }

        // For limit 20 the query asks for 21 rows. If 21 arrive, the extra one is dropped, hasMore
        // is true and the cursor points at the 20th row, so the next page starts with the dropped
        // row.
        var hasMore = rows.Count > boundedLimit;
        if (hasMore)
            rows.RemoveAt(rows.Count - 1);
        var next = hasMore && rows.Count > 0
            ? EncodeListCursor(accountId, normalizedWorkspace, rows[^1].CreatedAt, rows[^1].Id)
            : null;
        return new LocalMemoryListPage(rows, hasMore, next);
    }

    /// <summary>
    /// Builds a version-1 JSON payload holding a scope hash, the UTC creation time in round-trip
    /// form and the row ID, then base64url-encodes it without padding. Oversized IDs or tokens
    /// throw here instead of producing a cursor that DecodeListCursor would refuse.
    /// </summary>
    internal static string EncodeListCursor(
        string accountId,
        string? workspaceId,
        DateTimeOffset createdAt,
        string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        if (id.Length > MaxListCursorIdLength)
            throw new InvalidOperationException("Memory record ID is too large to paginate safely.");

        var normalizedWorkspace = NormalizeOptional(workspaceId);
        var payload = new LocalMemoryListCursor(
            Version: 1,
            Scope: CreateListCursorScope(accountId, normalizedWorkspace),
            CreatedAt: createdAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            Id: id);
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        // Standard base64 becomes URL-safe: padding is removed, '+' becomes '-' and '/' becomes
        // '_'. DecodeListCursor reverses each step.
        var token = Convert.ToBase64String(json)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        if (token.Length > MaxListCursorLength)
            throw new InvalidOperationException("Memory list cursor exceeds the supported size limit.");
        return token;
    }

    /// <summary>
    /// Reverses EncodeListCursor and checks every field. The version must be 1, the scope must
    /// equal the hash for the caller's account and normalized workspace, the time must parse, and
    /// the ID must be non-blank and within the ID cap. Every failure, including bad base64, bad
    /// JSON or numeric overflow, is rethrown as the same FormatException, so callers cannot tell
    /// which check failed.
    /// </summary>
    internal static (DateTimeOffset CreatedAt, string Id) DecodeListCursor(
        string token,
        string accountId,
        string? workspaceId)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > MaxListCursorLength || string.IsNullOrWhiteSpace(accountId))
            throw new FormatException("Memory list cursor is invalid.");
        try
        {
            var encoded = token.Replace('-', '+').Replace('_', '/');
            // An unpadded base64 length with remainder 2 or 3 needs two or one '=' restored, while
            // remainder 1 cannot come from any byte count. For example, a 10-character token gets
            // "==" to reach 12.
            encoded = (encoded.Length % 4) switch
            {
                0 => encoded,
                2 => encoded + "==",
                3 => encoded + "=",
                _ => throw new FormatException()
            };
            using var document = JsonDocument.Parse(Convert.FromBase64String(encoded));
            var root = document.RootElement;
            // A .NET tick is 100 nanoseconds, so the ticks-divisible-by-10 check below keeps the
            // time at whole microseconds. That is the precision PostgreSQL timestamptz stores, and
            // every created_at read back from a row has it.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var versionElement) ||
                versionElement.ValueKind != JsonValueKind.Number ||
                versionElement.GetInt32() != 1 ||
                !root.TryGetProperty("scope", out var scopeElement) ||
                scopeElement.ValueKind != JsonValueKind.String ||
                !string.Equals(scopeElement.GetString(), CreateListCursorScope(accountId, NormalizeOptional(workspaceId)), StringComparison.Ordinal) ||
                !root.TryGetProperty("createdAt", out var createdElement) ||
                createdElement.ValueKind != JsonValueKind.String ||
                !DateTimeOffset.TryParse(
                    createdElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var createdAt) ||
                (createdAt.UtcDateTime.Ticks % 10) != 0 ||
                !root.TryGetProperty("id", out var idElement) ||
                idElement.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(idElement.GetString()) ||
                idElement.GetString()!.Length > MaxListCursorIdLength)
            {
                throw new FormatException("Memory list cursor is invalid for this account and workspace.");
            }

            return (createdAt.ToUniversalTime(), idElement.GetString()!);
        }
        catch (FormatException)
        {
            throw new FormatException("Memory list cursor is invalid for this account and workspace.");
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw new FormatException("Memory list cursor is invalid for this account and workspace.");
        }
    }

    private static string CreateListCursorScope(string accountId, string? workspaceId)
    {
        // Binding is intentionally not secret encryption. The raw account and
        // workspace values never leave this process inside the cursor.
        var raw = accountId + "\n" + (workspaceId ?? string.Empty);
        // The SHA-256 digest of account, newline and workspace (empty when none) is
        // base64url-encoded, so the same pair always yields the same scope string.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Scrubs and trims the text and rejects it if nothing remains. It then stores the text under a
    /// fresh ID made of the entity type, a colon and the 32 hex digits of a new GUID, and returns
    /// that ID. A new ID is generated on every call, so each save adds a row rather than replacing
    /// one.
    /// </summary>
    public async Task<string> SaveCodeNoteAsync(
        string accountId,
        string text,
        string? workspaceId,
        CancellationToken ct,
        string? entityType = null)
    {
        var sanitized = MemorySecretFilter.Scrub(text).Trim();
        if (string.IsNullOrWhiteSpace(sanitized))
            throw new ArgumentException("Memory note cannot be empty.", nameof(text));

        var et = NormalizeEntityType(entityType);
        var (client, collection) = await GetCollectionAsync(accountId, ct).ConfigureAwait(false);
        var record = new LocalMemoryRecord
        {
            Id = $"{et}:{Guid.NewGuid():N}",
            EntityType = et,
            WorkspaceId = NormalizeOptional(workspaceId),
            Text = sanitized,
            CreatedAt = DateTimeOffset.UtcNow,
            Embedding = LocalTextEmbedding.Create(sanitized)
        };

        await UpsertAsync(client, collection, record, ct).ConfigureAwait(false);
        return record.Id;
    }

    /// <summary>
    /// Stores text under a caller-chosen, trimmed ID, so saving the same ID again replaces the
    /// row's type, workspace, text, embedding and creation time. A null entity type defaults to
    /// import-fact. An ID starting with "import-fact:" in any case forces that type, whatever type
    /// was passed.
    /// </summary>
    public async Task<string> SaveFactAsync(
        string accountId,
        string id,
        string? entityType,
        string text,
        string? workspaceId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        var sanitized = MemorySecretFilter.Scrub(text).Trim();
        if (string.IsNullOrWhiteSpace(sanitized))
            throw new ArgumentException("Memory fact cannot be empty.", nameof(text));

        var et = NormalizeEntityType(entityType ?? "import-fact");
        if (id.StartsWith("import-fact:", StringComparison.OrdinalIgnoreCase))
            et = "import-fact";

        var (client, collection) = await GetCollectionAsync(accountId, ct).ConfigureAwait(false);
        var record = new LocalMemoryRecord
        {
            Id = id.Trim(),
            EntityType = et,
            WorkspaceId = NormalizeOptional(workspaceId),
            Text = sanitized,
            CreatedAt = DateTimeOffset.UtcNow,
            Embedding = LocalTextEmbedding.Create(sanitized)
        };

        await UpsertAsync(client, collection, record, ct).ConfigureAwait(false);
        return record.Id;
    }

    /// <summary>
    /// Maps the hyphen and underscore spellings of the three known types to hyphen form,
    /// case-insensitively after trimming. Blank or unknown values become code-note, so rows written
    /// by this class carry one of three entity types.
    /// </summary>
    private static string NormalizeEntityType(string? entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType))
            return "code-note";

        var normalized = entityType.Trim().ToLowerInvariant();
        return normalized switch
        {
            "session-fact" or "session_fact" => "session-fact",
            "import-fact" or "import_fact" => "import-fact",
            "code-note" or "code_note" => "code-note",
            _ => "code-note"
        };
    }

    public void Dispose()
    {
        _client?.Dispose();
        _initLock.Dispose();
    }

    /// <summary>
    /// Drops the client and the prepared-table cache under the init lock. The next call then
    /// rereads the capability, builds a new client and ensures its table again.
    /// </summary>
    public async Task ResetAsync(CancellationToken ct)
    {
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _collections.Clear();
            if (_client is not null)
            {
                _client.Dispose();
                _client = null;
                _capabilityIdentity = null;
            }
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Returns the shared client and the account's table name, creating either as needed. The
    /// capability file is read on every call. The lock-free fast path returns only when the client
    /// exists, was built from the same URL and token, and the table is already prepared. Otherwise,
    /// under the lock, a changed or missing capability replaces the client and forgets all prepared
    /// tables, and then the table is ensured and remembered.
    /// </summary>
    private async Task<(HttpClient Client, string Collection)> GetCollectionAsync(string accountId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        var collection = CollectionName(accountId);
        var capability = LanvedorCellCapabilities.TryReadPgliteCapability(_homeDir)
            ?? throw new InvalidOperationException("Local pgvector memory is unavailable because the PGlite capability file is missing.");
        var capabilityIdentity = capability.ApiUrl + "\n" + capability.Token;

        if (_client is not null &&
            string.Equals(_capabilityIdentity, capabilityIdentity, StringComparison.Ordinal) &&
            _collections.Contains(collection))
        {
            return (_client, collection);
        }

        // The conditions are checked again after taking the lock, because another caller may have
        // rebuilt the client or prepared the table while this one waited.
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_client is null || !string.Equals(_capabilityIdentity, capabilityIdentity, StringComparison.Ordinal))
            {
                _client?.Dispose();
                // The trailing slash makes the relative "exec" and "query" paths append to any
                // path already in ApiUrl instead of replacing its last segment.
                _client = new HttpClient
                {
                    BaseAddress = new Uri(capability.ApiUrl.TrimEnd('/') + "/"),
                    Timeout = TimeSpan.FromSeconds(15)
                };
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", capability.Token);
                _capabilityIdentity = capabilityIdentity;
                _collections.Clear();
            }

            if (!_collections.Contains(collection))
            {
                await EnsureCollectionAsync(_client, collection, ct).ConfigureAwait(false);
                // The table is recorded only after EnsureCollectionAsync succeeds, so a failed
                // creation is retried on the next call.
                _collections.Add(collection);
            }

            return (_client, collection);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Local pgvector memory store could not initialize.");
            throw;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Sends one exec batch that enables the vector extension, then creates the table and its HNSW
    /// cosine index if they are missing. Every statement uses IF NOT EXISTS, so rerunning the batch
    /// after a reset or client change leaves existing rows in place. The index name is derived from
    /// the table name, so each account gets its own index.
    /// </summary>
    private static async Task EnsureCollectionAsync(HttpClient client, string collection, CancellationToken ct)
    {
        var table = QuoteIdentifier(collection);
        var hnsw = QuoteIdentifier(collection + "_embedding_hnsw");
        await ExecAsync(
            client,
            $"""
            CREATE EXTENSION IF NOT EXISTS vector;
            CREATE TABLE IF NOT EXISTS {table} (
                id text PRIMARY KEY,
                entity_type text NOT NULL,
                workspace_id text NULL,
                text text NOT NULL,
                created_at timestamptz NOT NULL,
                embedding vector({EmbeddingDimensions}) NOT NULL
            );
            CREATE INDEX IF NOT EXISTS {hnsw}
                ON {table} USING hnsw (embedding vector_cosine_ops);
            """,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// On an existing ID every column is overwritten, including created_at, so a resaved record
    /// moves to the front of the newest-first list.
    /// </summary>
    private static async Task UpsertAsync(
        HttpClient client,
        string collection,
        LocalMemoryRecord record,
        CancellationToken ct)
    {
        using var _ = await QueryAsync(
            client,
            $"""
            INSERT INTO {QuoteIdentifier(collection)}
                (id, entity_type, workspace_id, text, created_at, embedding)
            VALUES
                ($1, $2, $3, $4, CAST($5 AS timestamptz), CAST($6 AS vector))
            ON CONFLICT (id) DO UPDATE SET
                entity_type = EXCLUDED.entity_type,
                workspace_id = EXCLUDED.workspace_id,
                text = EXCLUDED.text,
                created_at = EXCLUDED.created_at,
                embedding = EXCLUDED.embedding;
            """,
            [
                record.Id,
                record.EntityType,
                record.WorkspaceId,
                record.Text,
                record.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
                FormatEmbedding(record.Embedding)
            ],
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The exec endpoint is sent no parameters, and its response body is ignored once the status is
    /// successful. Anything needing parameters or rows goes through QueryAsync.
    /// </summary>
    private static async Task ExecAsync(HttpClient client, string sql, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(
            "exec",
            new PgliteRequest(sql, []),
            ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it. The HTTP response is disposed
    /// here only after its body is fully parsed.
    /// </summary>
    private static async Task<JsonDocument> QueryAsync(
        HttpClient client,
        string sql,
        object?[] parameters,
        CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(
            "query",
            new PgliteRequest(sql, parameters),
            ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Non-success responses become InvalidOperationException carrying the status code and the raw
    /// response body.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new InvalidOperationException($"PGlite loopback query failed with HTTP {(int)response.StatusCode}: {body}");
    }

    /// <summary>
    /// Writes the vector as a pgvector text literal, such as [0.5,-0.5] for two components.
    /// Round-trip "R" formatting with invariant culture lets values parse back without loss and
    /// without locale-dependent decimal commas.
    /// </summary>
    internal static string FormatEmbedding(ReadOnlyMemory<float> embedding)
        => "[" + string.Join(',', embedding.Span.ToArray().Select(value =>
            value.ToString("R", CultureInfo.InvariantCulture))) + "]";

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any embedded quote. For example, the name
    /// a"b becomes "a""b".
    /// </summary>
    private static string QuoteIdentifier(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Uses the first 20 hex characters (80 bits) of the account's SHA-256 digest, lowercased, so
    /// the raw account ID never appears in SQL and the same account always maps to the same table.
    /// </summary>
    private static string CollectionName(string accountId)
    {
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId))).AsSpan(0, 20);
        return CollectionPrefix + digest.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Null, empty and whitespace all become null, so a blank workspace and no workspace are
    /// treated alike in queries, stored rows and cursor scopes.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private sealed class LocalMemoryRecord
    {
        public string Id { get; init; } = "";
        public string EntityType { get; init; } = "";
        public string? WorkspaceId { get; init; }
        public string Text { get; init; } = "";
        public DateTimeOffset CreatedAt { get; init; }
        public ReadOnlyMemory<float> Embedding { get; init; }
    }

    /// <summary>
    /// Request body for both loopback endpoints, serialized with the property names sql and params.
    /// </summary>
    private sealed record PgliteRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("sql")] string Sql,
        [property: System.Text.Json.Serialization.JsonPropertyName("params")] object?[] Parameters);

    /// <summary>
    /// These JSON names must match the ones DecodeListCursor reads by hand.
    /// </summary>
    private sealed record LocalMemoryListCursor(
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("scope")] string Scope,
        [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")] string CreatedAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id);

    private static class LocalTextEmbedding
    {
        /// <summary>
        /// Uses feature hashing. Each token's SHA-256 picks one of the 384 buckets from its first
        /// four bytes and a sign from the low bit of the fifth, and adds one with that sign. The
        /// sum is then scaled to unit length, so cosine distance reflects shared tokens, and
        /// distinct tokens may collide in a bucket. For "a a" the token lands twice in the same
        /// bucket, giving ±2, which normalizes to ±1.
        /// </summary>
        public static ReadOnlyMemory<float> Create(string text)
        {
            var vector = new float[EmbeddingDimensions];
            foreach (var token in Tokenize(text))
            {
                var digest = SHA256.HashData(Encoding.UTF8.GetBytes(token));
                var bucket = BitConverter.ToUInt32(digest, 0) % EmbeddingDimensions;
                var sign = (digest[4] & 1) == 0 ? 1f : -1f;
                vector[bucket] += sign;
            }

            var magnitude = MathF.Sqrt(vector.Sum(value => value * value));
            // Text with no tokens, or whose signed counts all cancel, keeps the all-zero vector,
            // since there is no length to divide by.
            if (magnitude <= 0)
                return vector;

            for (var index = 0; index < vector.Length; index++)
                vector[index] /= magnitude;

            return vector;
        }

        /// <summary>
        /// Splits the lowercased text into runs of letters, digits, underscore, hyphen and dot, so
        /// "foo.bar_baz-1" is one token while spaces and other punctuation separate tokens. For
        /// example, "Hi, there!" yields hi and there.
        /// </summary>
        private static IEnumerable<string> Tokenize(string text)
        {
            var buffer = new StringBuilder();
            foreach (var ch in text.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.')
                {
                    buffer.Append(ch);
                }
                else if (buffer.Length > 0)
                {
                    yield return buffer.ToString();
                    buffer.Clear();
                }
            }

            if (buffer.Length > 0)
                yield return buffer.ToString();
        }
    }
}
