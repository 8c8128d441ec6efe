using System.Collections;
using ModelContextProtocol.Client;

namespace Dramenex.Daemon.Mcp;

/// <summary>
/// Constructs the complete child environment for local stdio MCP servers. The child receives a small
/// presence-aware operating-system allowlist, then explicitly configured entries. It never inherits the
/// daemon environment implicitly, and tombstones erase inherited provider, daemon, and Dramenex secrets.
/// </summary>
public static class McpChildEnvironment
{
    /// <summary>
    /// Case-insensitive, so "Path" as Windows spells it is kept as well.
    /// </summary>
    public static readonly IReadOnlySet<string> Allowlist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "PATH", "PATHEXT", "SystemRoot", "SystemDrive", "windir", "ComSpec", "OS",
        "PROCESSOR_ARCHITECTURE", "NUMBER_OF_PROCESSORS", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
        "CommonProgramFiles", "ProgramData", "TEMP", "TMP", "TMPDIR", "HOME", "USERPROFILE", "HOMEDRIVE",
        "HOMEPATH", "APPDATA", "LOCALAPPDATA", "XDG_RUNTIME_DIR", "XDG_CONFIG_HOME", "XDG_CACHE_HOME",
        "XDG_DATA_HOME", "LANG", "LANGUAGE", "LC_ALL", "LC_CTYPE", "LC_COLLATE", "LC_MESSAGES", "TZ", "TERM",
        "USER", "USERNAME", "LOGNAME", "SHELL"
    };

    /// <summary>
    /// A null value is a tombstone for an inherited variable. Example: inherited {PATH, KEY} with
    /// configured {KEY: "x"} gives {KEY: "x"}, and PATH stays out of the map.
    /// </summary>
    public static Dictionary<string, string?> Build(
        IDictionary inherited,
        IReadOnlyDictionary<string, string>? configured)
    {
        ArgumentNullException.ThrowIfNull(inherited);
        var environment = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (DictionaryEntry entry in inherited)
        {
            // Keys that are not strings, and empty names, are skipped along with allowlisted
            // names.
            if (entry.Key is not string name || name.Length == 0 || Allowlist.Contains(name))
            {
                continue;
            }
            // Configured names get no tombstone because their value is written below.
            if (configured is null || !configured.ContainsKey(name))
            {
                environment[name] = null;
            }
        }
        // Configured entries are written last, so they win over tombstones and also over
        // allowlisted names.
        if (configured is not null)
        {
            foreach (var (name, value) in configured)
            {
                environment[name] = value;
            }
        }
        return environment;
    }

    /// <summary>
    /// Produces an SDK stdio transport definition from the current machine environment and the configured
    /// delta.
    /// </summary>
    public static StdioClientTransportOptions CreateOptions(
        string name,
        string command,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? configured,
        Action<string>? standardErrorLine = null,
        IDictionary? inherited = null) =>
        new()
        {
            Name = name,
            Command = command,
            Arguments = arguments is null ? null : [.. arguments],
            EnvironmentVariables = Build(inherited ?? Environment.GetEnvironmentVariables(), configured)!,
            ShutdownTimeout = TimeSpan.FromSeconds(5),
            StandardErrorLines = standardErrorLine
        };
}
