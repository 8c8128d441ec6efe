/*
 * Opens a file or URL with the platform's default handler: the Windows shell, macOS open, or
 * xdg-open elsewhere.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dramenex.HostSupervisor;

public sealed class DefaultFileOpener : IFileOpener
{
    public void Open(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Shell execution lets Windows pick the handler for the target's type or scheme.
            Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true,
            });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // ArgumentList passes the target as a single argument, so spaces in a path are not
            // split.
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                ArgumentList = { target },
                UseShellExecute = false,
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                ArgumentList = { target },
                UseShellExecute = false,
            });
        }
    }
}
