namespace Dramenex.ServiceCatalog;

public static partial class ModuleManifestCompatibility
{
    /// <summary>Both the protocol ("0") and the manifest format version are the ones this version serves.</summary>
    public static bool IsSupported(ModuleManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return IsSupportedProtocolVersion(manifest) && manifest.ManifestVersion == ModuleManifest.CurrentManifestVersion;
    }
}
