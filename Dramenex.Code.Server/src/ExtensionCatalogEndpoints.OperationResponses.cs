/*
 * Declares private, immutable positional records for result data on extension update preview,
 * install, update and recovery operations; each nests catalog, preview and installed-item types
 * defined elsewhere, and they share no state.
 */
using Microsoft.Extensions.Options;
using Dramenex.Cell.Db;
using Dramenex.ControlPlane;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Dramenex.Daemon;
using Dramenex.ExtensionHost;
using Dramenex.LiteRt;
using Dramenex.ServiceCatalog;
using Dramenex.Contracts;
using Dramenex.Roaming;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Pairs a catalog entry with an optional installed entry and the two version strings;
    /// NewCapabilities is a separate list from Capabilities, and NativeDependencyGraph is typed as
    /// object, so any value can be assigned.
    /// </summary>
    private sealed record ExtensionUpdatePreviewResponse(
        ExtensionCatalogItem Extension,
        ExtensionInstalledItem? Installed,
        PackageInstallPreview Preview,
        string CurrentVersion,
        string LatestVersion,
        bool UpdateAvailable,
        IReadOnlyList<string> Notes,
        IReadOnlyList<ExtensionInstallCapabilityPreview> Capabilities,
        IReadOnlyList<ExtensionInstallCapabilityPreview> NewCapabilities,
        bool RequiresConsent,
        object NativeDependencyGraph);

    /// <summary>
    /// Preview and Installed are nullable, so a result with Ok false can leave them out and report
    /// Errors instead.
    /// </summary>
    private sealed record ExtensionInstallOperationResponse(
        bool Ok,
        string Message,
        PackageInstallPreview? Preview,
        ExtensionInstalledItem? Installed,
        IReadOnlyList<string> Errors);

    /// <summary>
    /// Same shape as the install result, plus the current and latest version strings.
    /// </summary>
    private sealed record ExtensionUpdateOperationResponse(
        bool Ok,
        string Message,
        string CurrentVersion,
        string LatestVersion,
        PackageInstallPreview? Preview,
        ExtensionInstalledItem? Installed,
        IReadOnlyList<string> Errors);

    private sealed partial record ExtensionRecoveryOperationResponse(
        bool Ok,
        string Message,
        ModuleInstallRecoveryResult? Recovery,
        ExtensionInstalledItem? Installed);
}
