using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Exact-match string replacement inside a file. One literal `old_string`
/// is swapped for a `new_string`, with a strong failure mode when the match
/// is not unique so the model doesn't silently destroy the wrong line.
/// </summary>
public static class EditTool
{
    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["path", "old_string", "new_string"],
              "properties": {
                "path":        { "type": "string" },
                "old_string":  { "type": "string" },
                "new_string":  { "type": "string" },
                "replace_all": { "type": "boolean", "description": "Replace all occurrences instead of failing on duplicates." }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "code_edit",
            Description = "Replace `old_string` with `new_string` in a file. Fails if `old_string` is not unique unless `replace_all` is true. Requires user permission.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = input => JsonSchemas.GetString(input, "path") ?? "edit",
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var path = JsonSchemas.GetString(input, "path")
            ?? throw new ArgumentException("`path` is required");
        var oldString = JsonSchemas.GetString(input, "old_string")
            ?? throw new ArgumentException("`old_string` is required");
        var newString = JsonSchemas.GetString(input, "new_string")
            ?? throw new ArgumentException("`new_string` is required");
        var replaceAll = JsonSchemas.GetBool(input, "replace_all") ?? false;

        // The path may leave the working directory only when the permission mode allows escape.
        var abs = WorkingDirectoryGuard.Resolve(
            ctx.WorkingDirectory,
            path,
            WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));

        string original;
        try
        {
            // Only missing-file and missing-directory errors become guidance messages. Other I/O
            // errors propagate unchanged.
            original = await File.ReadAllTextAsync(abs, ctx.CancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            throw new InvalidOperationException(
                $"Cannot edit {path}: file not found. " +
                $"Use code_write_file to create it, or code_glob / code_list_dir to find the correct path.");
        }
        catch (DirectoryNotFoundException)
        {
            throw new InvalidOperationException(
                $"Cannot edit {path}: the directory does not exist.");
        }

        // Normalise CRLF to LF so old_string/new_string written on any
        // platform resolve correctly — the model rarely produces explicit
        // \r\n sequences but the file on disk may use them.
        var usesCrlf = original.Contains("\r\n", StringComparison.Ordinal);
        var file = NormalizeNewlines(original);
        var oldNorm = NormalizeNewlines(oldString);
        var newNorm = NormalizeNewlines(newString);

        // Matches are counted without overlap, the same way string.Replace finds them. "aa" counts
        // once in "aaa". An empty old_string counts 0, so it takes the not-found path.
        var matchCount = CountOccurrences(file, oldNorm);
        if (matchCount == 0)
        {
            throw new InvalidOperationException(BuildNotFoundError(file, oldNorm, path));
        }
        if (matchCount > 1 && !replaceAll)
        {
            throw new InvalidOperationException(
                $"old_string matched {matchCount} times in {path}; " +
                $"pass replace_all=true to replace all.");
        }

        // This line runs only when there is at least one match, so string.Replace never gets an
        // empty oldValue.
        var replaced = replaceAll
            ? file.Replace(oldNorm, newNorm, StringComparison.Ordinal)
            : ReplaceFirst(file, oldNorm, newNorm);

        var newContent = usesCrlf ? replaced.Replace("\n", "\r\n") : replaced;

        // Permission is asked after the new content is fully built, so the user approves the exact
        // diff. The prompt shows the text as it was read, compared with what will be written.
        var decision = await ctx.Session.WaitPermissionAsync(new PermissionRequest
        {
            Id = $"code:edit:{abs}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            ToolName = "code_edit",
            Description = $"Edit {path}",
            Input = JsonSchemas.ToDictionary(input),
            Diff = new PermissionDiff(original, newContent),
            AgentId = ctx.AgentId,
            TurnId = ctx.TurnId,
            IsOrchestrated = ctx.IsOrchestrated
        }, ctx.CancellationToken).ConfigureAwait(false);

        // Only Deny and Abort stop the edit. Any other decision goes on to write the file.
        if (decision.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
        {
            throw new InvalidOperationException(
                "edit denied" + (decision.Reason == null ? " by user" : $": {decision.Reason}"));
        }

        await File.WriteAllTextAsync(abs, newContent, ctx.CancellationToken).ConfigureAwait(false);
        return $"edited {abs} ({matchCount} replacement{(matchCount == 1 ? string.Empty : "s")})";
    }

    /// <summary>
    /// Build a helpful error message when <paramref name="oldNorm"/> is not found.
    ///
    /// If any non-trivial line from <paramref name="oldNorm"/> partially matches a
    /// file line (i.e. the text is present but indentation or surrounding context
    /// differs) we show up to 3 lines of context around the closest match so the
    /// model can self-correct without re-reading the whole file.
    /// Otherwise we fall back to the total-line count hint.
    /// </summary>
    private static string BuildNotFoundError(string content, string oldNorm, string path)
    {
        var fileLines = content.Split('\n');

        // Find the first trimmed non-empty line of old_string to use as an anchor.
        var anchor = oldNorm.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 3);

        if (anchor is not null)
        {
            for (var i = 0; i < fileLines.Length; i++)
            {
                if (fileLines[i].Contains(anchor, StringComparison.Ordinal))
                {
                    var start = Math.Max(0, i - 2);
                    var end = Math.Min(fileLines.Length, i + 3);
                    var window = string.Join('\n', Enumerable.Range(start, end - start)
                        .Select(k => $"{k + 1}: {fileLines[k]}"));
                    return $"old_string not found in {path} — likely a whitespace/indentation mismatch. " +
                           $"The closest matching text is around line {i + 1}:\n{window}\n" +
                           $"Copy that text VERBATIM (including leading whitespace) into old_string, or use code_apply_patch.";
                }
            }
        }

        return $"old_string not found in {path}. The file has {fileLines.Length} lines and may differ from " +
               $"your last read — re-read the target section with code_read_file before editing.";
    }

    /// <summary>
    /// CRLF must be replaced before a lone CR. Reversing the order would turn every CRLF into two
    /// LFs.
    /// </summary>
    private static string NormalizeNewlines(string s)
        => s.Replace("\r\n", "\n").Replace("\r", "\n");

    private static int CountOccurrences(string haystack, string needle)
    {
        // An empty needle would match at the same index forever, since IndexOf returns the start
        // index for it.
        if (needle.Length == 0) return 0;
        var count = 0;
        var idx = 0;
        while ((idx = haystack.IndexOf(needle, idx, StringComparison.Ordinal)) != -1)
        {
            count++;
            // Skipping past the whole match keeps the count the same as the number of replacements
            // made.
            idx += needle.Length;
        }
        return count;
    }

    private static string ReplaceFirst(string source, string oldValue, string newValue)
    {
        var idx = source.IndexOf(oldValue, StringComparison.Ordinal);
        // If there is no match the source is returned unchanged.
        return idx < 0 ? source : source[..idx] + newValue + source[(idx + oldValue.Length)..];
    }
}
