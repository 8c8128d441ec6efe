using System.IO.Compression;

namespace Dramenex.Roaming;

/// <summary>
/// Packs a bundle directory into one zip file and unpacks it again; the zip reader refuses entries
/// that would land outside the destination.
/// </summary>
public static class BundlePackager
{
    public static void Pack(string bundleDirectory, string packageFile)
    {
        if (File.Exists(packageFile)) File.Delete(packageFile);
        ZipFile.CreateFromDirectory(bundleDirectory, packageFile, CompressionLevel.Optimal, includeBaseDirectory: false);
    }

    public static void Unpack(string packageFile, string bundleDirectory)
    {
        Directory.CreateDirectory(bundleDirectory);
        ZipFile.ExtractToDirectory(packageFile, bundleDirectory, overwriteFiles: true);
    }
}
