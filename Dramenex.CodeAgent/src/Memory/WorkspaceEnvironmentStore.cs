/*
 * Expands {{env.NAME}} placeholders from values.json in one directory, and {{env.snippet:KEY}}
 * placeholders from .md or .txt files in that same directory. LoadValues parses the JSON once per
 * file write time and caches the result, including any error, under a lock. Resolve and
 * FindMissingReferences both load the values this way before scanning with the same regex.
 * SaveValues writes the file and drops the cache, so the next load rereads it. Placeholders that
 * cannot be resolved are left as written.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Resolves <c>{{env.NAME}}</c> and <c>{{env.snippet:KEY}}</c> references using
/// plain-text environment data in <c>.ai/memory/environment/values.json</c> and
/// markdown/text snippets in the same folder.
/// </summary>
public sealed class WorkspaceEnvironmentStore
{
    public const string ValuesFileName = "values.json";
    /// <summary>
    /// The key starts with a letter or underscore. The optional part after a colon is the snippet
    /// name, made of letters, digits, underscore, hyphen and dot, with no path separators.
    /// Whitespace inside the braces is allowed, so "{{ env.HOST }}" matches with key HOST.
    /// </summary>
    private static readonly Regex ReferencePattern = new(
        @"\{\{\s*env\.(?<key>[A-Za-z_][A-Za-z0-9_\-]*)(?::(?<snippet>[A-Za-z0-9_\-\.]+))?\s*\}\}",
        RegexOptions.Compiled);

    /// <summary>JSON comments are skipped and trailing commas are accepted.</summary>
    private static readonly JsonSerializerOptions ValuesJsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly string _environmentDir;
    private readonly object _valuesCacheLock = new();
    /// <summary>
    /// Last load result, tagged with the write time it was read at. Null forces the next LoadValues
    /// to read the file.
    /// </summary>
    private ValuesCacheEntry? _valuesCache;

    private sealed record ValuesCacheEntry(DateTime WriteTimeUtc, IReadOnlyDictionary<string, string> Values, string? ParseError);
    public WorkspaceEnvironmentStore(WorkspaceMemoryRoot root) : this(root.EnvironmentDir)
    {
    }

    public WorkspaceEnvironmentStore(string environmentDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(environmentDir);
        // Kept as a full path so that ValuesFilePath and the snippet containment check both work
        // with absolute paths.
        _environmentDir = Path.GetFullPath(environmentDir);
    }

    public string ValuesFilePath => Path.Combine(_environmentDir, ValuesFileName);
    public string EnvironmentDir => _environmentDir;

    /// <summary>Loads plain-text values; missing or invalid file yields an empty dictionary.</summary>
    public IReadOnlyDictionary<string, string> LoadValues(out string? parseError)
    {
        // DateTime.MinValue marks a missing file, so the empty result is cached too. A file
        // created later has a different write time and gets read.
        var writeTime = File.Exists(ValuesFilePath)
            ? File.GetLastWriteTimeUtc(ValuesFilePath)
            : DateTime.MinValue;

        lock (_valuesCacheLock)
        {
            // Returns the cached entry only when its recorded write time equals the current one.
            if (_valuesCache is not null && _valuesCache.WriteTimeUtc == writeTime)
            {
                parseError = _valuesCache.ParseError;
                return _valuesCache.Values;
            }
        }

        parseError = null;
        if (writeTime == DateTime.MinValue)
        {
            lock (_valuesCacheLock)
            {
                _valuesCache = new ValuesCacheEntry(
                    writeTime,
                    ReadOnlyDictionary<string, string>.Empty,
                    null);
            }
            return ReadOnlyDictionary<string, string>.Empty;
        }

        IReadOnlyDictionary<string, string> result;
        try
        {
            using var stream = File.OpenRead(ValuesFilePath);
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = ValuesJsonOptions.AllowTrailingCommas,
                CommentHandling = ValuesJsonOptions.ReadCommentHandling,
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                parseError = "values.json root must be a JSON object.";
                result = ReadOnlyDictionary<string, string>.Empty;
            }
            else
            {
                // Keys compare case-insensitively, so HOST and host in the JSON collapse to one
                // entry and the later property wins.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in root.EnumerateObject())
                {
                    // Every value becomes a string. Strings stay as they are, numbers, objects and
                    // arrays become their raw JSON text, booleans become true or false, and null
                    // becomes empty. For example, {"PORT": 8080} yields "8080".
                    values[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                        JsonValueKind.Number => property.Value.GetRawText(),
                        JsonValueKind.True => "true",
                        JsonValueKind.False => "false",
                        JsonValueKind.Null => string.Empty,
                        _ => property.Value.GetRawText(),
                    };
                }

                result = values;
            }
        }
        catch (JsonException ex)
        {
            parseError = ex.Message;
            result = ReadOnlyDictionary<string, string>.Empty;
        }
        catch (Exception ex)
        {
            parseError = ex.Message;
            result = ReadOnlyDictionary<string, string>.Empty;
        }

        // Failures are cached along with their message, so a broken file is not parsed again until
        // its write time changes.
        lock (_valuesCacheLock)
        {
            _valuesCache = new ValuesCacheEntry(writeTime, result, parseError);
        }
        return result;
    }

    /// <summary>Replaces every supported reference in <paramref name="content"/>.</summary>
    public string Resolve(string content)
        => Resolve(content, overlay: null);

    /// <summary>
    /// For each match, a snippet reference loads its file. Otherwise the overlay wins over
    /// values.json when it holds a non-null value for the key. Anything not found returns
    /// match.Value, which leaves the placeholder unchanged.
    /// </summary>
    public string Resolve(string content, IReadOnlyDictionary<string, string>? overlay)
    {
        if (string.IsNullOrEmpty(content))
            return content ?? string.Empty;

        var values = LoadValues(out _);
        return ReferencePattern.Replace(content, match =>
        {
            var key = match.Groups["key"].Value;
            var snippetName = match.Groups["snippet"].Value;
            // Only the key "snippet" followed by a name counts as a snippet reference. In
            // {{env.HOST:x}} the name is ignored and HOST is looked up.
            if (string.Equals(key, "snippet", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(snippetName))
            {
                return TryLoadSnippet(snippetName) ?? match.Value;
            }

            if (overlay is not null && overlay.TryGetValue(key, out var overlayValue) && overlayValue is not null)
                return overlayValue;

            if (!values.TryGetValue(key, out var value))
                return match.Value;
            return value;
        });
    }

    /// <summary>Reports keys that do not resolve; unresolved references stay literal in prompts.</summary>
    public IReadOnlySet<string> FindMissingReferences(string content)
    {
        // Collected case-insensitively, with snippet misses prefixed "snippet:" to keep them apart
        // from value keys. No overlay is consulted here, so a key supplied only through an overlay
        // is still reported.
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(content))
            return missing;

        var values = LoadValues(out _);
        foreach (Match match in ReferencePattern.Matches(content))
        {
            var key = match.Groups["key"].Value;
            var snippetName = match.Groups["snippet"].Value;
            if (string.Equals(key, "snippet", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(snippetName))
            {
                if (TryLoadSnippet(snippetName) is null)
                    missing.Add("snippet:" + snippetName);
                continue;
            }

            if (!values.ContainsKey(key))
                missing.Add(key);
        }

        return missing;
    }

    /// <summary>Persists plain-text values (UTF-8).</summary>
    public void SaveValues(IReadOnlyDictionary<string, string> values)
    {
        // Creates the directory if needed, then writes indented JSON followed by a newline.
        ArgumentNullException.ThrowIfNull(values);
        Directory.CreateDirectory(_environmentDir);
        var payload = JsonSerializer.Serialize(values, new JsonSerializerOptions
        {
            WriteIndented = true,
        });
        File.WriteAllText(ValuesFilePath, payload + Environment.NewLine);
        lock (_valuesCacheLock)
        {
            // Clearing the cache rather than filling it makes the next LoadValues reread the file
            // and record its new write time.
            _valuesCache = null;
        }
    }

    private string? TryLoadSnippet(string name)
    {
        try
        {
            // .md is tried before .txt, so the markdown file wins when both exist. An existing
            // file that fails the containment check ends the search with null.
            foreach (var ext in new[] { ".md", ".txt" })
            {
                var path = Path.Combine(_environmentDir, name + ext);
                if (!File.Exists(path))
                    continue;
                if (!IsInsideEnvironmentDir(path))
                    return null;
                return File.ReadAllText(path);
            }
        }
        catch
        {
            // Unreadable snippet — leave the reference literal.
        }

        return null;
    }

    /// <summary>
    /// Compares the full path with the directory, ignoring case. The path must equal the directory
    /// or start with it plus a separator, and the separator keeps a sibling such as environment2
    /// from matching.
    /// </summary>
    private bool IsInsideEnvironmentDir(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.TrimEndingDirectorySeparator(_environmentDir);
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
               full.Equals(root, StringComparison.OrdinalIgnoreCase);
    }
}
