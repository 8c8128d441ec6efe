using System.Reflection;

namespace Dramenex.Daemon.Configuration;

/// <summary>
/// What the daemon reports about the machine it runs on: host name, home directory and the
/// version of this build (the assembly's informational version, without its source-revision
/// suffix).
/// </summary>
public sealed record MachineMetadata(string Host, string HomeDir, string DramenexCmdVersion)
{
    public static MachineMetadata Build(DramenexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var version = typeof(MachineMetadata).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(MachineMetadata).Assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var plus = version.IndexOf('+');
        return new MachineMetadata(
            Environment.MachineName,
            paths.HomeDir,
            plus >= 0 ? version[..plus] : version);
    }
}
