using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Host tool that applies a single-file unified diff. Permission-gated: the
/// permission request carries the original and patched text as a
/// <see cref="PermissionDiff"/> so the user can review the change.
/// </summary>
/// <remarks>
/// The diff format is standard unified (<c>--- a/x</c>, <c>+++ b/x</c>, <c>@@ -l,s +l,s @@</c>);
/// <c>---</c>/<c>+++</c> header lines are ignored and context lines are matched
/// against the target before any change is applied.
/// </remarks>
public static class ApplyPatchTool
{
    /// <summary>Constructs the tool definition. Public so hosts and tests can reuse it.</summary>
    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse("""
        {
          "type": "object",
          "required": ["path", "patch"],
          "properties": {
            "path":  { "type": "string", "description": "Target file (must already exist in the workspace)." },
            "patch": { "type": "string", "description": "Unified diff body, one file." }
          }
        }
        """);

        return new ToolDefinition
        {
            Name = "code_apply_patch",
            Description = "Apply a single-file unified diff to a workspace file. Requires user permission.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = input => JsonSchemas.GetString(input, "path") ?? "patch",
            Execute = ExecuteAsync,
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var path = JsonSchemas.GetString(input, "path") ?? throw new ArgumentException("`path` is required");
        var patch = JsonSchemas.GetString(input, "patch") ?? throw new ArgumentException("`patch` is required");

        // Paths outside the working directory resolve only when the permission mode allows escape.
        var resolved = WorkingDirectoryGuard.Resolve(
            ctx.WorkingDirectory, path,
            WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));

        // The tool only edits existing files; it never creates one.
        if (!File.Exists(resolved))
        {
            throw new InvalidOperationException($"target file does not exist: {path}");
        }

        var original = await File.ReadAllTextAsync(resolved, ctx.CancellationToken).ConfigureAwait(false);
        // The diff is applied before asking permission, so a non-matching hunk fails without
        // prompting the user, and the prompt shows the complete resulting text.
        var next = ApplyUnifiedDiff(original, patch);

        var permission = await ctx.Session.WaitPermissionAsync(
            new PermissionRequest
            {
                Id = $"code:apply_patch:{resolved}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                ToolName = "code_apply_patch",
                Description = $"Apply patch to {path}",
                Input = JsonSchemas.ToDictionary(input),
                Diff = new PermissionDiff(Before: original, After: next),
                AgentId = ctx.AgentId,
                TurnId = ctx.TurnId,
                IsOrchestrated = ctx.IsOrchestrated,
            },
            ctx.CancellationToken).ConfigureAwait(false);

        // Any decision other than Deny or Cancel counts as approval.
        if (permission.Decision is PermissionDecision.Deny or PermissionDecision.Abort)
        {
            throw new InvalidOperationException(
                $"apply_patch denied{(permission.Reason is null ? " by user" : $": {permission.Reason}")}");
        }

        // Nothing is written unless the decision is something other than Deny or Cancel, and the
        // whole file is replaced with the text built from the earlier read.
        await File.WriteAllTextAsync(resolved, next, ctx.CancellationToken).ConfigureAwait(false);
        return $"applied patch to {resolved}";
    }

    /// <summary>
    /// Apply a unified diff body to a base text. Public so tests can call it;
    /// callers should go through the tool.
    /// </summary>
    public static string ApplyUnifiedDiff(string source, string patch)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(patch);

        // Detect whether the source uses CRLF and normalize everything to LF
        // for matching/editing, then restore CRLF at the end. This keeps CRLF
        // files editable; a source containing any CRLF comes out fully CRLF.
        bool sourceWasCrLf = source.Contains("\r\n", StringComparison.Ordinal);
        // Split keeps a trailing empty element when the text ends in a newline, so Join restores
        // it. For example, "a\nb\n" becomes ["a","b",""] and joins back to "a\nb\n".
        var lines = NormalizeNewlines(source).Split('\n').ToList();
        var patchLines = NormalizeNewlines(patch).Split('\n');

        var index = 0;
        while (index < patchLines.Length)
        {
            var line = patchLines[index];
            // Empty lines outside a hunk are skipped. Inside a hunk, a blank context line must be
            // written as a single space to count.
            if (line.StartsWith("---", StringComparison.Ordinal)
                || line.StartsWith("+++", StringComparison.Ordinal)
                || string.IsNullOrEmpty(line))
            {
                index++;
                continue;
            }

            if (line.StartsWith("@@", StringComparison.Ordinal))
            {
                // ApplyHunk returns the index of the next @@ line or the end of the patch. Hunks
                // apply in order against the already edited lines, so later context must match
                // text as earlier hunks left it.
                index = ApplyHunk(lines, patchLines, index + 1);
                continue;
            }

            // Anything else outside a hunk is skipped.
            index++;
        }

        // After normalization every line break is LF, so a source with any CRLF gets CRLF
        // throughout, including lines that had a lone CR.
        var result = string.Join('\n', lines);
        // Restore CRLF when the source used it; pure-LF sources stay LF.
        return sourceWasCrLf ? result.Replace("\n", "\r\n") : result;
    }

    /// <summary>
    /// Normalize CRLF and lone CR to LF so every input uses one line ending
    /// internally; CRLF is restored by <see cref="ApplyUnifiedDiff"/> at the end.
    /// </summary>
    private static string NormalizeNewlines(string s) =>
        s.Replace("\r\n", "\n").Replace("\r", "\n");

    /// <summary>
    /// Apply one unified-diff hunk, locating it by content rather than trusting
    /// the <c>@@ -a,b +c,d @@</c> line numbers.
    /// </summary>
    /// <remarks>
    /// The hunk's whole old-state block (context + removed lines, in order) is
    /// searched for in the source:
    /// <list type="bullet">
    /// <item><description>unique match → patch there;</description></item>
    /// <item><description>zero matches, or no context at all: raise
    /// <see cref="InvalidOperationException"/> so the caller can re-read the file
    /// and rebuild the patch — never guess;</description></item>
    /// <item><description>several matches → refuse as ambiguous, raising a
    /// message that lists the candidate lines.</description></item>
    /// </list>
    /// </remarks>
    private static int ApplyHunk(List<string> source, string[] patch, int start)
    {
        // Collect hunk lines only — the hunk is bounded by the next @@ or EOF.
        var hunk = new List<string>();
        var i = start;
        while (i < patch.Length && !patch[i].StartsWith("@@", StringComparison.Ordinal))
        {
            hunk.Add(patch[i]);
            i++;
        }

        // Lines starting with anything other than space, '-' or '+' (empty lines, "\" markers)
        // fall in neither list and are ignored.
        var oldLines = hunk
            .Where(l => l.StartsWith(' ') || l.StartsWith('-'))
            .Select(l => l[1..])
            .ToList();
        var newLines = hunk
            .Where(l => l.StartsWith(' ') || l.StartsWith('+'))
            .Select(l => l[1..])
            .ToList();

        // Locate the hunk's full old-state block as a contiguous subsequence of
        // the source. Deliberately not anchored at the @@ line numbers, which
        // are often wrong. Exactly one match → patch there; otherwise raise.
        if (oldLines.Count == 0)
        {
            throw new InvalidOperationException(
                "patch hunk has no context to anchor on (add-only hunk): include at least one " +
                "surrounding context line so the insertion point is unambiguous, or use code_edit.");
        }

        // Only uniqueness matters, so the search stops at 4 hits and the count in the ambiguity
        // message never exceeds 4.
        var matches = FindSubsequenceMatches(source, oldLines, limit: 4);
        int anchor;
        if (matches.Count == 0)
        {
            var firstContext = oldLines.FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "(empty context)";
            throw new InvalidOperationException(
                "patch hunk does not apply: its context lines were not found in the source " +
                $"(looked for a block starting near \"{firstContext}\"). Re-read the file with " +
                "code_read_file and rebuild the patch from its current content, or use code_edit.");
        }
        if (matches.Count > 1)
        {
            throw new InvalidOperationException(
                "patch hunk is ambiguous: its context matches " + matches.Count + " locations " +
                "(around lines " + string.Join(", ", matches.Select(m => m + 1)) + "). " +
                "Add more surrounding context lines so the anchor is unique, or use code_edit.");
        }
        anchor = matches[0];

        // Removing oldLines.Count lines at the anchor and inserting newLines there replaces
        // exactly the matched block. Lines after it shift by the size difference.
        source.RemoveRange(anchor, oldLines.Count);
        source.InsertRange(anchor, newLines);
        return i;
    }

    /// <summary>
    /// All start indices in <paramref name="haystack"/> at which
    /// <paramref name="needle"/> appears as a contiguous subsequence, exact
    /// (ordinal) match per line. Stops collecting after
    /// <paramref name="limit"/> hits to keep the ambiguity diagnostic cheap.
    /// </summary>
    private static List<int> FindSubsequenceMatches(List<string> haystack, List<string> needle, int limit)
    {
        var hits = new List<int>();
        if (needle.Count == 0)
        {
            hits.Add(0);
            return hits;
        }

        // When the needle is longer than the haystack, the loop never runs and no matches are
        // returned.
        for (var start = 0; start <= haystack.Count - needle.Count; start++)
        {
            var ok = true;
            for (var k = 0; k < needle.Count; k++)
            {
                if (!string.Equals(haystack[start + k], needle[k], StringComparison.Ordinal))
                {
                    ok = false;
                    break;
                }
            }

            if (ok)
            {
                hits.Add(start);
                if (hits.Count >= limit)
                {
                    break;
                }
            }
        }

        return hits;
    }
}
