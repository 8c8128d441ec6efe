using Dramenex.Extensions.Abstractions.Events;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Binds an event delivery target to the handler component of the one active install of its
/// package, and only while that install still has the target's digest.
/// </summary>
internal sealed class InstalledExtensionEventComponentResolver(string homeDir) : IExtensionEventComponentResolver
{
    public bool TryResolve(ExtensionEventDeliveryTarget target, out ExtensionEventComponentBinding binding)
    {
        ArgumentNullException.ThrowIfNull(target);
        binding = null!;
        if (!ExtensionEventExports.IsSupported(target.ExportIdentity)) return false;
        VerifiedPackageAuthority authority;
        // A missing, inactive, ambiguous or unverifiable install leaves the target unbound.
        try { authority = InstalledContributionInvoker.ResolveAuthority(homeDir, target.PackageId); }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return false; }
        if (!string.Equals(authority.State.PackageDigest, target.PackageDigest, StringComparison.Ordinal)) return false;
        var component = authority.ComponentFor(target.ComponentId);
        if (component is null) return false;
        binding = new ExtensionEventComponentBinding(
            component.AbsolutePath,
            component.Digest,
            InstalledPackageSidecar.CacheDirectoryFor(authority.State, Path.Combine(homeDir, "modules"), target.PackageDigest),
            authority.State.Version,
            component.World,
            target.ExportIdentity,
            InstalledState: authority.State,
            InstallDirectory: authority.InstallRoot);
        return true;
    }
}
