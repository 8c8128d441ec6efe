/*
 * Defines the canonical playwright stdio entry and the predicates that recognise it. IsStdio
 * checks the trimmed transport case-insensitively. IsBuiltInStdio needs an exact ordinal match on
 * the name, the command and the three arguments in order, and its config overload also needs a
 * stdio transport and an empty Env.
 */
namespace Dramenex.Daemon.Mcp;

/// <summary>Canonical local-process MCP definitions.</summary>
public static class McpBuiltInPresets
{
    public const string PlaywrightName = "playwright";
    public const string PlaywrightPackage = "@playwright/mcp@0.0.79";

    /// <summary>
    /// True when <paramref name="config"/> uses a local stdio transport.
    /// </summary>
    public static bool IsStdio(McpServerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return string.Equals(config.Transport?.Trim(), "stdio", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns true for the exact local Playwright entry.</summary>
    public static bool IsBuiltInStdio(
        string name,
        string command,
        IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Ordinal comparisons mean a change in case, or extra or reordered arguments, stops the
        // entry counting as built-in.
        return string.Equals(name, PlaywrightName, StringComparison.Ordinal)
               && string.Equals(command, "npx", StringComparison.Ordinal)
               && arguments.SequenceEqual(["-y", PlaywrightPackage, "--headless"], StringComparer.Ordinal);
    }

    public static bool IsBuiltInStdio(string name, McpServerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Any Env entry disqualifies the config, so one rewritten by ResolveBundledPlaywright no
        // longer matches.
        return IsStdio(config)
               && config.Env.Count == 0
               && IsBuiltInStdio(name, config.Command, config.Args);
    }
}
