using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// What updating an installed extension to its catalog version would do, without changing it:
    /// the package preview, its capability rows, the rows the installed policy does not grant yet
    /// (consent needed when one requires an explicit grant, as the update route decides) and the
    /// native dependency plan.
    /// </summary>
    private static async Task<IResult> PreviewUpdateAsync(
        string homeDir,
        string extensionId,
        INativeDependencyApprovalRegistry approvals,
        CancellationToken ct)
    {
        var installed = await CreateLifecycle(homeDir).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (installed is null)
            return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var resolved = await ResolveCatalogItemAsync(homeDir, extensionId, ct).ConfigureAwait(false);
        if (resolved?.ManifestPath is not { } manifestPath)
            return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var preview = await CreatePreviewPlanner(homeDir).PreviewAsync(manifestPath, ct).ConfigureAwait(false);
        var manifest = await ModuleManifestReader.ReadFileAsync(manifestPath, ct).ConfigureAwait(false);
        var capabilityPreview = await BuildCapabilityPreviewAsync(manifestPath, manifest, preview, ct).ConfigureAwait(false);
        if (capabilityPreview.Error is not null)
            preview = BlockPreviewForPermissionInspection(preview, capabilityPreview.Error);
        var review = BuildUpdateCapabilityReview(capabilityPreview.Rows, installed.State.RuntimePolicy, null);
        var nativePlan = await BuildNativeDependencyGraphPlanAsync(homeDir, manifest, approvals, ct).ConfigureAwait(false);
        return Results.Json(new ExtensionUpdatePreviewResponse(
            resolved.Value.Item,
            ToInstalledExtension(installed),
            preview,
            installed.State.Version,
            preview.Version,
            !string.Equals(installed.State.Version, preview.Version, StringComparison.OrdinalIgnoreCase),
            string.IsNullOrWhiteSpace(manifest.Changelog.Notes) ? [] : [manifest.Changelog.Notes],
            capabilityPreview.Rows,
            review.Rows,
            review.RequiresUserApproval,
            ToNativeDependencyGraphPreview(extensionId, nativePlan)), JsonOptions);
    }
}
