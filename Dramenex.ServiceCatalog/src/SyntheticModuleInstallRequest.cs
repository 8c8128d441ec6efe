namespace Dramenex.ServiceCatalog;

/// <summary>
/// One file to write into a synthetic module's staging directory.
/// </summary>
/// <param name="RelativePath">Path relative to the staging root.</param>
/// <param name="Content">Bytes to write.</param>
public sealed record SyntheticModuleFile(string RelativePath, byte[] Content);

/// <summary>
/// Everything needed to install a manifest-only (synthetic) module.
/// </summary>
/// <param name="Manifest">The synthetic manifest.</param>
/// <param name="ModulesRoot">Root directory the install writes under.</param>
/// <param name="SourceKind">Source kind recorded for the installed module.</param>
/// <param name="SourceName">Source provider/name recorded for the installed module.</param>
/// <param name="SourceUrl">Source homepage URL recorded for the installed module.</param>
/// <param name="ExtraFiles">Optional additional staging files, relative paths allowed under
/// subdirectories.</param>
/// <param name="CapabilityGrants">Optional explicit capability grants.</param>
/// <param name="PopulateStagingAsync">Optional async callback that populates staging; it receives the
/// staging root and a <c>CancellationToken</c>.</param>
public sealed record SyntheticModuleInstallRequest(
    ModuleManifest Manifest,
    string ModulesRoot,
    string SourceKind,
    string SourceName,
    string SourceUrl,
    IReadOnlyList<SyntheticModuleFile>? ExtraFiles = null,
    IReadOnlyList<CapabilityGrant>? CapabilityGrants = null,
    Func<string, CancellationToken, Task>? PopulateStagingAsync = null);
