namespace Dramenex.PlatformServices;

/// <summary>
/// Well-known system-core MCP module slugs and stable mcp.json server names/routes.
/// Route prefix uses hyphens (not dots) to avoid ASP.NET subdomain host binding.
/// </summary>
public static class LanvedorMcpModuleIds
{
    public const string Memory = "lanvedor.mcp.memory";

    public const string MemoryServerName = "lanvedor-mcp-memory";
    /// <summary>
    /// The result is "/lanvedor-mcp-memory", the hyphenated server name, not the dotted slug.
    /// </summary>
    public const string MemoryRoutePrefix = "/" + MemoryServerName;

    /// <summary>System-core MCP slugs expected on dramenex cell.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Memory
    ];
}
