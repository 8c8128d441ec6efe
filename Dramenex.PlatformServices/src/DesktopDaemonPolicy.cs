using System.Diagnostics;

namespace Dramenex.PlatformServices;

/// <summary>Interactive GUI session → cell host must own the daemon.</summary>
public static class DesktopDaemonPolicy
{
    public const string GuardViolationMessage =
        "Dramenex daemon cannot start standalone on a desktop GUI session.\n" +
        "  Start Dramenex from the desktop app, or run:  dramenex cell\n" +
        "  (the cell hosts the daemon + REST + Web UI in one supervised process).\n" +
        "  On headless servers (no GUI), run:  dramenex daemon start";

    public const string CellHostLostMessage =
        "Dramenex cell host stopped; stopping the daemon (desktop GUI sessions require a supervised cell host).";

    /// <summary>True when the current process is attached to an interactive desktop GUI session.</summary>
    public static bool IsInteractiveGuiSession()
    {
        // DRAMENEX_HEADLESS wins over all platform detection.
        if (IsExplicitHeadless())
        {
            return false;
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Session 0 = services / headless; normal user logon = interactive.
                return Process.GetCurrentProcess().SessionId != 0;
            }
            catch
            {
                // If the session id cannot be read, the runtime's interactive flag decides.
                return Environment.UserInteractive;
            }
        }

        if (OperatingSystem.IsMacOS())
        {
            // macOS desktops use Quartz rather than X11/Wayland; a remote SSH login counts as headless.
            return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SSH_CONNECTION"))
                && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SSH_TTY"));
        }

        if (OperatingSystem.IsLinux())
        {
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            var wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
            // On Linux, a set X11 or Wayland display is the only sign of a GUI session.
            return !string.IsNullOrWhiteSpace(display) || !string.IsNullOrWhiteSpace(wayland);
        }

        return Environment.UserInteractive;
    }

    /// <summary>True on a desktop GUI session where the daemon requires a parent cell host.</summary>
    public static bool RequiresCellHostForDaemon() =>
        IsInteractiveGuiSession() && !IsStackManagedSpawn();

    /// <summary>Cell-host spawns the daemon with DRAMENEX_STACK_MANAGED_SPAWN=1; allow only that path.</summary>
    private static bool IsStackManagedSpawn()
    {
        var val = Environment.GetEnvironmentVariable("DRAMENEX_STACK_MANAGED_SPAWN");
        // Only "1" or "true" in any case counts; values such as "yes" are treated as unset.
        return string.Equals(val, "1", StringComparison.Ordinal)
            || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExplicitHeadless()
    {
        var val = Environment.GetEnvironmentVariable("DRAMENEX_HEADLESS");
        return string.Equals(val, "1", StringComparison.Ordinal)
            || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
    }
}
