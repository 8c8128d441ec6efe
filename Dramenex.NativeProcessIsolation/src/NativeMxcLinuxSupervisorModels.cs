/*
 * Describes how to relaunch the current dramenex host as a supervisor process, and the request
 * record that bundles a process spec with the scope, lease nonce, unit name and invocation. The
 * invocation is resolved from the running process and fails unless that process is a Linux
 * dramenex host with an absolute executable path.
 */
using System.Reflection;

namespace Dramenex.NativeProcessIsolation;

public sealed record NativeMxcLinuxSupervisorInvocation(string ExecutablePath, IReadOnlyList<string> ArgumentsPrefix, IReadOnlyList<string> RuntimeSearchDirectories)
{
    public static NativeMxcLinuxSupervisorInvocation ResolveCurrentDramenexHost()
    {
        var entryAssembly = Assembly.GetEntryAssembly();
        var processPath = Environment.ProcessPath;
        // Only a Linux host whose entry assembly is dramenex, with an absolute process path, can
        // relaunch itself as supervisor.
        if (!OperatingSystem.IsLinux() || entryAssembly?.GetName().Name != "dramenex" || string.IsNullOrWhiteSpace(processPath) || !Path.IsPathFullyQualified(processPath))
            throw new PlatformNotSupportedException("mxc_supervisor_invocation_not_configured");
        // Under the dotnet launcher, the entry assembly path must come before the verb. For
        // example, /usr/bin/dotnet yields [assembly location, "native-mxc-supervisor"], while an
        // apphost takes the verb directly.
        IReadOnlyList<string> arguments = Path.GetFileNameWithoutExtension(processPath) == "dotnet" ? [entryAssembly!.Location, "native-mxc-supervisor"] : ["native-mxc-supervisor"];
        // This catches an empty assembly Location, which would otherwise yield a broken command
        // line.
        if (arguments.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("mxc_supervisor_invocation_invalid");
        // The runtime search path is fixed to /usr/bin, whatever the host's own location.
        return new(processPath, arguments, ["/usr/bin"]);
    }
}
public sealed record NativeMxcLinuxSupervisorRequest(int Version, NativeMxcLinuxProcessSpec Spec, string ProcessScopeId, string LeaseNonce, string UnitName, NativeMxcLinuxSupervisorInvocation Invocation);
