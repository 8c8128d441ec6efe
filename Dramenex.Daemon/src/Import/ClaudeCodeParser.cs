using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Import;

/// <summary>
/// Source parser for Claude Code session transcripts (<c>~/.claude/projects/**</c>), used by the
/// Archive manager's "Import from…" flow. Claude Code writes one <c>&lt;uuid&gt;.jsonl</c> transcript per
/// session; this reads those files and normalizes each root <c>user</c>/<c>assistant</c> event into a
/// <see cref="NormalizedSession"/>.
///
/// The source id handed to <see cref="ParseAsync"/> is <c>&lt;project-dir&gt;/&lt;uuid&gt;</c>, matching
/// <see cref="ImportScanEntry.SourceId"/> emitted by <see cref="ScanAsync"/> — the opaque id both the dialog
/// and the transfer step carry (<c>docs/cli-archive-import.md</c>). The project dir is the (lossy,
/// percent/dash-encoded) cwd folder; it is only used to locate the file and as a cwd fallback (the decode is
/// informational only, so it never has to be exact).
///
/// Best-effort: tool round-trips are flattened into <c>user</c>-role <see cref="NormalizedRole.ToolResult"/>
/// messages and the nested tool-call JSON schema is parsed leniently across Claude Code versions. Malformed
/// lines are skipped, never failed on. Caps (<see cref="ImportCaps"/>) are enforced per field/message, plus a
/// hard skip of any transcript over <see cref="ImportCaps.MaxSourceFileBytes"/> — a loud, stated limit per
/// <c>docs/cli-conventions.md</c>.
/// </summary>
public sealed class ClaudeCodeParser : IImportSourceParser
{
    /// <summary>Max chars of the derived session title (the parser owns the title; the service stores verbatim).</summary>
    private const int TitleMaxChars = 80;

    private readonly string _projectsRoot;
    private readonly ILogger<ClaudeCodeParser> _logger;

    // Empty arg bag (singleton) so tool_call messages without an "input" object never allocate per-message
    // dictionaries: a transcript can carry tens of thousands of user/tool_result/assistant-text turns, each
    // of which would otherwise allocate a fresh empty dictionary that the service and backing store hold
    // (and, for archived sessions, deep-copy) for the life of that session.
    private static readonly IReadOnlyDictionary<string, object?> EmptyArgs =
        new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>Creates a parser over the default Claude home (<c>~/.claude</c>).</summary>
    public ClaudeCodeParser() : this(DefaultClaudeHomeDir()) { }

    /// <summary>Creates a parser over the default Claude home directory, reporting diagnostics via <paramref name="logger"/>.</summary>
    public ClaudeCodeParser(ILogger<ClaudeCodeParser>? logger) : this(DefaultClaudeHomeDir(), logger) { }

    /// <summary>Creates a parser rooted at <paramref name="claudeHomeDir"/> (the <c>.claude</c> directory; tests inject a temp dir).</summary>
    internal ClaudeCodeParser(string claudeHomeDir, ILogger<ClaudeCodeParser>? logger = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(claudeHomeDir);
        // All scanning and parsing is confined to the projects subfolder of the given home dir.
        _projectsRoot = Path.Combine(claudeHomeDir, "projects");
        _logger = logger ?? NullLogger<ClaudeCodeParser>.Instance;
    }

    /// <inheritdoc />
    public ImportSourceTool Tool => ImportSourceTool.Claude;

    /// <inheritdoc />
    public bool IsAvailable() => Directory.Exists(_projectsRoot);

    /// <inheritdoc />
    public async IAsyncEnumerable<ImportScanEntry> ScanAsync([EnumeratorCancellation] CancellationToken ct)
    {
        if (!Directory.Exists(_projectsRoot))
        {
            yield break;
        }

        // Each subdirectory of projects/ is one (encoded) cwd; each *.jsonl directly inside it is one session.
        foreach (var projectDir in SafeGetDirectories(_projectsRoot))
        {
            ct.ThrowIfCancellationRequested();

            // The trailing separator is trimmed first, because GetFileName of a path ending in a
            // separator returns an empty string.
            var projectName = Path.GetFileName(projectDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            foreach (var file in SafeGetJsonlFiles(projectDir))
            {
                ct.ThrowIfCancellationRequested();

                ImportScanEntry? entry = null;
                try
                {
                    entry = await BuildScanEntryAsync(projectName, file, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One unreadable file must not abort the whole scan — skip it, debug-log.
                    _logger.LogDebug(ex, "Import scan: skipping unreadable Claude session file {File}", file);
                }

                if (entry is not null)
                {
                    yield return entry;
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task<NormalizedSession> ParseAsync(string sourceId, ImportCaps caps, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceId);
        ArgumentNullException.ThrowIfNull(caps);

        var (dirName, uuid) = SplitSourceId(sourceId);
        // This is built only after SplitSourceId has validated both parts.
        var file = Path.Combine(_projectsRoot, dirName, uuid + ".jsonl");
        var info = new FileInfo(file);
        if (!info.Exists)
        {
            throw new FileNotFoundException($"Claude Code session not found for source id '{sourceId}'.", file);
        }

        // A cap of 0 or less disables the size check. The check runs on the file length before any
        // read, so an oversized file is rejected without being opened.
        if (caps.MaxSourceFileBytes > 0 && info.Length > caps.MaxSourceFileBytes)
        {
            throw new ImportSourceTooLargeException(
                $"Claude Code session '{sourceId}' is {info.Length.ToString(CultureInfo.InvariantCulture)} bytes, " +
                $"exceeding the import cap of {caps.MaxSourceFileBytes.ToString(CultureInfo.InvariantCulture)} bytes.");
        }

        var messages = new List<NormalizedMessage>();
        string? cwd = null;
        string? title = null;
        long createdAtMs = 0;
        var haveCreatedAt = false;

        // FileShare.ReadWrite lets the transcript be read while another process still has it open
        // for writing.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
        {
            // The cap is checked per line and again per block inside the mappers, so the list
            // never grows past MaxMessagesPerSession. A cap of 0 stops before the first line and
            // yields an empty session.
            if (messages.Count >= caps.MaxMessagesPerSession)
            {
                break;
            }

            // Whitespace-only lines are skipped here. The scan count skips only zero-length lines.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(line);
            }
            catch (JsonException)
            {
                // JsonException covers both invalid JSON and an empty document, so one bad line
                // never aborts the transcript.
                continue; // malformed line — skip, never fail the whole transcript
            }

            // Each line's document is disposed before the next line is parsed, so its pooled
            // buffers are returned per line, not held for the whole file.
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var type = GetStringProp(root, "type");
                if (type is null)
                {
                    continue;
                }

                // This runs before the type switch, so the first line carrying a cwd wins, even a
                // system or summary line that is not itself mapped.
                cwd ??= GetStringProp(root, "cwd");

                // Any typed line can set createdAt here, including kinds the switch below skips.
                var ts = TryGetTimestampMs(root);
                if (!haveCreatedAt && ts.HasValue)
                {
                    createdAtMs = ts.Value;
                    haveCreatedAt = true;
                }

                // A line without a parseable timestamp inherits the first timestamp seen. Lines
                // before any timestamped line get 0, because createdAtMs is still unset.
                var tsMs = ts ?? createdAtMs;

                switch (type)
                {
                    case "user":
                        MapUserLine(root, tsMs, caps, messages, ref title);
                        break;
                    case "assistant":
                        MapAssistantLine(root, tsMs, caps, messages);
                        break;
                        // system/summary/file-history-snapshot/permission-mode/attachment/progress are skipped.
                }
            }
        }

        // The project dir name is only used when no line supplied a cwd.
        cwd ??= DecodeCwdFromDir(dirName); // informational fallback only; never load-bearing
        if (!haveCreatedAt)
        {
            createdAtMs = new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeMilliseconds();
        }

        var materialized = BuildTitle(title, uuid);
        return new NormalizedSession(ImportSourceTool.Claude, sourceId, cwd, materialized, createdAtMs, messages);
    }

    // ------------------------------------------------------------------ scan helpers

    /// <summary>Builds one lightweight <see cref="ImportScanEntry"/> for a session file without a full parse.</summary>
    private async Task<ImportScanEntry?> BuildScanEntryAsync(string dirName, string file, CancellationToken ct)
    {
        var info = new FileInfo(file);
        var uuid = Path.GetFileNameWithoutExtension(file);
        var sourceId = dirName + "/" + uuid;
        var fileMtimeMs = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();

        var count = 0;
        string? firstUserLine = null;
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream))
        {
            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                // The count is of non-empty lines, including lines the parse would skip, so it
                // need not equal the number of imported messages.
                count++;
                // This holds the first non-empty line whatever its type. A title is taken from it
                // only when that line is a user line.
                firstUserLine ??= line;
            }
        }

        string? cwd = null;
        string? title = null;
        // Without a timestamp on the first line, the scan uses last-write time. ParseAsync instead
        // falls back to the file's creation time.
        long createdAtMs = fileMtimeMs;
        if (firstUserLine is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(firstUserLine);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    cwd = GetStringProp(root, "cwd");
                    createdAtMs = TryGetTimestampMs(root) ?? fileMtimeMs;
                    title = TryGetUserTitleFromLine(root);
                }
            }
            catch (JsonException)
            {
                // first line unreadable — fall back to decoded cwd / uuid-derived title below
            }
        }

        cwd ??= DecodeCwdFromDir(dirName);
        return new ImportScanEntry(
            ImportSourceTool.Claude,
            sourceId,
            cwd,
            BuildTitle(title, uuid),
            createdAtMs,
            fileMtimeMs,
            count,
            info.Length,
            false);
    }

    // ------------------------------------------------------------------ normalization

    /// <summary>Maps a root <c>user</c> line, flattening any tool_result round-trips into an assistant-invisible <see cref="NormalizedRole.ToolResult"/> row.</summary>
    private static void MapUserLine(JsonElement root, long tsMs, ImportCaps caps, List<NormalizedMessage> messages, ref string? title)
    {
        if (!TryGetMessageContent(root, out var content))
        {
            return;
        }

        if (content.ValueKind == JsonValueKind.String)
        {
            var text = content.GetString() ?? string.Empty;
            // The first user text wins even when it is empty. Later user text cannot replace it,
            // and BuildTitle then falls back to the uuid.
            title ??= text;
            // The caller checks the cap only before this line, so this single-message path checks
            // it again.
            if (messages.Count < caps.MaxMessagesPerSession)
            {
                messages.Add(new NormalizedMessage(NormalizedRole.User, tsMs, Truncate(text, caps.MaxTextChars), null, null));
            }
            return;
        }

        if (content.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var block in content.EnumerateArray())
        {
            if (messages.Count >= caps.MaxMessagesPerSession)
            {
                return;
            }

            if (block.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            switch (GetStringProp(block, "type"))
            {
                case "text":
                    var text = GetStringProp(block, "text") ?? string.Empty;
                    title ??= text;
                    messages.Add(new NormalizedMessage(NormalizedRole.User, tsMs, Truncate(text, caps.MaxTextChars), null, null));
                    break;
                case "tool_result":
                    // Tool results never feed the title; only text blocks and string content do.
                    var toolUseId = GetStringProp(block, "tool_use_id") ?? string.Empty;
                    var resultText = block.TryGetProperty("content", out var resultContent)
                        ? FlattenContentText(resultContent) : string.Empty;
                    // Only a literal JSON true marks an error; a missing flag, false, or a string
                    // "true" all give false.
                    var isError = block.TryGetProperty("is_error", out var errEl) && errEl.ValueKind == JsonValueKind.True;
                    messages.Add(new NormalizedMessage(
                        NormalizedRole.ToolResult, tsMs, null, null,
                        new NormalizedToolResult(toolUseId, Truncate(resultText, caps.MaxToolResultChars), isError)));
                    break;
                    // image/other block kinds on user lines are skipped (v1: text + tool results only).
            }
        }
    }

    /// <summary>Maps a root <c>assistant</c> line: <c>text</c>, <c>thinking</c> and <c>tool_use</c> content blocks.</summary>
    private static void MapAssistantLine(JsonElement root, long tsMs, ImportCaps caps, List<NormalizedMessage> messages)
    {
        if (!TryGetMessageContent(root, out var content))
        {
            return;
        }

        if (content.ValueKind == JsonValueKind.String)
        {
            if (messages.Count < caps.MaxMessagesPerSession)
            {
                messages.Add(new NormalizedMessage(NormalizedRole.Assistant, tsMs, Truncate(content.GetString() ?? string.Empty, caps.MaxTextChars), null, null));
            }
            return;
        }

        if (content.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var block in content.EnumerateArray())
        {
            if (messages.Count >= caps.MaxMessagesPerSession)
            {
                return;
            }

            if (block.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            switch (GetStringProp(block, "type"))
            {
                case "text":
                    messages.Add(new NormalizedMessage(NormalizedRole.Assistant, tsMs, Truncate(GetStringProp(block, "text") ?? string.Empty, caps.MaxTextChars), null, null));
                    break;
                case "thinking":
                    messages.Add(new NormalizedMessage(NormalizedRole.Thinking, tsMs, Truncate(GetStringProp(block, "thinking") ?? string.Empty, caps.MaxTextChars), null, null));
                    break;
                case "tool_use":
                    var toolId = GetStringProp(block, "id") ?? string.Empty;
                    var name = GetStringProp(block, "name") ?? string.Empty;
                    var args = block.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Object
                        ? ToArgs(input) : EmptyArgs;
                    messages.Add(new NormalizedMessage(NormalizedRole.ToolCall, tsMs, null, new NormalizedToolCall(toolId, name, args), null));
                    break;
            }
        }
    }

    /// <summary>The Claude transcript nests the model turn under <c>message</c>; returns its <c>content</c> element when present.</summary>
    private static bool TryGetMessageContent(JsonElement root, out JsonElement content)
    {
        if (root.TryGetProperty("message", out var message)
            && message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("content", out content))
        {
            return true;
        }
        content = default;
        return false;
    }

    /// <summary>For the scan preview: the session title candidate = the first root <c>user</c> message's text, else null.</summary>
    private static string? TryGetUserTitleFromLine(JsonElement root)
    {
        if (GetStringProp(root, "type") != "user" || !TryGetMessageContent(root, out var content))
        {
            return null;
        }

        if (content.ValueKind == JsonValueKind.String)
        {
            return content.GetString();
        }

        if (content.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in content.EnumerateArray())
            {
                if (block.ValueKind == JsonValueKind.Object && GetStringProp(block, "type") == "text")
                {
                    return GetStringProp(block, "text");
                }
            }
        }

        return null;
    }

    /// <summary>Flattens a tool result <c>content</c> value (string, or an array of text blocks) to plain text.</summary>
    private static string FlattenContentText(JsonElement content)
    {
        switch (content.ValueKind)
        {
            case JsonValueKind.String:
                return content.GetString() ?? string.Empty;
            case JsonValueKind.Array:
                var sb = new StringBuilder();
                foreach (var block in content.EnumerateArray())
                {
                    if (block.ValueKind == JsonValueKind.Object && GetStringProp(block, "type") == "text")
                    {
                        var t = GetStringProp(block, "text");
                        if (!string.IsNullOrEmpty(t))
                        {
                            // Non-empty text blocks are joined by newlines and other block kinds
                            // are dropped. For example, [text "a", image, text "b"] gives "a\nb".
                            if (sb.Length > 0) sb.Append('\n');
                            sb.Append(t);
                        }
                    }
                }
                return sb.ToString();
            default:
                return string.Empty;
        }
    }

    /// <summary>Converts a tool_use <c>input</c> object element to a plain <see cref="Dictionary{TKey,TValue}"/> bag of CLR scalars/collections.</summary>
    private static IReadOnlyDictionary<string, object?> ToArgs(JsonElement input)
    {
        // Ordinal keys keep argument names case-sensitive, exactly as written in the transcript.
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var prop in input.EnumerateObject())
        {
            dict[prop.Name] = JsonElementToObject(prop.Value);
        }
        return dict;
    }

    private static object? JsonElementToObject(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var p in el.EnumerateObject())
                {
                    obj[p.Name] = JsonElementToObject(p.Value);
                }
                return obj;
            case JsonValueKind.Array:
                var list = new List<object?>();
                foreach (var item in el.EnumerateArray())
                {
                    list.Add(JsonElementToObject(item));
                }
                return list;
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Integers that fit in Int64 come back as long, and anything else as double. For
                // example, 3 gives 3L, while 3.5 and 1e20 give doubles.
                return el.TryGetInt64(out var l) ? (object?)l : el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                // JSON null (and any other kind) maps to a null value, so the key is still present
                // in the bag.
                return null;
        }
    }

    // ------------------------------------------------------------------ misc helpers

    private static string? GetStringProp(JsonElement obj, string name)
    {
        // A property of the wrong JSON type reads as absent. For example, "type": 5 returns null,
        // and the caller skips the line.
        if (obj.ValueKind != JsonValueKind.Object
            || !obj.TryGetProperty(name, out var el)
            || el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return el.GetString();
    }

    /// <summary>Parses the line's ISO-8601 UTC <c>timestamp</c> into epoch ms, or null when absent/unparseable.</summary>
    private static long? TryGetTimestampMs(JsonElement root)
    {
        var ts = GetStringProp(root, "timestamp");
        if (ts is null)
        {
            return null;
        }

        // DateTimeOffset.TryParse handles the trailing `Z` (and an offset), so no manual suffix rewrite is
        // needed; AdjustToUniversal normalizes the result to UTC and AssumeUniversal covers a (non-standard)
        // offset-less stamp.
        return DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.ToUnixTimeMilliseconds()
            : null;
    }

    /// <summary>Truncates to <paramref name="maxChars"/> with an explicit marker (loud, stated limit); <c>-1</c> disables.</summary>
    private static string Truncate(string text, int maxChars)
    {
        if (maxChars < 0 || text.Length <= maxChars)
        {
            return text;
        }
        // For example, 150 chars with maxChars 100 keep the first 100 plus " … [truncated 50
        // chars]". A cap of 0 returns only the marker; any negative cap returns the text
        // unchanged.
        var more = text.Length - maxChars;
        return text.Substring(0, maxChars) + " … [truncated " + more.ToString(CultureInfo.InvariantCulture) + " chars]";
    }

    /// <summary>Materialized session title: whitespace-collapsed first user text, ellipsis-truncated past 80 chars, else the uuid.</summary>
    private static string BuildTitle(string? text, string fallback)
    {
        var title = string.IsNullOrWhiteSpace(text) ? fallback : text!;
        // Each line-ending sequence becomes one space, for example "a\r\nb" becomes "a b".
        // Trimming can then leave nothing, which the next check handles.
        title = title.ReplaceLineEndings(" ").Trim();
        if (title.Length == 0)
        {
            title = fallback;
        }

        // Keeps 79 characters and appends one ellipsis character, so a 100-char title becomes
        // exactly 80 (TitleMaxChars).
        return title.Length > TitleMaxChars
            ? title.Substring(0, TitleMaxChars - 1) + "…"
            : title;
    }

    /// <summary>Splits a <c>&lt;project-dir&gt;/&lt;uuid&gt;</c> source id, rejecting path-traversal components.</summary>
    private static (string DirName, string Uuid) SplitSourceId(string sourceId)
    {
        // Only the first slash splits the id, so "proj/abc" yields ("proj", "abc"), and any later
        // slash lands in the uuid and is rejected below. This check rejects a missing slash, a
        // leading slash (empty dir) and a trailing slash (empty uuid).
        var slash = sourceId.IndexOf('/');
        if (slash <= 0 || slash >= sourceId.Length - 1)
        {
            throw new ArgumentException($"Invalid Claude source id '{sourceId}'. Expected '<project-dir>/<session-uuid>'.", nameof(sourceId));
        }

        var dirName = sourceId.Substring(0, slash);
        var uuid = sourceId.Substring(slash + 1);
        // Rejecting "..", '/' and '\\' in either part keeps the combined path one directory below
        // projects/, so an id can never name a file elsewhere.
        if (dirName.Contains("..", StringComparison.Ordinal)
            || uuid.Contains("..", StringComparison.Ordinal)
            || dirName.Contains('\\') || dirName.Contains('/')
            || uuid.Contains('\\') || uuid.Contains('/'))
        {
            throw new ArgumentException($"Invalid Claude source id '{sourceId}'.", nameof(sourceId));
        }

        return (dirName, uuid);
    }

    /// <summary>
    /// Cwd fallback for a Claude project-dir name. This is never load-bearing (the service falls back
    /// to the terminal's cwd for an empty source cwd); the dir name is returned unchanged.
    /// </summary>
    private static string DecodeCwdFromDir(string dirName)
    {
        return dirName;
    }

    private static string DefaultClaudeHomeDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
    }

    private IEnumerable<string> SafeGetDirectories(string path)
    {
        try
        {
            // The directory list is taken eagerly, so I/O and permission errors surface inside
            // this try. They leave an empty list instead of failing the scan.
            return Directory.GetDirectories(path);
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "Import scan: failed to enumerate Claude project directories under {Path}", path);
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogDebug(ex, "Import scan: failed to enumerate Claude project directories under {Path}", path);
            return Array.Empty<string>();
        }
    }

    private IEnumerable<string> SafeGetJsonlFiles(string dir)
    {
        try
        {
            // Only *.jsonl files directly in the project dir are sessions; files in nested folders
            // are ignored.
            return Directory.GetFiles(dir, "*.jsonl", SearchOption.TopDirectoryOnly);
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "Import scan: failed to list Claude session files in {Dir}", dir);
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogDebug(ex, "Import scan: failed to list Claude session files in {Dir}", dir);
            return Array.Empty<string>();
        }
    }
}
