/*
 * Launches child processes; the default starts one and disposes only the Process handle, leaving
 * the child running.
 */
using System.Diagnostics;

namespace Dramenex.HostSupervisor;

public interface IProcessLauncher
{
    void Start(ProcessStartInfo startInfo);
}

public sealed class DefaultProcessLauncher : IProcessLauncher
{
    public void Start(ProcessStartInfo startInfo)
    {
        using var process = Process.Start(startInfo);
    }
}
