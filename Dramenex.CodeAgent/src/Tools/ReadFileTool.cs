/*
 * Reads a text file through WorkingDirectoryGuard and returns a window of its lines, each prefixed
 * by a right-aligned line number and a tab. Paths outside the working directory are allowed only
 * when the permission mode permits it. A missing file, a missing directory or an access failure
 * becomes a plain message with ErrorSink.IsError set, not an exception. A truncated window ends
 * with a hint giving the next offset.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Read a file, line-numbered, with an
/// optional 1-based <c>offset</c> + <c>limit</c>.
/// </summary>
public static class ReadFileTool
{
    private const int DefaultLineCap = 1500;

    public static ToolDefinition Build() => new()
    {
        Name = "code_read_file",
        Description =
            "Read a file from the session working directory. Output is line-numbered (\"<n>\\t<content>\") for easy reference — do NOT include the line-number prefix when constructing `old_string` for code_edit. Returns up to `limit` lines from `offset` " +
            $"(1-based); without `limit` it returns up to {DefaultLineCap} lines and tells you if " +
            "there is more (page with `offset`).",
        ParametersSchema = JsonSchemas.Parse("""
{
  "type": "object",
  "required": ["path"],
  "properties": {
    "path":   { "type": "string",  "description": "File path, relative to cwd or absolute (within cwd)." },
    "offset": { "type": "integer", "description": "1-based line number to start at.", "minimum": 1 },
    "limit":  { "type": "integer", "description": "Number of lines to return.", "minimum": 1, "maximum": 5000 }
  }
}
"""),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "path") ?? "read",
        Execute = ExecuteAsync,
    };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        string path = JsonSchemas.GetString(input, "path") ?? throw new ArgumentException("`path` is required");
        string full = WorkingDirectoryGuard.Resolve(ctx.WorkingDirectory, path, WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));

        string text;
        try { text = await File.ReadAllTextAsync(full, ctx.CancellationToken).ConfigureAwait(false); }
        catch (FileNotFoundException) { ctx.ErrorSink.IsError = true; return $"File not found: {path}. Use code_list_dir or code_glob to find the correct path."; }
        catch (DirectoryNotFoundException) { ctx.ErrorSink.IsError = true; return $"Directory in path does not exist: {path}. Use code_list_dir to inspect the tree."; }
        catch (UnauthorizedAccessException) { ctx.ErrorSink.IsError = true; return $"'{path}' is a directory or is not readable. Use code_list_dir for directories."; }

        // Splitting only on '\n' leaves a trailing '\r' on lines from CRLF files. A final newline
        // yields an empty last element, so "a\nb\n" counts as 3 lines, and an empty file counts as
        // 1.
        var allLines = text.Split('\n');
        int total = allLines.Length;

        // Converts the 1-based offset to a 0-based index; the Math.Max keeps a zero or negative
        // offset at the first line.
        int offset = Math.Max(0, (JsonSchemas.GetInt(input, "offset") ?? 1) - 1);
        int limit = JsonSchemas.GetInt(input, "limit") ?? DefaultLineCap;
        // With 4000 lines and no offset or limit, offset is 0 and end is min(4000, 1500) = 1500.
        int end = Math.Min(total, offset + limit);

        // This out-of-range result is returned without setting ErrorSink.IsError.
        if (offset >= total)
            return $"(offset {offset + 1} is past end of file — {path} has {total} lines)";

        var sb = new StringBuilder();
        for (int i = offset; i < end; i++)
            sb.Append((i + 1).ToString().PadLeft(6)).Append('\t').Append(allLines[i]).Append('\n');

        if (end < total)
            sb.Append($"\n[showing lines {offset + 1}-{end} of {total}; ")
              .Append($"continue with code_read_file offset={end + 1}]");

        return sb.ToString();
    }
}
