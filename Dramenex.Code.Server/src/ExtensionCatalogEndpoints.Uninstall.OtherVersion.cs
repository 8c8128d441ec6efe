using Dramenex.ServiceCatalog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

// Another version of the uninstall handler (moved out of ExtensionCatalogEndpoints.Uninstall.cs
// unchanged): a request with a backup path and a ModuleLifecycleManager built over a state store;
// left out of the build.
internal static partial class ExtensionCatalogEndpoints
{
    private static async Task<IResult> UninstallInstalledExtensionAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        ExtensionUninstallRequest request,
        string actorAccountId,
        CancellationToken ct)
    {
        var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
        var logger = loggerFactory?.CreateLogger<ModuleLifecycleManager>();
        var lifecycle = new ModuleLifecycleManager(
            new JsonModuleInstallStateStore(homeDir), homeDir, logger,
            databaseArtifactProvisioning: http.RequestServices.GetRequiredService<IDatabaseArtifactProvisioner>());
        // The first uninstall call must succeed before the runtime is stopped. A refused request
        // leaves the runtime running. Only the second call's result is returned.
        var preflight = await lifecycle.UninstallAsync(
            extensionId, request.BackupPath, request.CreateBackup, actorAccountId, ct).ConfigureAwait(false);
        if (!preflight.Succeeded) return LifecycleResult(preflight);
        await CreateSupervisor(homeDir, http).StopAsync(extensionId, ct: ct).ConfigureAwait(false);
        var result = await lifecycle.UninstallAsync(
            extensionId, request.BackupPath, request.CreateBackup, actorAccountId, ct).ConfigureAwait(false);
        return LifecycleResult(result);
    }
}
