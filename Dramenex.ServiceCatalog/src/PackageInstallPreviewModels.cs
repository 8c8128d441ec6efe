/*
 * Immutable records describe a package install preview, holding target directories, the artifact's
 * source, hash and local path, declared permissions, planned steps, warnings, errors and
 * components, plus derived display text.
 */
namespace Dramenex.ServiceCatalog;

public sealed record PackageInstallPreview(
    string PackageId,
    string PackageName,
    string Version,
    string Runtime,
    string InstallDirectory,
    string StagingDirectory,
    PackageInstallArtifactPreview Artifact,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<PackageInstallPreviewStep> Steps,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<ModuleComponentInstallPreview> Components)
{
    /// <summary>
    /// Readiness depends only on Errors, so warnings alone never block preparation.
    /// </summary>
    public bool CanPrepare => Errors.Count == 0;

    public string FriendlyStatus =>
        CanPrepare
            ? "Install preview is ready."
            : "Install preview needs attention.";

    /// <summary>
    /// For example, permissions ["network", "files"] give "network, files", and an empty list gives
    /// the fallback text.
    /// </summary>
    public string PermissionSummary =>
        Permissions.Count == 0
            ? "No extra permissions declared"
            : string.Join(", ", Permissions);
}

/// <summary>
/// SizeBytes is nullable, so the size may be unknown.
/// </summary>
public sealed record PackageInstallArtifactPreview(
    string Rid,
    string Source,
    string SourceKind,
    string Sha256,
    string LocalPath,
    long? SizeBytes);

public sealed record PackageInstallPreviewStep(
    string Name,
    string Detail,
    PackageInstallPreviewStepStatus Status);
