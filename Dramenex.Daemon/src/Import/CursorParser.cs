/*
 * Reads a Cursor SQLite key-value store and turns its composer records into scan summaries and
 * normalized chat sessions. ScanAsync walks every row whose key starts with the composer prefix
 * and builds one summary from each row's JSON. ParseAsync loads one composer record, walks its
 * header array of bubble ids, fetches each bubble row by a composite key and converts it into
 * user, assistant, tool-call or tool-result messages within the caps. ScanAsync and ParseAsync
 * each open their own connection: immutable URI mode first, then plain read-only, with query_only
 * set in both cases. Malformed rows and bubbles are logged at debug level and skipped, so one bad
 * record does not stop the scan or the parse.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Import;

/// <summary>Parses Cursor IDE's <c>state.vscdb</c> (<c>cursorDiskKV</c> keyspace)
/// into a normalized session. Read-only, immutable URI for active-DB safety.</summary>
public sealed class CursorParser : IImportSourceParser
{
    /// <summary>
    /// Returned by ParseToolArgs when neither params nor rawArgs yields a JSON object, so every
    /// tool call without usable arguments shares this one instance.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> EmptyArgs =
        new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>
    /// HasTimestamp records whether TimestampMs came from the header itself or is the session
    /// fallback, so HeadersAreNewestFirst can ignore fallback values when it judges the order.
    /// </summary>
    private readonly record struct BubbleRef(string BubbleId, long TimestampMs, bool HasTimestamp);

    /// <summary>
    /// ScanAsync's LIKE pattern repeats this prefix as a literal, so the two must change together.
    /// </summary>
    private const string ComposerPrefix = "composerData:";

    private readonly string _stateVscdbPath;
    private readonly ILogger<CursorParser> _logger;

    /// <summary>
    /// The default path is resolved once here, and the file does not have to exist yet.
    /// </summary>
    public CursorParser() : this(DefaultStateVscdbPath())
    {
    }

    public CursorParser(string stateVscdbPath)
        : this(stateVscdbPath, NullLogger<CursorParser>.Instance)
    {
    }

    public CursorParser(string stateVscdbPath, ILogger<CursorParser>? logger)
    {
        // Only null or empty strings are rejected; whether the file exists is checked later by
        // IsAvailable or by opening the connection.
        ArgumentException.ThrowIfNullOrEmpty(stateVscdbPath);
        _stateVscdbPath = stateVscdbPath;
        _logger = logger ?? NullLogger<CursorParser>.Instance;
    }

    public ImportSourceTool Tool => ImportSourceTool.Cursor;

    /// <summary>
    /// ParseAsync does not call this, so parsing a missing database fails when the connection is
    /// opened.
    /// </summary>
    public bool IsAvailable() => File.Exists(_stateVscdbPath);

    public async IAsyncEnumerable<ImportScanEntry> ScanAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // A missing database gives an empty sequence instead of an exception.
        if (!IsAvailable())
        {
            yield break;
        }

        // The connection, command and reader stay open for the whole enumeration and are disposed
        // when the consumer finishes or abandons it.
        await using var conn = await OpenReadOnlyConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM cursorDiskKV WHERE key LIKE $prefix;";
        cmd.Parameters.AddWithValue("$prefix", "composerData:%");

        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var key = reader.GetString(0);
                ImportScanEntry? entry = null;

                // C# forbids yield return inside a try that has a catch, so the entry is built
                // here and yielded after the block.
                try
                {
                    var value = ReadValueAsString(reader, 1);
                    entry = BuildScanEntry(key, value);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The filter lets cancellation propagate, while JSON or decoding errors only
                    // skip this row; a row whose value is NULL becomes an empty string, fails to
                    // parse and lands here.
                    _logger.LogDebug(ex,
                        "CursorParser: skipping malformed composerData row {Key}.", key);
                }

                if (entry is not null)
                {
                    yield return entry;
                }
            }
        }
    }

    public async Task<NormalizedSession> ParseAsync(
        string sourceId, ImportCaps caps, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceId);
        ArgumentNullException.ThrowIfNull(caps);

        await using var conn = await OpenReadOnlyConnectionAsync(ct).ConfigureAwait(false);

        // Composer rows are keyed as the prefix plus the session id, matching the suffix that
        // BuildScanEntry exposes as the source id.
        var composerKey = ComposerPrefix + sourceId;
        var valueJson = await ReadValueByKeyAsync(conn, composerKey, ct).ConfigureAwait(false);
        if (valueJson is null)
        {
            throw new KeyNotFoundException(
                $"Cursor session '{sourceId}' was not found in {_stateVscdbPath}.");
        }

        using var composerDoc = JsonDocument.Parse(valueJson);
        var root = composerDoc.RootElement;

        // Missing fields become an empty title, a createdAt of 0 or an empty cwd, whereas scan
        // entries keep a null title and project path.
        var title = GetStringOrNull(root, "name") ?? string.Empty;
        var createdAt = GetTimestampMs(root, "createdAt");
        var cwd = GetCwd(root) ?? string.Empty;

        var messages = new List<NormalizedMessage>();

        // Without a headers array the session is returned with no messages.
        if (root.TryGetProperty("fullConversationHeadersOnly", out var headers)
            && headers.ValueKind == JsonValueKind.Array)
        {
            foreach (var bubbleRef in ReadBubbleRefs(headers, createdAt))
            {
                ct.ThrowIfCancellationRequested();

                // The cap is checked before each database read so no more rows are fetched once
                // the list is full; AppendBubbleMessages checks again because one bubble can add
                // two messages.
                if (messages.Count >= caps.MaxMessagesPerSession)
                {
                    break;
                }

                string? bubbleJson;
                try
                {
                    // For session abc and bubble x1 the key is "bubbleId:abc:x1".
                    bubbleJson = await ReadValueByKeyAsync(
                        conn, "bubbleId:" + sourceId + ":" + bubbleRef.BubbleId, ct)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex,
                        "CursorParser: failed to read bubble {BubbleId} for session {SourceId}.",
                        bubbleRef.BubbleId, sourceId);
                    continue;
                }

                // A header that points at a missing bubble row is skipped silently, without
                // logging.
                if (bubbleJson is null)
                {
                    continue;
                }

                try
                {
                    AppendBubbleMessages(bubbleJson, bubbleRef.TimestampMs, caps, messages);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex,
                        "CursorParser: skipping malformed bubble {BubbleId} for session {SourceId}.",
                        bubbleRef.BubbleId, sourceId);
                }
            }
        }

        return new NormalizedSession(
            ImportSourceTool.Cursor,
            sourceId,
            cwd,
            title,
            createdAt,
            messages);
    }

    /// <summary>
    /// messageCount is the length of the header array, including headers without a bubble id, so it
    /// can differ from the number of messages ParseAsync produces. ApproxBytes is the character
    /// length of the decoded string, which equals its byte size only for ASCII content.
    /// </summary>
    private static ImportScanEntry BuildScanEntry(string key, string value)
    {
        var sourceId = KeySuffix(key, ComposerPrefix);
        using var doc = JsonDocument.Parse(value);
        var root = doc.RootElement;

        var title = GetStringOrNull(root, "name");
        var createdAt = GetTimestampMs(root, "createdAt");
        // Falls back to createdAt, which is itself 0 when absent.
        var updatedAt = TryGetTimestampMs(root, "lastUpdatedAt", out var lastUpdatedMs)
            ? lastUpdatedMs
            : createdAt;
        var projectPath = GetCwd(root);
        var messageCount = GetHeaderCount(root);

        return new ImportScanEntry(
            ImportSourceTool.Cursor,
            sourceId,
            projectPath,
            title,
            createdAt,
            updatedAt,
            messageCount,
            ApproxBytes: value.Length);
    }

    /// <summary>
    /// A bubble of type 2 with a toolFormerData object becomes tool messages; any other bubble with
    /// non-empty text becomes one message, user for type 1 and assistant for every other type,
    /// including a missing type read as 0.
    /// </summary>
    private static void AppendBubbleMessages(
        string bubbleJson,
        long fallbackTimestampMs,
        ImportCaps caps,
        List<NormalizedMessage> messages)
    {
        using var doc = JsonDocument.Parse(bubbleJson);
        var root = doc.RootElement;

        var bubbleType = GetInt(root, "type");
        // A timestamp on the bubble itself takes precedence over the one from its header.
        var timestampMs = GetBubbleTimestampMs(root, fallbackTimestampMs);

        if (bubbleType == 2
            && root.TryGetProperty("toolFormerData", out var tfd)
            && tfd.ValueKind == JsonValueKind.Object)
        {
            AppendToolMessages(tfd, timestampMs, caps, messages);
            // The text field of a tool bubble is ignored once its tool data is used.
            return;
        }

        var text = GetStringOrNull(root, "text");
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (messages.Count >= caps.MaxMessagesPerSession)
        {
            return;
        }

        var role = bubbleType == 1 ? NormalizedRole.User : NormalizedRole.Assistant;
        messages.Add(new NormalizedMessage(
            role, timestampMs, Truncate(text, caps.MaxTextChars), null, null));
    }

    /// <summary>
    /// Emits a ToolCall and, when there is result text, a ToolResult carrying the same id and
    /// timestamp. Because the cap is checked before each add, a call can be kept without its result
    /// when only one slot remains.
    /// </summary>
    private static void AppendToolMessages(
        JsonElement tfd,
        long timestampMs,
        ImportCaps caps,
        List<NormalizedMessage> messages)
    {
        // A missing id becomes an empty string, so the call and its result still carry equal ids.
        var toolCallId = GetStringOrNull(tfd, "toolCallId") ?? string.Empty;
        // Uses name when present, otherwise tool, otherwise an empty string.
        var name = GetStringOrNull(tfd, "name") ?? GetStringOrNull(tfd, "tool") ?? string.Empty;
        var args = ParseToolArgs(tfd);

        if (messages.Count >= caps.MaxMessagesPerSession)
        {
            return;
        }

        messages.Add(new NormalizedMessage(
            NormalizedRole.ToolCall,
            timestampMs,
            null,
            new NormalizedToolCall(toolCallId, name, args),
            null));

        var resultText = GetResultText(tfd);
        if (string.IsNullOrEmpty(resultText))
        {
            return;
        }

        if (messages.Count >= caps.MaxMessagesPerSession)
        {
            return;
        }

        var status = GetStringOrNull(tfd, "status");
        // For example, status "Error" gives true through the case-insensitive match, while an
        // error value of "" or {} on its own gives false.
        var isError = HasNonEmpty(tfd, "error")
                      || string.Equals(status, "error", StringComparison.OrdinalIgnoreCase);

        messages.Add(new NormalizedMessage(
            NormalizedRole.ToolResult,
            timestampMs,
            null,
            null,
            new NormalizedToolResult(
                toolCallId,
                Truncate(resultText, caps.MaxToolResultChars) ?? string.Empty,
                isError)));
    }

    /// <summary>
    /// Tries sources in order: params as a JSON-object string, then rawArgs as a JSON-object string
    /// or an inline object. A params string that is not an object falls through to rawArgs.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> ParseToolArgs(JsonElement tfd)
    {
        if (tfd.TryGetProperty("params", out var @params)
            && @params.ValueKind == JsonValueKind.String)
        {
            var parsed = TryParseObjectString(@params.GetString());
            if (parsed is not null)
            {
                return parsed;
            }
        }

        if (tfd.TryGetProperty("rawArgs", out var rawArgs))
        {
            if (rawArgs.ValueKind == JsonValueKind.String)
            {
                var parsed = TryParseObjectString(rawArgs.GetString());
                if (parsed is not null)
                {
                    return parsed;
                }
            }
            else if (rawArgs.ValueKind == JsonValueKind.Object)
            {
                return ToDictionary(rawArgs);
            }
        }

        return EmptyArgs;
    }

    /// <summary>
    /// String results are returned unchanged, missing or null results give null, and any other kind
    /// keeps its raw JSON text; for example {"ok":true} becomes that exact text.
    /// </summary>
    private static string? GetResultText(JsonElement tfd)
    {
        if (!tfd.TryGetProperty("result", out var result))
        {
            return null;
        }

        return result.ValueKind switch
        {
            JsonValueKind.String => result.GetString(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => result.GetRawText(),
        };
    }

    /// <summary>
    /// Returns null for blank input, invalid JSON or a root that is not an object.
    /// </summary>
    private static IReadOnlyDictionary<string, object?>? TryParseObjectString(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The element is converted into plain objects before the using block disposes the
            // document, which is what keeps the values valid after this method returns.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? ToDictionary(doc.RootElement)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IReadOnlyDictionary<string, object?> ToDictionary(JsonElement obj)
    {
        // A repeated property name overwrites the earlier one through the indexer instead of
        // throwing.
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var prop in obj.EnumerateObject())
        {
            dict[prop.Name] = JsonElementToObject(prop.Value);
        }

        return dict;
    }

    /// <summary>
    /// Numbers become long when they fit and double otherwise, so 3 gives 3L and 3.5 gives 3.5;
    /// arrays become List of object and JSON null becomes null.
    /// </summary>
    private static object? JsonElementToObject(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Object => ToDictionary(el),
        JsonValueKind.Array => el.EnumerateArray().Select(JsonElementToObject).ToList(),
        _ => null,
    };

    /// <summary>
    /// Numbers and other non-string values give null rather than their text.
    /// </summary>
    private static string? GetStringOrNull(JsonElement obj, string prop) =>
        obj.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values all give 0.
    /// </summary>
    private static int GetInt(JsonElement obj, string prop) =>
        obj.TryGetProperty(prop, out var el)
        && el.ValueKind == JsonValueKind.Number
        && el.TryGetInt32(out var v)
            ? v
            : 0;

    /// <summary>
    /// Headers without a bubble id are dropped, and headers without a timestamp take the session's
    /// createdAt as a fallback.
    /// </summary>
    private static IReadOnlyList<BubbleRef> ReadBubbleRefs(JsonElement headers, long fallbackTimestampMs)
    {
        var refs = new List<BubbleRef>();
        foreach (var header in headers.EnumerateArray())
        {
            var bubbleId = GetStringOrNull(header, "bubbleId");
            if (string.IsNullOrEmpty(bubbleId))
            {
                continue;
            }

            var hasTimestamp = TryGetBestTimestampMs(header, out var ts);
            refs.Add(new BubbleRef(bubbleId, hasTimestamp ? ts : fallbackTimestampMs, hasTimestamp));
        }

        // If headers carry timestamps in newest-first order, normalize to ascending.
        if (HeadersAreNewestFirst(refs))
        {
            // The reversal covers the whole list, including entries whose timestamps were
            // fallbacks.
            refs.Reverse();
        }

        return refs;
    }

    /// <summary>
    /// Compares only the first and last real timestamps: 300, none, 100 counts as newest-first,
    /// disorder in the middle is not seen, and a single stamped entry gives first equal to last and
    /// therefore false.
    /// </summary>
    private static bool HeadersAreNewestFirst(IReadOnlyList<BubbleRef> refs)
    {
        long? first = null;
        long? last = null;
        foreach (var r in refs)
        {
            if (r.HasTimestamp)
            {
                first ??= r.TimestampMs;
                last = r.TimestampMs;
            }
        }

        return first is not null && last is not null && first > last;
    }

    private static long GetBubbleTimestampMs(JsonElement root, long fallbackTimestampMs) =>
        TryGetBestTimestampMs(root, out var ms) ? ms : fallbackTimestampMs;

    /// <summary>
    /// The first field that parses wins, so a createdAt that is present but unparseable falls
    /// through to timestamp and then time.
    /// </summary>
    private static bool TryGetBestTimestampMs(JsonElement obj, out long ms) =>
        TryGetTimestampMs(obj, "createdAt", out ms)
        || TryGetTimestampMs(obj, "timestamp", out ms)
        || TryGetTimestampMs(obj, "time", out ms);

    private static long GetTimestampMs(JsonElement obj, string prop) =>
        TryGetTimestampMs(obj, prop, out var ms) ? ms : 0;

    /// <summary>
    ///     Accepts epoch-millisecond integers/strings or ISO-8601 timestamps, normalized
    ///     to epoch milliseconds. Returns <see langword="false"/> when absent/unparseable.
    /// </summary>
    private static bool TryGetTimestampMs(JsonElement obj, string prop, out long ms)
    {
        // The out value is set first so that every false return leaves it at 0.
        ms = 0;
        if (!obj.TryGetProperty(prop, out var el))
        {
            return false;
        }

        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                if (el.TryGetInt64(out var l))
                {
                    ms = l;
                    return true;
                }

                if (el.TryGetDouble(out var d))
                {
                    // Fractional numbers fail TryGetInt64 and are cast with truncation toward
                    // zero, so 1234.7 becomes 1234.
                    ms = (long)d;
                    return true;
                }

                return false;

            case JsonValueKind.String:
                var s = el.GetString();
                // A numeric string such as "1700" gives 1700; if it fails, TryParse resets ms to 0
                // before the date attempt.
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms))
                {
                    return true;
                }

                // A date string without an offset is read as UTC; one with an offset is converted
                // to UTC before its milliseconds are taken.
                if (DateTimeOffset.TryParse(
                        s,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var dto))
                {
                    ms = dto.ToUnixTimeMilliseconds();
                    return true;
                }

                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Takes the first trackedGitRepos entry whose repoPath is non-empty and returns null when
    /// there is none.
    /// </summary>
    private static string? GetCwd(JsonElement root)
    {
        if (root.TryGetProperty("trackedGitRepos", out var repos)
            && repos.ValueKind == JsonValueKind.Array)
        {
            foreach (var repo in repos.EnumerateArray())
            {
                var repoPath = GetStringOrNull(repo, "repoPath");
                if (!string.IsNullOrEmpty(repoPath))
                {
                    return repoPath;
                }
            }
        }

        return null;
    }

    private static int GetHeaderCount(JsonElement root) =>
        root.TryGetProperty("fullConversationHeadersOnly", out var headers)
        && headers.ValueKind == JsonValueKind.Array
            ? headers.GetArrayLength()
            : 0;

    private static bool HasNonEmpty(JsonElement obj, string prop)
    {
        if (!obj.TryGetProperty(prop, out var el))
        {
            return false;
        }

        // Null, empty strings, empty objects and empty arrays count as absent.
        return el.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => false,
            JsonValueKind.String => !string.IsNullOrEmpty(el.GetString()),
            JsonValueKind.Object => el.EnumerateObject().Any(),
            JsonValueKind.Array => el.GetArrayLength() > 0,
            _ => true,
        };
    }

    /// <summary>
    /// A key without the prefix is returned unchanged.
    /// </summary>
    private static string KeySuffix(string key, string prefix) =>
        key.StartsWith(prefix, StringComparison.Ordinal) ? key[prefix.Length..] : key;

    /// <summary>
    /// The unsigned casts turn a negative max into a huge value, so it never truncates; max 5 on
    /// "abcdefgh" gives "abcde", and max -1 leaves the string as it is.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s is not null && (uint)max < (uint)s.Length ? s[..max] : s;

    /// <summary>
    /// TEXT values come back as strings, BLOB values are decoded as UTF-8, and NULL or any other
    /// type gives an empty string.
    /// </summary>
    private static string ReadValueAsString(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        var raw = reader.GetValue(ordinal);
        return raw switch
        {
            string s => s,
            byte[] b => Encoding.UTF8.GetString(b),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Returns null only when no row exists, which keeps a missing key separate from an empty
    /// value.
    /// </summary>
    private static async Task<string?> ReadValueByKeyAsync(
        SqliteConnection conn, string key, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM cursorDiskKV WHERE key = $key LIMIT 1;";
        cmd.Parameters.AddWithValue("$key", key);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        return ReadValueAsString(reader, 0);
    }

    /// <summary>
    /// conn is cleared just before the return, so the finally block disposes it only on failure and
    /// the caller owns the returned connection.
    /// </summary>
    private async Task<SqliteConnection> OpenReadOnlyConnectionAsync(CancellationToken ct)
    {
        SqliteConnection? conn = null;
        try
        {
            try
            {
                conn = new SqliteConnection(BuildImmutableConnectionString(_stateVscdbPath));
                await conn.OpenAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "CursorParser: immutable open failed; retrying plain read-only.");
                // conn is still null if the constructor itself threw.
                if (conn is not null)
                {
                    await conn.DisposeAsync().ConfigureAwait(false);
                }

                conn = new SqliteConnection(BuildReadOnlyConnectionString(_stateVscdbPath));
                // Errors from this fallback open propagate to the caller.
                await conn.OpenAsync(ct).ConfigureAwait(false);
            }

            // Defence in depth against any stray write attempt on the active DB.
            await using var pragma = conn.CreateCommand();
            pragma.CommandText = "PRAGMA query_only=1;";
            await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            var opened = conn;
            conn = null;
            return opened;
        }
        finally
        {
            if (conn is not null)
            {
                await conn.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static string BuildReadOnlyConnectionString(string path) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
        }.ToString();

    /// <summary>
    ///     Immutable URI mode avoids touching the live WAL while Cursor runs.
    /// </summary>
    private static string BuildImmutableConnectionString(string path)
    {
        // Path.GetFullPath is needed because Uri rejects a relative path with UriFormatException.
        var uri = new Uri(Path.GetFullPath(path)).AbsoluteUri + "?immutable=1";
        return new SqliteConnectionStringBuilder
        {
            DataSource = uri,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
        }.ToString();
    }

    private static string DefaultStateVscdbPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Cursor",
        "User",
        "globalStorage",
        "state.vscdb");
}
