/*
 * Saves a markdown body into one of four folders of the session's workspace memory pack, chosen by
 * kind and named by slug. ExecuteAsync first requires a memory pack and checks the slug against
 * SlugPattern. It then makes sure the pack directories exist, maps kind to a file path, and
 * confirms that path stays inside the pack root. It writes the text without asking the session for
 * permission and returns the path relative to the root with forward slashes.
 */
using Dramenex.CodeAgent.Memory;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_write_workspace_memory</c>: writes a markdown file into the workspace memory pack
/// (memory, agent, workflow or environment folder).
/// </summary>
/// <remarks>
/// A deterministic, file-only writer that updates the workspace memory pack without consuming prompt tokens.
/// </remarks>
public static class WriteWorkspaceMemoryTool
{
    public const string ToolName = "code_write_workspace_memory";

    public static ToolDefinition Build()
    {
        var schema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["kind", "slug", "content"],
              "properties": {
                "kind": {
                  "type": "string",
                  "enum": ["memory", "agent", "workflow", "environment"],
                  "description": "Which folder to write into."
                },
                "slug": {
                  "type": "string",
                  "description": "URL-safe identifier (no extension, no path separators). Prefer Project Brief catalog slugs (overview, architecture, …); custom slugs are allowed."
                },
                "content": {
                  "type": "string",
                  "description": "Full markdown body to write."
                }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = ToolName,
            Description = "Persist a workspace Project Brief / memory file (memory section, agent, workflow or environment snippet). Memory slugs may be catalog entries or custom identifiers matching the slug pattern.",
            ParametersSchema = schema,
            ReadOnly = false,
            TitleFactory = input =>
            {
                // Fallbacks let a title be built even from incomplete input, e.g. "Save
                // memory/.md" when both fields are missing.
                string kind = JsonSchemas.GetString(input, "kind") ?? "memory";
                string slug = JsonSchemas.GetString(input, "slug") ?? "";
                return $"Save {kind}/{slug}.md";
            },
            Execute = ExecuteAsync,
        };
    }

    private static async Task<string> ExecuteAsync(System.Text.Json.JsonElement input, ToolCallContext ctx)
    {
        var pack = ctx.MemoryPack
            ?? throw new InvalidOperationException("This session has no workspace memory pack.");

        // Kind defaults to memory and is trimmed and lower-cased, so " Agent " selects the agent
        // folder; the slug is only trimmed, and missing content writes an empty file.
        string kind = (JsonSchemas.GetString(input, "kind") ?? "memory").Trim().ToLowerInvariant();
        string slug = (JsonSchemas.GetString(input, "slug") ?? throw new ArgumentException("`slug` is required.")).Trim();
        string content = JsonSchemas.GetString(input, "content") ?? string.Empty;

        // Checked before any path is built, so a rejected slug never reaches the file system.
        if (!WorkspaceMemoryPack.SlugPattern.IsMatch(slug))
        {
            throw new ArgumentException($"`slug` must match {WorkspaceMemoryPack.SlugPattern} but was '{slug}'.");
        }

        // A false result stops the call before a path is chosen or anything is written.
        if (!pack.Root.EnsureDirectories())
        {
            throw new System.IO.IOException($"Cannot create memory pack root at '{pack.Root.Root}'.");
        }

        string path = kind switch
        {
            "memory" => pack.Root.MemoryFile(slug),
            "agent" => pack.Root.AgentFile(slug),
            "workflow" => pack.Root.WorkflowFile(slug),
            "environment" => System.IO.Path.Combine(pack.Root.EnvironmentDir, slug + (slug.Contains('.') ? string.Empty : ".md")),
            _ => throw new ArgumentException($"Unknown kind '{kind}'. Use memory|agent|workflow|environment."),
        };

        // A second guard on the finished path, applied to all four kinds after the slug check.
        if (!pack.Root.ContainsPath(path))
        {
            throw new UnauthorizedAccessException($"Resolved path '{path}' escapes the workspace memory root.");
        }

        await System.IO.File.WriteAllTextAsync(path, content, ctx.CancellationToken).ConfigureAwait(false);
        // Separators become '/', so a relative path like a\b.md is reported as a/b.md.
        string relativePath = System.IO.Path.GetRelativePath(pack.Root.Root, path).Replace(System.IO.Path.DirectorySeparatorChar, '/');
        // The reported figure is content.Length, the string's character count.
        return $"Saved {relativePath} ({content.Length} bytes).";
    }
}
