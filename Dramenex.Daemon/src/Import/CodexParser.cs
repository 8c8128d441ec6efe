/*
 * Reads Codex rollout JSONL session files found under the home directory's sessions and
 * archived_sessions folders, in two modes. ScanAsync walks those folders for rollout-*.jsonl files
 * and hands each to ScanFileAsync, which probes the first lines for a working directory, a title
 * and a creation time, and returns a light entry whose id is the file's path relative to the home,
 * written with forward slashes. ParseAsync takes such an id back, resolves it under the home and
 * turns the file's lines into normalized messages within the caps passed in. Each line is parsed
 * as its own JSON document, so malformed or non-object lines are skipped without stopping the
 * file. Shared static helpers convert timestamps, pull text out of content arrays, detect tool
 * errors and turn tool arguments into plain dictionaries.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.Daemon.Import;

/// <summary>
/// Parses OpenAI Codex rollout JSONL files (<c>~/.codex/sessions/YYYY/MM/DD/rollout-*.jsonl</c>)
/// into <see cref="NormalizedSession"/> values.
/// </summary>
public sealed class CodexParser : IImportSourceParser
{
    /// <summary>
    /// IsAvailable and ScanAsync both use these names, and ScanAsync walks them in this order, so
    /// entries from sessions are yielded before those from archived_sessions.
    /// </summary>
    private static readonly string[] RootDirNames = { "sessions", "archived_sessions" };

    // Largest file size for which a full scan is attempted. Above this, scanning stops
    // once the header fields have been resolved (or the prefix budget is exceeded), so memory/time stays bounded.
    private const long MaxScanBytes = 300_000_000; // 300 MB — scan-pass heuristic, independent of MaxSourceFileBytes.

    // Maximum lines to inspect while hunting for header metadata.
    private const int ScanParseLineBudget = 256;

    // Maximum length of a generated session title.
    private const int TitleMaxChars = 80;

    /// <summary>
    /// Root for both enumeration and id resolution: ToSourceId makes ids relative to it, and
    /// ResolveSourcePath rejects ids that land outside it.
    /// </summary>
    private readonly string _codexHome;
    private readonly ILogger<CodexParser> _log;

    /// <summary>
    /// Creates a parser rooted at the default Codex home (<c>%USERPROFILE%\.codex</c>).
    /// </summary>
    public CodexParser()
        : this(DefaultCodexHome(), null)
    {
    }

    /// <summary>
    /// Creates a parser rooted at the default Codex home with the specified logger.
    /// </summary>
    /// <param name="logger">Logger used to report recoverable scan/enumeration issues. May be <see langword="null"/>.</param>
    public CodexParser(ILogger<CodexParser> logger)
        : this(DefaultCodexHome(), logger)
    {
    }

    /// <summary>
    /// Creates a parser rooted at the specified Codex home directory.
    /// </summary>
    /// <param name="codexHomeDir">Directory containing the <c>sessions</c> and <c>archived_sessions</c> subdirectories. Must not be <see langword="null"/>.</param>
    /// <param name="logger">Logger used to report recoverable scan/enumeration issues. May be <see langword="null"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="codexHomeDir"/> is <see langword="null"/>.</exception>
    public CodexParser(string codexHomeDir, ILogger<CodexParser>? logger = null)
    {
        // A null home is rejected here so that every later Path.Combine has a real root.
        _codexHome = codexHomeDir ?? throw new ArgumentNullException(nameof(codexHomeDir));
        // A null logger is replaced by the no-op logger, so the logging calls elsewhere never need
        // a null check.
        _log = logger ?? NullLogger<CodexParser>.Instance;
    }

    /// <inheritdoc />
    public ImportSourceTool Tool => ImportSourceTool.Codex;

    /// <inheritdoc />
    public bool IsAvailable()
    {
        // Available when either of the session subdirectories exists.
        return RootDirNames.Any(name => Directory.Exists(Path.Combine(_codexHome, name)));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ImportScanEntry> ScanAsync([EnumeratorCancellation] CancellationToken ct)
    {
        foreach (string rootName in RootDirNames)
        {
            string rootPath = Path.Combine(_codexHome, rootName);
            if (!Directory.Exists(rootPath))
            {
                continue;
            }

            // IgnoreInaccessible skips unreadable subfolders instead of throwing partway through
            // the walk, and Simple matching treats the wildcard in the pattern literally, without
            // legacy Win32 matching rules.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MatchType = MatchType.Simple,
            };

            // The enumerator is driven by hand because C# forbids yield return inside a try block
            // that has a catch, and putting MoveNext in its own try lets enumeration errors be
            // logged while the yield stays outside.
            IEnumerator<string> enumerator;
            try
            {
                enumerator = Directory.EnumerateFiles(rootPath, "rollout-*.jsonl", options).GetEnumerator();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Codex import: failed to enumerate {Root}", rootPath);
                continue;
            }

            using (enumerator)
            {
                while (true)
                {
                    // Checked before each file, so a cancelled scan stops between files even when
                    // no await is pending.
                    ct.ThrowIfCancellationRequested();

                    string path;
                    try
                    {
                        if (!enumerator.MoveNext())
                        {
                            break;
                        }

                        path = enumerator.Current;
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Codex import: enumeration error under {Root}", rootPath);
                        // An enumeration error gives up on the rest of this root, but the outer
                        // loop still moves on to the next root.
                        break;
                    }

                    ImportScanEntry? entry = null;
                    try
                    {
                        entry = await ScanFileAsync(path, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it ends the whole scan instead of being
                        // logged as a per-file failure like other exceptions.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Codex import: failed to scan {File}", path);
                    }

                    // entry stays null only when ScanFileAsync threw, so a file that could not be
                    // read is simply left out of the results.
                    if (entry is not null)
                    {
                        yield return entry;
                    }
                }
            }
        }
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentException"><paramref name="sourceId"/> is <see langword="null"/> or empty.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="caps"/> is <see langword="null"/>.</exception>
    /// <exception cref="FileNotFoundException">No Codex session file exists at <paramref name="sourceId"/>.</exception>
    /// <exception cref="ImportSourceTooLargeException">The session file exceeds <see cref="ImportCaps.MaxSourceFileBytes"/>.</exception>
    public async Task<NormalizedSession> ParseAsync(string sourceId, ImportCaps caps, CancellationToken ct)
    {
        // Checks run in this order: arguments, then path resolution (which throws
        // InvalidOperationException for ids that escape the home), then existence, then the size
        // cap, all before any line is read.
        if (string.IsNullOrEmpty(sourceId))
        {
            throw new ArgumentException("sourceId must be provided.", nameof(sourceId));
        }
        ArgumentNullException.ThrowIfNull(caps);

        string fullPath = ResolveSourcePath(sourceId);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Codex session not found: " + sourceId, fullPath);
        }

        long fileLength = new FileInfo(fullPath).Length;
        // Compares the on-disk byte length with the cap, so a file exactly at the cap is still
        // accepted.
        if (fileLength > caps.MaxSourceFileBytes)
        {
            throw new ImportSourceTooLargeException(
                $"Codex session '{sourceId}' is {fileLength} bytes, exceeding the import cap of {caps.MaxSourceFileBytes} bytes.");
        }

        string cwd = string.Empty;
        string title = string.Empty;
        long createdAtMs = 0;
        // createdAtMs comes only from the first line that parses as a JSON object. If that line
        // has no usable timestamp it stays 0, and the mtime fallback below applies, even when
        // later lines carry timestamps.
        bool firstLine = true;
        var messages = new List<NormalizedMessage>();

        using (StreamReader reader = OpenReader(fullPath))
        {
            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                JsonDocument document;
                try
                {
                    document = JsonDocument.Parse(line);
                }
                catch (JsonException)
                {
                    // A malformed line, such as an incomplete last line, is dropped instead of
                    // failing the whole parse.
                    continue;
                }

                // Disposing each JsonDocument returns its pooled buffers before the next line is
                // parsed.
                using (document)
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Lines with no timestamp, or one that does not parse, give their messages a
                    // timestamp of 0.
                    long lineTimestampMs = 0;
                    if (root.TryGetProperty("timestamp", out JsonElement tsProp) && tsProp.ValueKind == JsonValueKind.String)
                    {
                        lineTimestampMs = ParseTimestampMs(tsProp.GetString());
                    }

                    if (firstLine)
                    {
                        createdAtMs = lineTimestampMs;
                        firstLine = false;
                    }

                    string? lineType = GetString(root, "type");
                    // Lines without an object payload are skipped after the first-line timestamp
                    // has already been taken.
                    if (!root.TryGetProperty("payload", out JsonElement payload) || payload.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Every session_meta line with a non-empty cwd overwrites the previous value,
                    // so the last one read wins.
                    if (lineType == "session_meta")
                    {
                        string? cwdValue = GetString(payload, "cwd");
                        if (!string.IsNullOrEmpty(cwdValue))
                        {
                            cwd = cwdValue;
                        }
                        continue;
                    }

                    if (lineType != "response_item")
                    {
                        continue;
                    }

                    // Stop collecting once the importer is at its message cap.
                    if (messages.Count >= caps.MaxMessagesPerSession)
                    {
                        // This leaves the read loop entirely, so once the list is full, later
                        // lines of any type, including session_meta, are never read. Example: with
                        // a cap of 2, the third response_item line ends the parse, even if it
                        // would have added nothing.
                        break;
                    }

                    string? payloadType = GetString(payload, "type");
                    // Payload types other than the four below add no message.
                    switch (payloadType)
                    {
                        case "message":
                        {
                            string? role = GetString(payload, "role");
                            string text = ExtractMessageText(payload);
                            if (string.IsNullOrWhiteSpace(text))
                            {
                                // Blank messages are dropped, so they neither count toward the cap
                                // nor supply a title.
                                break;
                            }

                            // Truncation happens before the title is made, so the title is built
                            // from the capped text.
                            text = Truncate(text, caps.MaxTextChars);
                            if (title.Length == 0 && role == "user")
                            {
                                title = MakeTitle(text);
                            }

                            // Any role other than "assistant", including a missing role, is stored
                            // as User.
                            NormalizedRole normalized = role == "assistant"
                                ? NormalizedRole.Assistant
                                : NormalizedRole.User;
                            messages.Add(new NormalizedMessage(normalized, lineTimestampMs, text, null, null));
                            break;
                        }
                        case "function_call":
                        {
                            // A missing call_id becomes an empty string rather than null, and the
                            // same is true for the name and for result ids below.
                            string callId = GetString(payload, "call_id") ?? string.Empty;
                            string name = GetString(payload, "name") ?? string.Empty;
                            // Arguments arrive as a JSON string and are decoded into a dictionary;
                            // see ParseArguments for the fallbacks.
                            Dictionary<string, object?> args = ParseArguments(GetString(payload, "arguments"));
                            messages.Add(new NormalizedMessage(
                                NormalizedRole.ToolCall,
                                lineTimestampMs,
                                null,
                                new NormalizedToolCall(callId, name, args),
                                null));
                            break;
                        }
                        case "function_call_output":
                        {
                            string callId = GetString(payload, "call_id") ?? string.Empty;
                            (string outputText, bool isError) = ExtractOutput(payload);
                            // The error flag was already computed from the full output, so
                            // truncating the text cannot change it.
                            outputText = Truncate(outputText, caps.MaxToolResultChars);
                            messages.Add(new NormalizedMessage(
                                NormalizedRole.ToolResult,
                                lineTimestampMs,
                                null,
                                null,
                                new NormalizedToolResult(callId, outputText, isError)));
                            break;
                        }
                        case "reasoning":
                        {
                            // Reasoning is emitted as a summary array of { type, text } entries. We capture any
                            // concatenated text as thinking. If everything is blank, skip.
                            string reasoning = ExtractReasoning(payload);
                            if (!string.IsNullOrWhiteSpace(reasoning))
                            {
                                // Reasoning shares the text cap with ordinary messages.
                                reasoning = Truncate(reasoning, caps.MaxTextChars);
                                messages.Add(new NormalizedMessage(
                                    NormalizedRole.Thinking,
                                    lineTimestampMs,
                                    reasoning,
                                    null,
                                    null));
                            }
                            break;
                        }
                    }
                }
            }
        }

        // Still 0 when the first object line had no parseable timestamp or the file had no object
        // lines at all.
        if (createdAtMs == 0)
        {
            // Fall back to the file's last-write time if no timestamp was found.
            try
            {
                createdAtMs = new DateTimeOffset(new FileInfo(fullPath).LastWriteTimeUtc).ToUnixTimeMilliseconds();
            }
            catch (IOException)
            {
                // Only IOException is caught; the session is then returned with a creation time of
                // 0.
                createdAtMs = 0;
            }
        }

        return new NormalizedSession(
            ImportSourceTool.Codex,
            sourceId,
            cwd,
            title,
            createdAtMs,
            messages);
    }

    /// <summary>
    /// Builds a scan entry without collecting messages: it counts non-blank lines, probes for
    /// header fields with TryExtractHeader, and uses the file's last-write time as the update time.
    /// </summary>
    private async Task<ImportScanEntry?> ScanFileAsync(string fullPath, CancellationToken ct)
    {
        var info = new FileInfo(fullPath);
        long approxBytes = info.Length;
        long updatedAtMs = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
        // The same id that ParseAsync later passes through ResolveSourcePath.
        string sourceId = ToSourceId(fullPath);

        string? cwd = null;
        string? title = null;
        long createdAtMs = 0;
        // Counts every non-blank line, including lines that are not valid JSON.
        int lineCount = 0;

        using (StreamReader reader = OpenReader(fullPath))
        {
            string? line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                if (line.Length == 0)
                {
                    continue;
                }

                lineCount++;
                // Recomputed on each line. Parsing stops once all three fields are known, and
                // probing covers at most the first 256 non-blank lines.
                bool needProbe = cwd is null || title is null || createdAtMs == 0;
                if (needProbe && lineCount <= ScanParseLineBudget)
                {
                    TryExtractHeader(line, ref cwd, ref title, ref createdAtMs);
                    // NOTE: we intentionally do NOT copy updatedAtMs into createdAtMs on the first satisfying
                    // line — the file's mtime is the LAST write time, so reporting it as "session created"
                    // would be misleading. If header parsing fails we keep reading up to the probe budget;
                    // after the budget is exhausted we use the mtime.
                }

                if (approxBytes > MaxScanBytes && (!needProbe || lineCount >= ScanParseLineBudget))
                {
                    // Stop hunting for header data once we've found it, or the prefix budget is spent.
                    break;
                }
            }
        }

        // The mtime is used as the creation time only when no line within the probe budget gave a
        // timestamp.
        if (createdAtMs == 0)
        {
            createdAtMs = updatedAtMs;
        }

        // AlreadyImported is always false in the entries built here.
        return new ImportScanEntry(
            ImportSourceTool.Codex,
            sourceId,
            cwd,
            title,
            createdAtMs,
            updatedAtMs,
            lineCount,
            approxBytes,
            AlreadyImported: false);
    }

    /// <summary>
    /// Fills in only the fields that are still unset. Callers pass their current values by ref, so
    /// repeated calls across lines keep the first value found for each field.
    /// </summary>
    private static void TryExtractHeader(string line, ref string? cwd, ref string? title, ref long createdAtMs)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            return;
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // Unlike ParseAsync, this takes the first line that has a parseable timestamp, not
            // only the first line.
            if (createdAtMs == 0
                && root.TryGetProperty("timestamp", out JsonElement ts)
                && ts.ValueKind == JsonValueKind.String)
            {
                createdAtMs = ParseTimestampMs(ts.GetString());
            }

            string? lineType = GetString(root, "type");
            if (!root.TryGetProperty("payload", out JsonElement payload) || payload.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // The first non-empty cwd is kept, and the early return ends this line's processing.
            if (lineType == "session_meta" && cwd is null)
            {
                string? value = GetString(payload, "cwd");
                if (!string.IsNullOrEmpty(value))
                {
                    cwd = value;
                    return;
                }
            }
            else if (lineType == "response_item"
                     && title is null
                     && GetString(payload, "type") == "message"
                     && GetString(payload, "role") == "user")
            {
                string text = ExtractMessageText(payload);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // The title is made from untruncated text; MakeTitle applies its own
                    // 80-character limit.
                    title = MakeTitle(text);
                }
            }
        }
    }

    /// <summary>
    /// Joins string parts and the "text" fields of object parts with no separator, so ["Hello",
    /// {"text":" world"}] gives "Hello world". Any other kind of part is ignored, and a missing or
    /// non-array content gives an empty string.
    /// </summary>
    private static string ExtractMessageText(JsonElement payload)
    {
        if (!payload.TryGetProperty("content", out JsonElement content) || content.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (JsonElement part in content.EnumerateArray())
        {
            // Content items are either plain strings or objects carrying a "text" field.
            if (part.ValueKind == JsonValueKind.String)
            {
                sb.Append(part.GetString());
            }
            else if (part.ValueKind == JsonValueKind.Object && part.TryGetProperty("text", out JsonElement textEl)
                     && textEl.ValueKind == JsonValueKind.String)
            {
                sb.Append(textEl.GetString());
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collects string entries and object "text" fields, drops empty ones, and joins the rest with
    /// a blank line, so entries "A", "" and "B" give "A\n\nB".
    /// </summary>
    private static string ExtractReasoning(JsonElement payload)
    {
        if (!payload.TryGetProperty("summary", out JsonElement summary) || summary.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        foreach (JsonElement item in summary.EnumerateArray())
        {
            string? text = null;
            if (item.ValueKind == JsonValueKind.String)
            {
                text = item.GetString();
            }
            else if (item.ValueKind == JsonValueKind.Object
                     && item.TryGetProperty("text", out JsonElement textEl)
                     && textEl.ValueKind == JsonValueKind.String)
            {
                text = textEl.GetString();
            }

            if (!string.IsNullOrEmpty(text))
            {
                parts.Add(text!);
            }
        }

        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// A missing output yields empty text that is not an error. A non-string output keeps its raw
    /// JSON text, so {"error":"x"} is stored verbatim and flagged as an error.
    /// </summary>
    private static (string Text, bool IsError) ExtractOutput(JsonElement payload)
    {
        if (!payload.TryGetProperty("output", out JsonElement output))
        {
            return (string.Empty, false);
        }

        if (output.ValueKind == JsonValueKind.String)
        {
            string raw = output.GetString() ?? string.Empty;
            return (raw, DetectErrorFromString(raw));
        }

        // Non-string outputs are kept as their raw JSON text.
        string json = output.GetRawText();
        return (json, DetectErrorFromElement(output));
    }

    private static bool DetectErrorFromString(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Only text that starts, after leading whitespace, with '{' or '[' is parsed as JSON, so
        // plain text such as "error: x" is never flagged. Array roots parse but are not objects,
        // so they return false.
        string trimmed = text.TrimStart();
        if (trimmed.Length == 0 || (trimmed[0] != '{' && trimmed[0] != '['))
        {
            return false;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            return DetectErrorFromElement(doc.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any one of three independent signals marks an error. {"success":true,"error":{}} is an error
    /// because of the error object, while {"error":""} and {"error":null} are not.
    /// </summary>
    private static bool DetectErrorFromElement(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (element.TryGetProperty("success", out JsonElement success)
            && success.ValueKind == JsonValueKind.False)
        {
            return true;
        }

        if (element.TryGetProperty("is_error", out JsonElement isError)
            && isError.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (element.TryGetProperty("error", out JsonElement error))
        {
            if (error.ValueKind is JsonValueKind.Object or JsonValueKind.True)
            {
                return true;
            }

            if (error.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(error.GetString()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Empty or whitespace input gives an empty dictionary. A JSON object becomes a nested
    /// dictionary. Valid JSON that is not an object, such as "[1,2]", and invalid JSON both fall
    /// back to a single "raw" entry holding the original string.
    /// </summary>
    private static Dictionary<string, object?> ParseArguments(string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson))
        {
            return new Dictionary<string, object?>(StringComparer.Ordinal);
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(argumentsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                return ToDictionary(doc.RootElement);
            }
        }
        catch (JsonException)
        {
            // Fall through to raw string below.
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["raw"] = argumentsJson,
        };
    }

    private static Dictionary<string, object?> ToDictionary(JsonElement obj)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (JsonProperty prop in obj.EnumerateObject())
        {
            result[prop.Name] = ToClrValue(prop.Value);
        }
        return result;
    }

    /// <summary>
    /// Numbers that fit in a long become long, and others become double, so 3 gives 3L while 3.5
    /// and 1e20 give doubles. Arrays become List&lt;object?&gt;, objects become dictionaries, and
    /// null or undefined give null.
    /// </summary>
    private static object? ToClrValue(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                return ToDictionary(element);
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ToClrValue).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                if (element.TryGetInt64(out long longValue))
                {
                    return longValue;
                }
                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    /// <summary>
    /// Reverses ToSourceId and keeps the result inside the home. GetFullPath collapses ".."
    /// segments, and a rooted id replaces the home in Path.Combine, so both are caught by the
    /// prefix check, which compares case-insensitively.
    /// </summary>
    private string ResolveSourcePath(string sourceId)
    {
        // Source ids use forward slashes; normalize to the platform separator before resolving.
        string normalized = sourceId
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        string combined = Path.GetFullPath(Path.Combine(_codexHome, normalized));
        string rootWithSep = Path.GetFullPath(_codexHome);
        // The trailing separator keeps a sibling folder whose name merely starts with the home's
        // name from passing the prefix check.
        if (!rootWithSep.EndsWith(Path.DirectorySeparatorChar))
        {
            rootWithSep += Path.DirectorySeparatorChar;
        }

        if (!combined.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Codex source id '" + sourceId + "' resolves outside the Codex home directory.");
        }

        return combined;
    }

    /// <summary>
    /// Gives a home-relative path with forward slashes, so
    /// "&lt;home&gt;/sessions/a/rollout-x.jsonl" becomes "sessions/a/rollout-x.jsonl".
    /// </summary>
    private string ToSourceId(string fullPath)
    {
        string rel = Path.GetRelativePath(_codexHome, fullPath);
        return rel.Replace('\\', '/');
    }

    private static StreamReader OpenReader(string path)
    {
        const int bufferSize = 1 << 16; // 64 KB
        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing.
        var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            bufferSize,
            useAsync: true);
        // UTF-8 is the default, and a byte-order mark overrides it. Disposing the reader also
        // closes the stream it owns.
        return new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
    }

    private static string DefaultCodexHome()
    {
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, ".codex");
    }

    /// <summary>
    /// Returns null both when the property is absent and when it is not a string, so a numeric
    /// "type" is treated as missing.
    /// </summary>
    private static string? GetString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// 0 means "unknown" for every caller, and both missing and unparseable text return it.
    /// AssumeUniversal treats timestamps without an offset as UTC.
    /// </summary>
    private static long ParseTimestampMs(string? iso)
    {
        if (string.IsNullOrEmpty(iso))
        {
            return 0;
        }

        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
        {
            return 0;
        }
        return parsed.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Counts UTF-16 code units. A cap of zero or less empties the text, and text already within
    /// the cap is returned unchanged.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (max <= 0)
        {
            return string.Empty;
        }
        return value.Length <= max ? value : value.Substring(0, max);
    }

    /// <summary>
    /// Collapses all whitespace, newlines included, into single spaces, then keeps at most
    /// TitleMaxChars characters, so "Fix\n\n  the  bug" becomes "Fix the bug".
    /// </summary>
    private static string MakeTitle(string text)
    {
        string firstLine = CollapseWhitespace(text);
        return firstLine.Length <= TitleMaxChars ? firstLine : firstLine.Substring(0, TitleMaxChars);
    }

    private static string CollapseWhitespace(string value)
    {
        var sb = new StringBuilder(value.Length);
        bool lastWasWhitespace = false;
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasWhitespace)
                {
                    sb.Append(' ');
                }
                lastWasWhitespace = true;
            }
            else
            {
                sb.Append(c);
                lastWasWhitespace = false;
            }
        }
        // Each whitespace run was turned into one space, so Trim only has to remove a single
        // leading or trailing space.
        return sb.ToString().Trim();
    }
}
