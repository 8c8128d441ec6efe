using System.Text;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>code_list_dir</c> — list a directory's contents, indicating files vs.
/// subdirectories. Read-only.
///
/// Closes the "can read/write but can't explain the structure of a file or
/// folder" gap. Directories sort first (case-insensitive), each group
/// alphabetical, so the layout is a predictable tree skim. For locating files by
/// name across a subtree use <c>code_glob</c>; this tool answers "what's here /
/// what's the shape of this folder," not "find file X." With <c>recursive</c>
/// the listing goes a few levels deep (bounded by depth + entry count) so the
/// model can take in a project's shape in one call instead of chaining several
/// directory reads.
/// </summary>
public static class ListDirTool
{
    public static ToolDefinition Build() => new()
    {
        Name = "code_list_dir",
        Description = "List a directory inside the workspace. Single level by default; set " +
                      "recursive=true (with optional depth) for a nested tree. Entries are " +
                      "sorted directories-first then alphabetical; heavy dirs (node_modules, " +
                      ".git, bin, obj, dist) are skipped when recursive. Read-only. To find " +
                      "files by name use code_glob.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "properties": {
                "path":          { "type": "string",  "description": "Directory path. Defaults to the session cwd." },
                "include_hidden":{ "type": "boolean", "description": "Include dotfiles. Default: false." },
                "recursive":     { "type": "boolean", "description": "Show a nested tree instead of one level. Default: false." },
                "depth":         { "type": "integer", "description": "Max depth when recursive. Default: 2.", "minimum": 1, "maximum": 6 },
                "max_entries":   { "type": "integer", "description": "Cap on returned entries. Default: 500.", "minimum": 1, "maximum": 5000 }
              }
            }
            """),
        ReadOnly = true,
        TitleFactory = input => JsonSchemas.GetString(input, "path") ?? ".",
        Execute = ExecuteAsync,
    };

    /// <summary>
    /// Applies only when recursing. These folders are still listed; they are just not entered.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "bin", "obj", "dist", ".next", ".venv", "__pycache__", ".turbo",
    };

    private static Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        var path = JsonSchemas.GetString(input, "path") ?? ".";
        var includeHidden = JsonSchemas.GetBool(input, "include_hidden") ?? false;
        var recursive = JsonSchemas.GetBool(input, "recursive") ?? false;
        // Only used when recursive. A flat listing always walks exactly one level.
        var depth = JsonSchemas.GetInt(input, "depth") ?? 2;
        var maxEntries = JsonSchemas.GetInt(input, "max_entries") ?? 500;

        var abs = Dramenex.CodeAgent.WorkingDirectoryGuard.Resolve(
            ctx.WorkingDirectory, path, Dramenex.CodeAgent.WorkingDirectoryGuard.PermissionModeAllowsEscape(ctx.PermissionMode));
        if (!Directory.Exists(abs))
            return Task.FromResult($"directory not found: {path} (use code_glob to locate it)");

        var sb = new StringBuilder();
        var emitted = 0;
        // WalkDir returns true only when the cap stopped the walk, which is when the note is
        // added.
        if (WalkDir(abs, 0, recursive ? depth : 1, includeHidden, recursive, maxEntries, sb, ref emitted, ctx.CancellationToken))
            sb.Append($"… (stopped at {maxEntries} entries; narrow with `path` or list a subdirectory)\n");

        // "(empty)" also covers a folder whose entries were all dotfiles filtered out by
        // include_hidden=false.
        return Task.FromResult(sb.Length == 0 ? "(empty)" : sb.ToString());
    }

    /// <summary>Depth-first listing with the same sort + skip rules as the flat
    /// listing. Stops — for the whole walk — once <paramref name="maxEntries"/>
    /// entries have been emitted, so a deep tree can't blow the output budget.</summary>
    private static bool WalkDir(
        string dir, int indent, int remainingDepth, bool includeHidden, bool recursive,
        int maxEntries, StringBuilder sb, ref int emitted, CancellationToken ct)
    {
        IEnumerable<string> raw;
        // An unreadable directory returns false, so its siblings are still listed. An unreadable
        // root gives "(empty)".
        try { raw = Directory.EnumerateFileSystemEntries(dir); }
        catch { return false; /* unreadable — skip this subtree */ }

        var entries = raw
            .Select(e => (path: e, name: Path.GetFileName(e), isDir: Directory.Exists(e)))
            .Where(e => includeHidden || !e.name.StartsWith('.'))
            .OrderByDescending(e => e.isDir)          // directories first
            .ThenBy(e => e.name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var prefix = new string(' ', indent * 2);
        foreach (var (path, name, isDir) in entries)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before each entry. If the cap is reached on the very last entry, the walk
            // ends normally and no "stopped at" note appears.
            if (emitted >= maxEntries) return true;

            if (isDir)
            {
                sb.Append(prefix).Append(name).Append("/\n");
                emitted++;
                // Recurse only into real, non-vendored subdirectories while depth remains.
                if (!recursive || remainingDepth <= 1 || SkipDirs.Contains(name)) continue;
                if (WalkDir(path, indent + 1, remainingDepth - 1, includeHidden, recursive,
                        maxEntries, sb, ref emitted, ct))
                    return true;
            }
            else
            {
                long size = 0;
                // A file whose size can't be read is shown as 0b.
                try { size = new FileInfo(path).Length; } catch { }
                sb.Append(prefix).Append(name).Append(" (").Append(size).Append("b)\n");
                emitted++;
            }
        }
        return false;
    }
}
