using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_write_doc</c> — writes a markdown document (notes, a design, a hand-off) into the
/// workspace, by default under <c>docs/</c>. The path stays inside the working directory.
/// </summary>
public static class WriteDocTool
{
    public static ToolDefinition Build() => new()
    {
        Name = "code_write_doc",
        Description = "Write a markdown document into the workspace. `path` is relative to the " +
                      "session cwd (a bare name goes under docs/) and must end in .md; the file is " +
                      "created or replaced with `content`.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["path", "content"],
              "properties": {
                "path":    { "type": "string", "description": "Document path ending in .md." },
                "content": { "type": "string", "description": "Full markdown body." }
              }
            }
            """),
        ReadOnly = false,
        TitleFactory = input => JsonSchemas.GetString(input, "path") ?? "doc",
        Execute = ExecuteAsync,
    };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // Trimmed before the checks, so " notes.md " is accepted as "notes.md".
        var path = JsonSchemas.GetString(input, "path")?.Trim();
        var content = JsonSchemas.GetString(input, "content");
        if (string.IsNullOrEmpty(path) || content is null)
            return "error: `path` and `content` are required.";
        // The suffix check ignores case, so "README.MD" is accepted.
        if (!path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            return "error: `path` must end in .md.";
        // Only a bare name goes under docs/: "plan.md" becomes "docs/plan.md", while "./plan.md"
        // contains '/' and stays at the cwd root.
        if (!path.Contains('/') && !path.Contains('\\'))
            path = Path.Combine("docs", path);

        // Unlike the search tool's path, no permission-mode escape flag is passed here.
        var abs = WorkingDirectoryGuard.Resolve(ctx.WorkingDirectory, path);
        // Creates missing parent folders so nested paths such as "docs/a/b.md" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
        // Checked before writing so the reply can say whether the file was created or replaced.
        var existed = File.Exists(abs);
        await File.WriteAllTextAsync(abs, content, ctx.CancellationToken).ConfigureAwait(false);
        // Length counts UTF-16 chars, not bytes written.
        return $"{(existed ? "updated" : "created")} {Path.GetRelativePath(ctx.WorkingDirectory, abs)} ({content.Length} chars)";
    }
}
