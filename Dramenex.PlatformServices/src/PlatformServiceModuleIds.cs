namespace Dramenex.PlatformServices;

/// <summary>
/// Known optional Dramenex platform service module ids.
/// </summary>
public static class PlatformServiceModuleIds
{
    public const string MachineRemote = "dramenex.machine.remote";
    public const string LanvedorMcpMemory = "lanvedor.mcp.memory";

    /// <summary>
    /// All defines which ids IsPlatformService accepts. DefaultAutoStart lists the ids the health
    /// monitor restarts.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [MachineRemote, LanvedorMcpMemory];

    /// <summary>Modules started by default when external platform-service mode is enabled.</summary>
    public static IReadOnlyList<string> DefaultAutoStart { get; } = [MachineRemote];

    /// <summary>
    /// Blank ids are never accepted, and case is ignored, e.g. "Dramenex.Machine.Remote" matches.
    /// </summary>
    public static bool IsPlatformService(string moduleId)
    {
        if (string.IsNullOrWhiteSpace(moduleId))
            return false;

        foreach (var id in All)
        {
            if (string.Equals(id, moduleId, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
