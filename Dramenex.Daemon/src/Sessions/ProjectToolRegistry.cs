using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// A workspace's project tools config (<c>.dramenex/tools.json</c>, shape
/// <c>{ "tools": [ ... ] }</c>) applied over the default tool set. Each entry names one default
/// tool, as a string or as <c>{ "name": ..., "enabled": false }</c>; an entry with
/// <c>enabled: false</c> removes that tool from the session. A missing file keeps every default.
/// </summary>
public static partial class ProjectToolRegistry
{
    public sealed record ProjectToolInventoryItem(string Name, string Source, bool Enabled);

    public sealed record ProjectToolDiagnostic(string Code, string Message, string? Tool = null);

    public sealed record ProjectToolValidation(
        bool IsValid,
        IReadOnlyList<ProjectToolInventoryItem> Inventory,
        IReadOnlyList<ProjectToolDiagnostic> Diagnostics);

    public sealed record ProjectToolLoad(
        IReadOnlyList<ToolDefinition> Tools,
        IReadOnlyList<ProjectToolDiagnostic> Diagnostics);

    /// <summary>
    /// Must start with a letter and be at most 64 characters. "read_file" passes, while "1tool" or
    /// a 65-character name fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9_-]{0,63}$")]
    private static partial Regex ToolNamePattern();

    public static bool IsValidToolName(string? name) =>
        !string.IsNullOrEmpty(name) && ToolNamePattern().IsMatch(name);

    public static ProjectToolValidation ValidateContent(string content, IReadOnlyList<ToolDefinition> defaultTools)
    {
        var diagnostics = new List<ProjectToolDiagnostic>();
        var disabled = new HashSet<string>(StringComparer.Ordinal);
        // Matching is ordinal and case-sensitive, so "Read" does not name "read".
        var known = defaultTools.Select(tool => tool.Name).ToHashSet(StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("tools", out var tools) ||
                tools.ValueKind != JsonValueKind.Array)
            {
                diagnostics.Add(new("invalid_shape", "The config must be an object with a \"tools\" array."));
            }
            else
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in tools.EnumerateArray())
                {
                    // An entry is either a string or an object with a string "name". Anything else
                    // yields null and is reported as an invalid name.
                    string? name = entry.ValueKind switch
                    {
                        JsonValueKind.String => entry.GetString(),
                        JsonValueKind.Object when entry.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String => n.GetString(),
                        _ => null
                    };
                    if (!IsValidToolName(name))
                    {
                        diagnostics.Add(new("invalid_tool_name", "Each entry needs a valid tool name.", name));
                        continue;
                    }
                    if (!known.Contains(name!))
                    {
                        diagnostics.Add(new("unknown_tool", $"'{name}' is not a default tool.", name));
                        continue;
                    }
                    // Duplicates are caught only after the name is valid and known.
                    if (!seen.Add(name!))
                    {
                        diagnostics.Add(new("duplicate_tool", $"'{name}' is listed more than once.", name));
                        continue;
                    }
                    // Only a JSON false disables a tool. A string entry, a missing flag, or
                    // "false" as text keeps it enabled.
                    if (entry.ValueKind == JsonValueKind.Object &&
                        entry.TryGetProperty("enabled", out var enabled) &&
                        enabled.ValueKind == JsonValueKind.False)
                        disabled.Add(name!);
                }
            }
        }
        catch (JsonException ex)
        {
            diagnostics.Add(new("invalid_json", ex.Message));
        }
        // The inventory is built even for an invalid config, in default order.
        var inventory = defaultTools
            .Select(tool => new ProjectToolInventoryItem(tool.Name, "default", !disabled.Contains(tool.Name)))
            .ToArray();
        // A single diagnostic makes the whole config invalid.
        return new ProjectToolValidation(diagnostics.Count == 0, inventory, diagnostics);
    }

    /// <summary>
    /// Loads the workspace's config over the defaults. An invalid config is logged and ignored,
    /// so the session keeps every default tool.
    /// </summary>
    public static ProjectToolLoad Build(string workingDirectory, IReadOnlyList<ToolDefinition> defaultTools, ILogger logger)
    {
        var path = Path.Combine(Path.GetFullPath(workingDirectory), ".dramenex", "tools.json");
        if (!File.Exists(path))
            return new ProjectToolLoad(defaultTools, []);
        var validation = ValidateContent(File.ReadAllText(path), defaultTools);
        if (!validation.IsValid)
        {
            logger.LogWarning("Project tools config {Path} is invalid and was ignored ({Count} diagnostics).", path, validation.Diagnostics.Count);
            return new ProjectToolLoad(defaultTools, validation.Diagnostics);
        }
        var enabled = validation.Inventory.Where(item => item.Enabled).Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        // Keeps the default order and definitions. The config can only remove tools, never add
        // them.
        return new ProjectToolLoad([.. defaultTools.Where(tool => enabled.Contains(tool.Name))], []);
    }
}
