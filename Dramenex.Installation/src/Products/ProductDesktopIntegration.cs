/*
 * Creates Windows .lnk shortcuts on the desktop or in the Startup folder through the WScript.Shell
 * COM object, using late binding. Both public methods return false on other platforms or when the
 * target executable is missing. Shortcut creation turns any exception into false and reports true
 * only if the shortcut file exists after saving.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Dramenex.Installation.Products;

/// <summary>
/// Optional per-user desktop/startup integration. Failures here must never fail
/// an install — the caller treats this as best-effort.
/// </summary>
public static class ProductDesktopIntegration
{
    public static bool TryCreateDesktopShortcut(
        string targetExecutable, string shortcutName, string? iconPath = null)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(targetExecutable)) return false;
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            shortcutName + ".lnk");
        return CreateWindowsShortcut(shortcutPath, targetExecutable, shortcutName, iconPath);
    }

    public static bool TryConfigureAutostart(
        string targetExecutable, string shortcutName, string? iconPath = null)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(targetExecutable)) return false;
        // A shortcut placed in the Startup folder is launched by Windows when the user logs in.
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            shortcutName + ".lnk");
        return CreateWindowsShortcut(shortcutPath, targetExecutable, shortcutName, iconPath);
    }

    private static bool CreateWindowsShortcut(
        string shortcutPath, string targetExecutable, string description, string? iconPath)
    {
        try
        {
            // GetDirectoryName returns null for a root path, which falls back to the current
            // directory.
            var workingDirectory = Path.GetDirectoryName(targetExecutable) ?? Environment.CurrentDirectory;
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            // If the ProgID is not registered, the method returns false without throwing.
            if (shellType is null) return false;

            // Members are resolved at run time through dynamic dispatch, so a COM failure surfaces
            // as an exception and the catch turns it into false.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetExecutable;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = description;
            // The icon is set only when the given file exists; otherwise the shortcut keeps its
            // default icon.
            if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
                shortcut.IconLocation = iconPath;
            shortcut.Save();
            // Success is judged by the file being present after Save, not by Save returning
            // normally.
            return File.Exists(shortcutPath);
        }
        catch
        {
            return false;
        }
    }
}
