/*
 * Finds a module's manifest by scanning catalog folders for dramenex.module.json files and
 * comparing the id each file declares, ignoring case, not the folder name. The home catalog is
 * searched first, then the nearest catalog folder above the application base directory that holds
 * at least one manifest. The first match wins. Manifests that cannot be parsed are skipped, and
 * TryRead gives null when none matches or the match cannot be read.
 */
using System.IO;
using Dramenex.ServiceCatalog;

namespace Dramenex.PlatformServices;

/// <summary>
/// Locates bundled platform-service manifests and reads entry points without loading them.
/// </summary>
public static class PlatformServiceManifestReader
{
    public static ModuleManifest? TryRead(string moduleId, string? homeDir = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        var path = TryFindManifestPath(moduleId, homeDir);
        if (path is null)
            return null;

        try
        {
            return ModuleManifestReader.ReadJson(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static string? TryFindManifestPath(string moduleId, string? homeDir = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        foreach (var catalogRoot in EnumerateCatalogRoots(homeDir))
        {
            if (!Directory.Exists(catalogRoot))
                continue;

            // Searches recursively and parses every manifest until a match is found, so each
            // lookup reads files from disk again.
            foreach (var manifest in Directory.EnumerateFiles(catalogRoot, "dramenex.module.json", SearchOption.AllDirectories))
            {
                try
                {
                    var declaration = ModuleManifestReader.ReadJson(File.ReadAllText(manifest));
                    if (string.Equals(declaration.Id, moduleId, StringComparison.OrdinalIgnoreCase))
                        return manifest;
                }
                catch
                {
                    continue;
                }
            }
        }

        return null;
    }

    public static IEnumerable<string> EnumerateCatalogRoots(string? homeDir)
    {
        if (!string.IsNullOrWhiteSpace(homeDir))
            yield return Path.Combine(homeDir, "catalog");

        // Walks up from the application directory to the filesystem root; the first catalog that
        // holds a manifest ends the walk, so catalogs further up are never used.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "catalog");
            if (Directory.Exists(candidate) && Directory.EnumerateFiles(candidate, "dramenex.module.json", SearchOption.AllDirectories).Any())
            {
                yield return candidate;
                yield break;
            }
        }
    }
}
