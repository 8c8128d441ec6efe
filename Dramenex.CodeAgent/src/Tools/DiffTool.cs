/*
 * Turns two strings into a unified diff in memory. ExecuteAsync splits both on '\n', refuses
 * inputs whose line-count product exceeds MaxDiffCells, then writes the ---/+++ header and the
 * body from BuildUnifiedDiff. BuildUnifiedDiff takes a line-level edit script from
 * ComputeEditScript, which fills a longest-common-subsequence table and walks it back from the
 * end. It cuts that script into hunks at long runs of equal lines and prints each hunk under its
 * @@ ranges.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Produces a unified-diff string between two blobs of text without touching
/// the filesystem — useful for letting the model preview an edit before
/// committing. The real `code_write_file` / `code_edit` tools do the
/// actual on-disk mutation behind a permission prompt; this one is a
/// cheap read-only "what would change?" primitive.
/// </summary>
public static class DiffTool
{
    // Guard against pathological memory/CPU on very large inputs — the
    // model will try a full diff of a huge source tree from time to
    // time, which is never what it actually wants.
    private const long MaxDiffCells = 4_000_000;

    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["old", "new"],
              "properties": {
                "old":    { "type": "string", "description": "Original text." },
                "new":    { "type": "string", "description": "Candidate text." },
                "label":  { "type": "string", "description": "Optional label / filename for the header." },
                "context":{ "type": "integer", "description": "Lines of context around each hunk. Default 3.", "minimum": 0, "maximum": 100 }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "code_diff",
            Description = "Compute a unified diff between two text blobs without touching disk. Read-only.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = input => JsonSchemas.GetString(input, "label") ?? "diff",
            Execute = ExecuteAsync
        };
    }

    private static Task<string> ExecuteAsync(JsonElement input, ToolCallContext _)
    {
        var oldText = JsonSchemas.GetString(input, "old") ?? string.Empty;
        var newText = JsonSchemas.GetString(input, "new") ?? string.Empty;
        var label = JsonSchemas.GetString(input, "label") ?? "diff";
        // Defaults to 3 when absent; the value only sets how long a run of equal lines must be to
        // close a hunk.
        var context = JsonSchemas.GetInt(input, "context") ?? 3;

        // Split only on '\n', so a '\r' stays part of each line's text and a trailing newline adds
        // a final empty line; empty input becomes one empty line.
        var oldLines = oldText.Split('\n');
        var newLines = newText.Split('\n');

        // Multiplying as long avoids int overflow. For example, 2,000 × 2,000 lines = 4,000,000
        // passes, while 2,001 × 2,000 is refused with a message instead of an exception.
        if ((long)oldLines.Length * newLines.Length > MaxDiffCells)
        {
            return Task.FromResult(
                $"inputs too large for inline diff ({oldLines.Length} x {newLines.Length} lines); " +
                "use code_bash `git diff --no-index` on the files instead");
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("--- ").Append(label).Append(" (old)\n");
        sb.Append("+++ ").Append(label).Append(" (new)\n");
        sb.Append(BuildUnifiedDiff(oldLines, newLines, context));
        return Task.FromResult(sb.ToString());
    }

    private static string BuildUnifiedDiff(string[] oldLines, string[] newLines, int context)
    {
        var ops = ComputeEditScript(oldLines, newLines);

        var hunks = new List<List<EditOp>>();
        var current = new List<EditOp>();
        var contextRun = 0;

        // Every op, equal ones included, joins the current hunk. Once more than 2 × context
        // consecutive equal ops pile up (7 when context is 3, 1 when it is 0), the hunk closes, so
        // hunks are not trimmed to exactly context lines per side.
        foreach (var op in ops)
        {
            current.Add(op);
            if (op.Kind == EditKind.Equal)
            {
                contextRun++;
                if (contextRun > context * 2 && current.Count > 0)
                {
                    hunks.Add(current);
                    current = new List<EditOp>();
                    contextRun = 0;
                }
            }
            else
            {
                contextRun = 0;
            }
        }
        if (current.Count > 0) hunks.Add(current);

        var sb = new System.Text.StringBuilder();
        foreach (var hunk in hunks)
        {
            // Hunks made only of equal lines, such as a leading unchanged stretch, are dropped, so
            // identical inputs yield just the two header lines.
            if (hunk.All(o => o.Kind == EditKind.Equal)) continue;
            // Indices are zero-based, hence +1. A hunk with no old-side op falls back to hunk[0];
            // with context 0, appending one line after a 4-line old text gives a lone insert hunk
            // headed -5,0 +5,1.
            var firstOld = (hunk.FirstOrDefault(o => o.Kind != EditKind.Insert) ?? hunk[0]).OldIndex + 1;
            var firstNew = (hunk.FirstOrDefault(o => o.Kind != EditKind.Delete) ?? hunk[0]).NewIndex + 1;
            // The old count covers equal and deleted lines, and the new count covers equal and
            // inserted ones.
            var oldCount = hunk.Count(o => o.Kind != EditKind.Insert);
            var newCount = hunk.Count(o => o.Kind != EditKind.Delete);
            sb.Append("@@ -").Append(firstOld).Append(',').Append(oldCount)
              .Append(" +").Append(firstNew).Append(',').Append(newCount)
              .Append(" @@\n");
            foreach (var op in hunk)
            {
                string prefix = op.Kind switch
                {
                    EditKind.Equal => " ",
                    EditKind.Delete => "-",
                    EditKind.Insert => "+",
                    _ => " "
                };
                // Every line is terminated with '\n', so a missing final newline is not marked in
                // the output.
                sb.Append(prefix).Append(op.Text).Append('\n');
            }
        }
        return sb.ToString();
    }

    private static List<EditOp> ComputeEditScript(string[] a, string[] b)
    {
        var n = a.Length;
        var m = b.Length;
        // Classic LCS DP table, O(n*m) — fine for typical diff sizes.
        var dp = new int[n + 1, m + 1];
        for (var i = 0; i <= n; i++) dp[i, 0] = 0;
        for (var j = 0; j <= m; j++) dp[0, j] = 0;
        // dp[i, j] holds the common-subsequence length of the first i lines of a and the first j
        // of b; the table is (n+1)×(m+1), which is why ExecuteAsync bounds n×m.
        for (var i = 1; i <= n; i++)
        {
            for (var j = 1; j <= m; j++)
            {
                dp[i, j] = a[i - 1] == b[j - 1]
                    ? dp[i - 1, j - 1] + 1
                    : Math.Max(dp[i - 1, j], dp[i, j - 1]);
            }
        }

        var ops = new List<EditOp>();
        var x = n;
        var y = m;
        // The walk starts at (n, m) and prefers Delete on ties, so deletions are recorded first
        // going backward. After the Reverse, a changed block prints its + lines before its -
        // lines: old ["x"] and new ["y"] give +y then -x.
        while (x > 0 || y > 0)
        {
            if (x > 0 && y > 0 && a[x - 1] == b[y - 1])
            {
                ops.Add(new EditOp(EditKind.Equal, x - 1, y - 1, a[x - 1]));
                x--; y--;
            }
            else if (x > 0 && (y == 0 || dp[x - 1, y] >= dp[x, y - 1]))
            {
                // Delete keeps y as NewIndex and Insert keeps x as OldIndex, the position on the
                // other side, which the hunk header uses when a hunk starts with that op.
                ops.Add(new EditOp(EditKind.Delete, x - 1, y, a[x - 1]));
                x--;
            }
            else
            {
                ops.Add(new EditOp(EditKind.Insert, x, y - 1, b[y - 1]));
                y--;
            }
        }
        ops.Reverse();
        return ops;
    }

    private enum EditKind { Equal, Delete, Insert }

    /// <summary>
    /// OldIndex and NewIndex are zero-based positions into the old and new line arrays; Text is the
    /// line without its '\n'.
    /// </summary>
    private sealed record EditOp(EditKind Kind, int OldIndex, int NewIndex, string Text);
}
