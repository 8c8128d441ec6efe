using System.Diagnostics;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_glob</c> — find files by path pattern (<c>**/*.cs</c>, <c>src/**/Foo.*</c>).
/// The model uses this to *locate* files instead of walking directories with
/// <see cref="ListDirTool"/> (which exists only to survey a known directory).
///
/// Uses ripgrep (<c>rg --files -g &lt;glob&gt;</c>) so results honour the workspace's
/// <c>.gitignore</c> and skip vendored directories. Results are sorted
/// most-recently-modified first, which puts the files a coding task is about
/// near the top.
/// </summary>
public static class GlobTool
{
    /// <summary>
    /// Caps what is shown, not what is ranked. Every match is still stat'ed and sorted, and the
    /// overflow count reports the rest.
    /// </summary>
    private const int MaxResults = 300;
    /// <summary>
    /// Also feeds the timeout message: 30_000 / 1000 gives "30s".
    /// </summary>
    private const int SearchTimeoutMs = 30_000;

    public static ToolDefinition Build() => new()
    {
        Name = "code_glob",
        Description = "Find files by name/glob pattern (honours .gitignore). Use this to " +
                      "LOCATE files instead of walking directories with code_list_dir. " +
                      "Returns matching paths, most-recently-modified first.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["pattern"],
              "properties": {
                "pattern": { "type": "string", "description": "Filename glob, e.g. \"**/*.tsx\", \"**/AgentInput.*\", \"src/**/*Controller.cs\". Matched against paths under the search root." },
                "path":    { "type": "string", "description": "Directory to search under. Defaults to the session cwd." }
              }
            }
            """),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "pattern") ?? "glob",
        Execute = ExecuteAsync,
    };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // GetString returns null for a missing property and also for a non-string one, so
        // `"pattern": 5` fails here as well.
        var pattern = JsonSchemas.GetString(input, "pattern")
                      ?? throw new ArgumentException("`pattern` is required");

        var searchRoot = ctx.WorkingDirectory;
        var path = JsonSchemas.GetString(input, "path");
        // Only an explicit `path` goes through WorkingDirectoryGuard. Without one, the search runs
        // in the session working directory as is.
        if (path is not null)
            searchRoot = WorkingDirectoryGuard.Resolve(
                ctx.WorkingDirectory, path, WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));

        // Once rg is known to be missing, go straight to the managed glob
        // instead of paying for a doomed process spawn on every call.
        if (ManagedSearch.RgKnownMissing)
            return ManagedSearch.GlobFiles(searchRoot, pattern, MaxResults, ctx.CancellationToken);

        var psi = new ProcessStartInfo
        {
            FileName = "rg",
            WorkingDirectory = searchRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList hands the pattern to rg as one argument with no shell involved, so glob
        // characters reach rg untouched.
        psi.ArgumentList.Add("--files");
        psi.ArgumentList.Add("-g");
        psi.ArgumentList.Add(pattern);

        try
        {
            var result = await ProcessExec
                .RunAsync(psi, timeoutMs: SearchTimeoutMs, ct: ctx.CancellationToken)
                .ConfigureAwait(false);
            // Reaching this line means the process started, even if it then timed out. That is
            // enough to clear a "missing" latch.
            ManagedSearch.NoteRgAvailable();

            if (result.TimedOut)
                return $"rg --files timed out after {SearchTimeoutMs / 1000}s — the tree may be huge; narrow the glob or pass a `path`.";

            // Exit 0 = matches; 1 = no matches. Anything else is a rg error.
            if (result.ExitCode is not (0 or 1))
                return $"rg exit {result.ExitCode}: {result.Stderr}";

            // RemoveEmptyEntries drops the empty element after rg's trailing newline.
            var lines = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
                return $"(no files match '{pattern}')";

            // Most-recently-modified first: task-relevant files float to the top.
            var ranked = lines
                .Select(f => (rel: f, mtime: TryWriteTime(Path.Combine(searchRoot, f))))
                .OrderByDescending(x => x.mtime)
                .Select(x => x.rel)
                .ToList();

            // Example: 450 matches shows the 300 newest plus "[150 more match — narrow the
            // pattern]".
            var shown = string.Join('\n', ranked.Take(MaxResults));
            if (ranked.Count > MaxResults)
                shown += $"\n[{ranked.Count - MaxResults} more match — narrow the pattern]";
            return shown;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // rg couldn't be started — fall back to a managed walk so this
            // still works on a host where it isn't installed.
            ManagedSearch.NoteRgMissing();
            // Win32Exception means rg could not be started. The latch is set first so later calls
            // skip the spawn entirely.
            return ManagedSearch.GlobFiles(searchRoot, pattern, MaxResults, ctx.CancellationToken);
        }
    }

    private static DateTime TryWriteTime(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }
}

/// <summary>Shared JSON schema + arg-reading helpers for the tool wrappers.</summary>
internal static class JsonSchemas
{
    /// <summary>
    /// Clone gives an element that does not depend on the JsonDocument it came from.
    /// </summary>
    public static JsonElement Parse(string json) =>
        JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Non-object input or a non-string value yields null, the same as a missing property.
    /// </summary>
    public static string? GetString(JsonElement input, string property)
    {
        if (input.ValueKind != JsonValueKind.Object) return null;
        return input.TryGetProperty(property, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;
    }

    /// <summary>
    /// Accepts both 42 and "42". Fractions such as 3.5, and values past int range such as 1e10,
    /// yield null.
    /// </summary>
    public static int? GetInt(JsonElement input, string property)
    {
        if (input.ValueKind != JsonValueKind.Object) return null;
        if (!input.TryGetProperty(property, out var el)) return null;
        return el.ValueKind switch
        {
            // TryParse/TryGetInt32 rather than GetInt32() — the latter throws when the
            // value overflows int (or isn't a valid int), and this runs on
            // model-supplied JSON.
            JsonValueKind.String    => int.TryParse(el.GetString(), out var i) ? i : null,
            JsonValueKind.Number    => el.TryGetInt32(out var n) ? n : null,
            _ => null,
        };
    }

    /// <summary>
    /// Only JSON true/false count. The string "true" yields null, so the caller's default applies.
    /// </summary>
    public static bool? GetBool(JsonElement input, string property)
    {
        if (input.ValueKind != JsonValueKind.Object) return null;
        if (!input.TryGetProperty(property, out var el)) return null;
        return el.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    }

    /// <summary>
    /// Flattens a JSON object's top-level properties into native scalars — the
    /// shape agent middleware expects in <see cref="AgentToolInvocation.Arguments"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> ToDictionary(JsonElement input)
    {
        // Non-object input gives an empty dictionary rather than an error.
        if (input.ValueKind != JsonValueKind.Object) return new Dictionary<string, object?>();
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Names are redacted too. The indexer overwrites, so a repeated or equally-redacted name
        // keeps its last value.
        foreach (var prop in input.EnumerateObject())
            result[Security.SensitiveValueDetector.Redact(prop.Name)!] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => Security.SensitiveValueDetector.IsSensitiveAssignment(prop.Name, prop.Value.GetString())
                    ? "[REDACTED:assigned-secret]"
                    : Security.SensitiveEgressInspector.RedactTextOrJson(prop.Value.GetString()),
                JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? l : (object?)prop.Value.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                _ => Security.SensitiveEgressInspector.RedactTextOrJson(prop.Value.GetRawText()),
            };
        return result;
    }
}
