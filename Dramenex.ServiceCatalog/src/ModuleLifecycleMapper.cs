/*
 * Turns a module's install and runtime status strings into one ModuleLifecycle value, with a
 * second overload that reads both strings from a ModuleInstallState. Checks run in a fixed order:
 * a disabled install wins, then a known runtime status, then the install status alone.
 */
using System;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>Maps a module's install and runtime status to a ModuleLifecycle state.</summary>
public static class ModuleLifecycleMapper
{
    public static ModuleLifecycle FromInstallState(string installStatus, string runtimeStatus)
    {
        installStatus ??= string.Empty;
        runtimeStatus ??= string.Empty;
        if (Eq(installStatus, "disabled")) return ModuleLifecycle.Disabled;
        // Runtime status outranks install status, so "start-blocked" with runtime "running" yields
        // Active, not Degraded.
        if (Eq(runtimeStatus, "running")) return ModuleLifecycle.Active;
        if (Eq(runtimeStatus, "failed") || Eq(runtimeStatus, "unhealthy")) return ModuleLifecycle.Error;
        if (Eq(runtimeStatus, "stopped")) return ModuleLifecycle.Stopped;
        // Null or unrecognised input ends up with the enum's default value here.
        return installStatus.ToLowerInvariant() switch
        {
            "configured" => ModuleLifecycle.Stopped,
            "start-blocked" => ModuleLifecycle.Degraded,
            "installed-not-started" => ModuleLifecycle.Installed,
            "installed-not-active" => ModuleLifecycle.Installed,
            "quarantined" => ModuleLifecycle.Error,
            "uninstalled" => ModuleLifecycle.NotInstalled,
            _ => default,
        };
    }

    public static ModuleLifecycle FromInstallState(ModuleInstallState state)
        => FromInstallState(state.Status, state.RuntimeState.Status);

    private static bool Eq(string value, string constant)
        => string.Equals(value, constant, StringComparison.OrdinalIgnoreCase);
}
