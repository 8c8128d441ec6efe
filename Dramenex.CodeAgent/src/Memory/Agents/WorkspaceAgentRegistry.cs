using Dramenex.CodeAgent.Memory.Workflows;

namespace Dramenex.CodeAgent.Memory.Agents;

/// <summary>
/// One agent of the workspace memory pack (agents/&lt;slug&gt;.md): YAML front matter (name,
/// description, title, role, backstory, model, reasoning, tools) and the instructions as body.
/// </summary>
public sealed record AgentSpec(
    string Slug,
    string Name,
    string Description,
    string Instructions,
    IReadOnlyList<string> ToolPatterns,
    string? Model = null,
    string? Reasoning = null,
    string? Title = null,
    string? Role = null,
    string? Backstory = null)
{
    /// <summary>The instructions under the front matter.</summary>
    public string Body => Instructions;
}

/// <summary>Reads the agents of a workspace memory pack and filters tools by their patterns.</summary>
public sealed class WorkspaceAgentRegistry(WorkspaceMemoryPack pack)
{
    /// <summary>Every parseable agent file, keyed by slug (file name without .md), case-insensitively.</summary>
    public IReadOnlyDictionary<string, AgentSpec> LoadAll()
    {
        var agents = new Dictionary<string, AgentSpec>(StringComparer.OrdinalIgnoreCase);
        var directory = pack.Root.AgentsDir;
        if (!Directory.Exists(directory))
            return agents;
        foreach (var file in Directory.EnumerateFiles(directory, "*.md").Order(StringComparer.Ordinal))
        {
            var slug = Path.GetFileNameWithoutExtension(file);
            if (TryParse(slug, File.ReadAllText(file)) is { } agent)
                agents[slug] = agent;
        }

        return agents;
    }

    /// <summary>Null when the front matter is not readable YAML.</summary>
    public static AgentSpec? TryParse(string slug, string content)
    {
        var (yaml, body) = WorkflowSpecParser.SplitFrontmatter(content);
        Dictionary<string, object> map;
        try
        {
            map = string.IsNullOrWhiteSpace(yaml) ? [] : WorkflowSpecParser.ParseYaml(yaml);
        }
        catch (WorkflowParseException)
        {
            return null;
        }

        return new AgentSpec(
            slug,
            Scalar(map, "name") ?? slug,
            Scalar(map, "description") ?? string.Empty,
            body.Trim(),
            map.TryGetValue("tools", out var tools) ? WorkflowSpecParser.ParseStringList(tools) : [],
            Scalar(map, "model"),
            Scalar(map, "reasoning"),
            Scalar(map, "title"),
            Scalar(map, "role"),
            Scalar(map, "backstory"));
    }

    /// <summary>
    /// The tools an agent may use: all when it names no patterns, else those whose name matches a
    /// pattern exactly or, with a trailing '*', by prefix (ordinal, case-insensitive).
    /// </summary>
    public static IReadOnlyList<ToolDefinition> FilterTools(IReadOnlyList<ToolDefinition> tools, IReadOnlyList<string>? patterns)
    {
        if (patterns is not { Count: > 0 })
            return tools;
        return [.. tools.Where(tool => patterns.Any(pattern => pattern.EndsWith('*')
            ? tool.Name.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
            : string.Equals(tool.Name, pattern, StringComparison.OrdinalIgnoreCase)))];
    }

    private static string? Scalar(Dictionary<string, object> map, string key)
        => WorkflowSpecParser.GetScalar(map, key) is { } value && !string.Equals(value.Trim(), "null", StringComparison.Ordinal) && value.Trim().Length > 0
            ? value.Trim()
            : null;
}
