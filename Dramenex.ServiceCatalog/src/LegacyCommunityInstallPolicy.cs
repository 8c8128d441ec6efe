namespace Dramenex.ServiceCatalog;
using System;
using System.Collections.Generic;

/// <summary>
/// Identifies legacy community package ids that hosts must reject before package install.
/// </summary>
public static class LegacyCommunityInstallPolicy
{
    /// <summary>
    /// Lookups ignore case, and IsBlocked trims the id first, so " Dramenex.Providers.CliProxy " is
    /// blocked. A null, empty or whitespace id is never blocked.
    /// </summary>
    private static readonly HashSet<string> LegacyFakeIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "dramenex.providers.cliproxy",
        "dramenex.providers.omniroute",
        "dramenex.integrations.gitnexus",
        "dramenex.samples.memory-inspector",
        "dramenex.samples.tool-use-counter",
        "dramenex.providers.reference-echo"
    };

    // Packages that used to declare special host-owned registry routes; they are rejected by exact id.
    private static readonly HashSet<string> HostOwnedPackageBlockIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "dramenex.storage.onedrive",
        "dramenex.storage.dropbox"
    };

    /// <summary>True when <paramref name="id"/> is a known fake or host-owned-channel package id.</summary>
    public static bool IsBlocked(string id) =>
        !string.IsNullOrWhiteSpace(id)
        && (LegacyFakeIds.Contains(id.Trim()) || HostOwnedPackageBlockIds.Contains(id.Trim()));
}
