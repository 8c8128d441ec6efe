using System.Diagnostics;

namespace Dramenex.ExtensionHost;

/// <summary>Terminates a sidecar process with the operating system, used outside any channel.</summary>
internal sealed class OsSidecarProcessTerminator : ISidecarProcessTerminator
{
    public static OsSidecarProcessTerminator Instance { get; } = new();

    /// <remarks>
    /// Without a handle the process is resolved by its pid. Either way it is killed only while it still
    /// matches the recorded identity, and its exit is then awaited within <paramref name="timeout"/>.
    /// </remarks>
    public void Terminate(SidecarProcessIdentity identity, Process? handle, TimeSpan timeout)
    {
        // A caller's handle stays the caller's to dispose; only a process resolved here is
        // disposed in the finally.
        var process = handle;
        if (process is null)
        {
            try
            {
                process = Process.GetProcessById(identity.ProcessId);
            }
            catch (ArgumentException)
            {
                // No process holds the pid, so there is nothing left to kill.
                return;
            }
        }

        try
        {
            // A recycled pid fails this check, so an unrelated process is never killed.
            if (!SidecarProcesses.Matches(process, identity))
            {
                return;
            }

            try
            {
                // Children the sidecar started are killed with it.
                process.Kill(entireProcessTree: true);
            }
            // The process exited in the window between the identity check and the kill.
            catch (InvalidOperationException) when (SafeHasExited(process))
            {
            }

            // The wait is bounded by timeout, so a process that outlives the kill cannot block the
            // caller indefinitely.
            process.WaitForExit(timeout);
        }
        finally
        {
            if (handle is null)
            {
                process.Dispose();
            }
        }
    }

    private static bool SafeHasExited(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            // A process whose state cannot be read is treated as exited, so the kill failure is
            // swallowed.
            return true;
        }
    }
}
