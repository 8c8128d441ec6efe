/*
 * Records a module install outcome: success flag, module and version, install, state and manifest
 * paths, installed files and errors.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public sealed record SyntheticModuleInstallResult(
    bool Succeeded,
    string ModuleId,
    string Version,
    string InstallDirectory,
    string StatePath,
    string ManifestPath,
    IReadOnlyList<string> InstalledFiles,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Failure factory: keeps the given errors, leaves all three paths empty and lists no installed
    /// files.
    /// </summary>
    public static SyntheticModuleInstallResult Fail(string moduleId, string version, params string[] errors)
    {
        return new SyntheticModuleInstallResult(
            false,
            moduleId,
            version,
            "",
            "",
            "",
            Array.Empty<string>(),
            errors);
    }
}
