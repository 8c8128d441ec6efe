using Dramenex.ServiceCatalog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

// Uninstall handlers of the extension catalog, gathered from PolicyAndGrants, SidecarsAndRebuild and TargetLifecycle; the other
// version (backup path) stands in ExtensionCatalogEndpoints.Uninstall.OtherVersion.cs, left out.
internal static partial class ExtensionCatalogEndpoints
{
    private static async Task<IResult> UninstallExtensionAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        ExtensionUninstallRequest request,
        CancellationToken ct)
    {
        // The actor is resolved first, so a rejected caller never reaches the serialized mutation.
        var actor = ResolveUninstallActor(http, "uninstall");
        if (actor.Error is not null)
        {
            return actor.Error;
        }

        return await RunExtensionMutationSerializedAsync(
                homeDir,
                extensionId,
                token => UninstallExtension(
                    homeDir,
                    http,
                    extensionId,
                    request,
                    actor.AccountId!,
                    token),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Uninstalls an extension. Built-in extensions are refused with 409. The local runtime is
    /// stopped and target deployments are disabled before the package is removed.
    /// </summary>
    private static async Task<IResult> UninstallExtension(
        string homeDir,
        HttpContext http,
        string extensionId,
        ExtensionUninstallRequest? request,
        string actorAccountId,
        CancellationToken ct)
    {
        try
        {
            var lifecycle = CreateLifecycle(homeDir, http);
            var details = await lifecycle.GetDetailsAsync(extensionId, null, ct).ConfigureAwait(false);
            // When the extension is not found, the stop and disable steps are skipped and the
            // uninstall still goes ahead.
            if (details is not null)
            {
                if (BuiltInProviderPolicy.IsBuiltInSource(details.State.SourceName))
                {
                    return Results.Json(
                        new
                        {
                            error = "bundled_extension_not_removable",
                            message = "Built-in extensions cannot be uninstalled."
                        },
                        JsonOptions,
                        statusCode: StatusCodes.Status409Conflict);
                }

                var stop = await CreateSupervisor(homeDir, http).StopAsync(extensionId, ct: ct)
                    .ConfigureAwait(false);
                if (!stop.Succeeded)
                {
                    return LocalRuntimeQuiescenceFailure("extension_uninstall_quiescence_failed");
                }

                var targetRemoval = await DisableTargetDeploymentsAsync(homeDir, http, details, ct)
                    .ConfigureAwait(false);
                if (targetRemoval is not null)
                {
                    return targetRemoval;
                }
            }

            // A null request maps every option as null.
            if (!ModuleUninstallRequest.TryMap(
                    request?.SchemaVersion,
                    request?.RemovePackageFiles,
                    request?.ScopedDataDisposition,
                    null,
                    request?.DeleteFiles,
                    out var uninstallRequest,
                    out var mapError))
            {
                return Results.Json(
                    new { error = "invalid_uninstall_request", message = mapError },
                    JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var result = await lifecycle.UninstallAsync(
                    extensionId,
                    uninstallRequest,
                    actorAccountId: actorAccountId,
                    ct: ct)
                .ConfigureAwait(false);
            // The export archive path is always cleared before it is returned.
            return LifecycleResult(result with { ExportArchivePath = null });
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, becomes a 409 carrying the exception message.
            return Results.Json(
                new { error = "extension_uninstall_failed", message = ex.Message },
                JsonOptions,
                statusCode: StatusCodes.Status409Conflict);
        }
    }
}
