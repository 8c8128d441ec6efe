/*
 * Builds the daemon's default MCP session configuration. When the server URL is loopback and
 * bundled-local mode is on, the result always holds an npx-launched stdio playwright entry, plus
 * an SSE memory entry if memory seeding applies. Outside that mode, only the memory entry is
 * returned, and only when it is enabled and a URL is configured; otherwise the result is null.
 * Every memory URL passes through NormalisePath, which makes it end in the route root followed by
 * /sse. ResolveBundledPlaywright separately rewrites a matching npx playwright entry to run the
 * bundled node binary and bootstrap script when both files exist.
 */
using Dramenex.Daemon.Configuration;
using Dramenex.PlatformServices;

namespace Dramenex.Daemon.Mcp;

/// <summary>Seeds built-in LANVEDOR MCP entries.</summary>
internal static class LanvedorMcpDefaults
{
    public const string PlaywrightServerName = "playwright";
    public const string PlaywrightPackage = McpBuiltInPresets.PlaywrightPackage;
    public const string MemoryServerName = "lanvedor-mcp-memory";

    public const int ExpectedMemoryToolCount = 14;

    private const string HealthPath = "/health";

    private const string SsePath = "/sse";

    /// <summary>
    /// The name is compared case-insensitively, so "Lanvedor-MCP-Memory" also gives 14; any other
    /// name, including null, gives null.
    /// </summary>
    public static int? ExpectedToolCountFor(string serverName) =>
        string.Equals(serverName, MemoryServerName, StringComparison.OrdinalIgnoreCase)
            ? ExpectedMemoryToolCount
            : null;

    /// <summary>
    /// Bundled-local mode is checked first and ignores the memory checks below. homeDir is only
    /// used in that mode, as a fallback signal for seeding memory when no URL is configured.
    /// </summary>
    public static McpSessionConfig? BuildDefaultSessionConfig(DramenexOptions options, string? homeDir = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (IsBundledLocal(options))
        {
            return BuildBundledLocalSessionConfig(options, homeDir);
        }

        var memory = ResolveMemoryUrl(options);
        // A blank or whitespace URL counts as absent, so an enabled memory option with no URL
        // still yields null.
        if (!options.LanvedorMcpMemoryEnabled || string.IsNullOrWhiteSpace(memory))
        {
            return null;
        }

        return new McpSessionConfig
        {
            Servers = new Dictionary<string, McpServerConfig>(StringComparer.Ordinal)
            {
                [MemoryServerName] = new()
                {
                    Transport = "sse",
                    Url = NormalisePath(memory, MemoryServerName)
                }
            }
        };
    }

    private static McpSessionConfig BuildBundledLocalSessionConfig(DramenexOptions options, string? homeDir)
    {
        var servers = new Dictionary<string, McpServerConfig>(StringComparer.Ordinal)
        {
            [PlaywrightServerName] = new()
            {
                Transport = "stdio",
                Command = "npx",
                Args = ["-y", PlaywrightPackage, "--headless"]
            }
        };

        if (ShouldSeedMemoryServer(options, homeDir))
        {
            // With no configured URL, a fixed loopback URL is used, since bundled mode can seed
            // memory from the pgvector check alone.
            var memory = ResolveMemoryUrl(options) ?? (IsBundledLocal(options) ? "http://127.0.0.1:13050/lanvedor-mcp-memory" : null);
            if (!string.IsNullOrWhiteSpace(memory))
            {
                servers[MemoryServerName] = new McpServerConfig
                {
                    Transport = "sse",
                    Url = NormalisePath(memory.TrimEnd('/'), MemoryServerName)
                };
            }
        }

        return new McpSessionConfig { Servers = servers };
    }

    /// <summary>
    /// Any entry that is not exactly a stdio npx playwright launch is returned as given. Arguments
    /// are matched by package prefix, so any pinned package version qualifies.
    /// </summary>
    internal static McpServerConfig ResolveBundledPlaywright(
        string name,
        McpServerConfig config,
        string? baseDirectory = null,
        string? homeDirectory = null)
    {
        if (!string.Equals(name, PlaywrightServerName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(config.Transport, "stdio", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(config.Command, "npx", StringComparison.OrdinalIgnoreCase)
            || !config.Args.Any(static arg => arg.StartsWith("@playwright/mcp@", StringComparison.OrdinalIgnoreCase)))
        {
            return config;
        }

        var root = baseDirectory ?? AppContext.BaseDirectory;
        var runtimeRoot = Path.Combine(root, "runtime");
        var nodeName = OperatingSystem.IsWindows() ? "node.exe" : "node";
        var node = Path.Combine(runtimeRoot, "node", nodeName);
        var bootstrap = Path.Combine(root, "scripts", "playwright-mcp-bootstrap.cjs");
        // If either bundled file is missing, the npx launch is kept, so this never points at a
        // nonexistent executable.
        if (!File.Exists(node) || !File.Exists(bootstrap))
        {
            return config;
        }

        var dramenexHome = homeDirectory ?? DramenexPaths.Resolve().HomeDir;
        // The existing Env is copied first, then these two keys are set. A configured value under
        // the same name is overwritten, and the input config's dictionary is left untouched.
        var environment = new Dictionary<string, string>(config.Env, StringComparer.Ordinal)
        {
            ["PLAYWRIGHT_BROWSERS_PATH"] = Path.Combine(dramenexHome, "mcp", "playwright-browsers"),
            ["npm_config_cache"] = Path.Combine(dramenexHome, "mcp", "npm-cache")
        };
        // The with expression copies the record, so Transport, Url, Headers and the other fields
        // carry over unchanged.
        return config with
        {
            Command = node,
            Args = [bootstrap],
            Env = environment
        };
    }

    /// <summary>
    /// When the feature is enabled, an explicit URL is enough. Without one, a pgvector backend
    /// under homeDir is needed, and a null or blank homeDir gives false.
    /// </summary>
    private static bool ShouldSeedMemoryServer(DramenexOptions options, string? homeDir)
    {
        if (!options.LanvedorMcpMemoryEnabled)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(ResolveMemoryUrl(options)))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(homeDir)
               && LanvedorCellCapabilities.HasPgVectorMemoryBackend(homeDir);
    }

    /// <summary>
    /// A non-loopback server URL rules out bundled mode even if the option or the environment
    /// variable asks for it. Only "1" or a case-insensitive "true" in the variable enables it.
    /// </summary>
    private static bool IsBundledLocal(DramenexOptions options)
    {
        if (!IsLoopbackServer(options.EffectiveServerUrl))
        {
            return false;
        }

        if (options.BundledLocalMode)
        {
            return true;
        }

        var env = Environment.GetEnvironmentVariable("DRAMENEX_BUNDLED_LOCAL");
        if (IsTruthy(env))
        {
            return true;
        }

        if (IsFalsy(env))
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// An unparseable or relative URL is treated as not loopback. IPv6 loopback is accepted with or
    /// without brackets.
    /// </summary>
    private static bool IsLoopbackServer(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("[::1]", StringComparison.OrdinalIgnoreCase)
               || uri.Host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTruthy(string? value) =>
        string.Equals(value, "1", StringComparison.Ordinal)
        || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static bool IsFalsy(string? value) =>
        string.Equals(value, "0", StringComparison.Ordinal)
        || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

    public static string? ResolveMemoryUrl(DramenexOptions options) =>
        FirstNonEmpty(options.LanvedorMcpMemoryUrl);

    /// <summary>
    /// Returns the first non-blank candidate, trimmed. If every candidate is null or whitespace, it
    /// returns null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// For example, ".../lanvedor-mcp-memory/health/" is trimmed and becomes
    /// ".../lanvedor-mcp-memory/sse". A URL that already ends in /sse is kept. A bare host URL
    /// gains "/lanvedor-mcp-memory/sse".
    /// </summary>
    private static string NormalisePath(string url, string? serverName = null)
    {
        var trimmed = url.Trim().TrimEnd('/');
        if (trimmed.EndsWith(HealthPath, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed[..^HealthPath.Length] + SsePath;
        }

        if (trimmed.EndsWith(SsePath, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var root = RouteRootFor(serverName);
        if (trimmed.EndsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed + SsePath;
        }

        return trimmed + root + SsePath;
    }

    /// <summary>
    /// Only the memory server has a route root, so any other name, or null, throws unless the URL
    /// already ended in /health or /sse.
    /// </summary>
    private static string RouteRootFor(string? serverName)
    {
        if (string.Equals(serverName, MemoryServerName, StringComparison.OrdinalIgnoreCase))
        {
            return "/lanvedor-mcp-memory";
        }

        throw new ArgumentException($"Unknown MCP server '{serverName}'.", nameof(serverName));
    }
}
