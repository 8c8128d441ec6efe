/*
 * Records carrying a module install request and its outcome: the request pairs a package preview
 * with manifest and source details, and the result gathers step outcomes, installed files and
 * errors.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleInstallRequest(
    PackageInstallPreview Preview,
    string ManifestPath,
    string SourceName,
    string SourceUrl,
    string SourceKind = "");

public sealed record ModuleInstallResult(
    string PackageId,
    string PackageName,
    string Version,
    string InstallDirectory,
    string StatePath,
    IReadOnlyList<ModuleInstallStepResult> Steps,
    IReadOnlyList<string> InstalledFiles,
    IReadOnlyList<string> Errors,
    System.DateTimeOffset InstalledAt)
{
    /// <summary>
    /// Success depends only on Errors being empty, not on step statuses or InstalledFiles.
    /// </summary>
    public bool Succeeded => Errors.Count == 0;

    /// <summary>
    /// Fixed user-facing text, chosen solely by Succeeded.
    /// </summary>
    public string FriendlyStatus => Succeeded
        ? "Module files installed transactionally. Service start/configuration comes next."
        : "Module install failed and partial files were rolled back.";
}

public sealed record ModuleInstallStepResult(
    string Name,
    string Detail,
    ModuleInstallStepStatus Status);
