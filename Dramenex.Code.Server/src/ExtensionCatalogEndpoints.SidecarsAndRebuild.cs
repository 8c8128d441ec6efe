/*
 * Serves extension endpoints for rebuilding an extension, downloading an uninstall export, listing
 * sidecar states and recovering a sidecar, along with helpers that shape catalog data into
 * response items. The uninstall export download and sidecar recovery first resolve an acting
 * account and return its error result when there is one. Sidecar endpoints use the registry
 * registered in request services, or else one built for the home directory. Target deployment
 * selections rewrite the install state one machine at a time, saving after each step, and then
 * reload the module details.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Cors;
using Microsoft.Net.Http.Headers;
using Npgsql;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Rebuilding is a Restart run of the installed extension, run through the per-extension
    /// serializer, which supplies the token the restart receives.
    /// </summary>
    internal static async Task<IResult> RebuildExtensionAsync(
        string homeDir,
        string extensionId,
        CancellationToken ct)
    {
        return await RunExtensionMutationSerializedAsync(
            homeDir,
            extensionId,
            token => RunInstalledExtensionAsync(
                homeDir,
                extensionId,
                ExtensionRuntimeAction.Restart,
                token),
            ct).ConfigureAwait(false);
    }

    internal static async Task<IResult> DownloadUninstallExportAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        string exportId,
        CancellationToken ct)
    {
        var actor = ResolveUninstallActor(http, "uninstall");
        if (actor.Error is not null)
        {
            return actor.Error;
        }

        // Returns 404 if the owned archive cannot be resolved or the resolved path no longer
        // exists on disk, using the resolver's message or else a default.
        if (!ModuleScopedDataUninstall.TryResolveOwnedExportArchive(
                ModulesRoot(homeDir),
                extensionId,
                exportId,
                out var archive,
                out var message) || !File.Exists(archive))
        {
            return Results.Json(
                new { error = "export_not_found", message = message ?? "The uninstall export was not found." },
                JsonOptions,
                null,
                StatusCodes.Status404NotFound);
        }

        // Cancellation is checked only after the lookup. The archive is then returned as a zip
        // whose download name is its own file name.
        ct.ThrowIfCancellationRequested();
        return Results.File(
            archive,
            "application/zip",
            Path.GetFileName(archive));
    }

    internal static IResult GetSidecarStates(string homeDir, HttpContext http) =>
        ReadSidecarStates(homeDir, http);

    internal static async Task<IResult> RecoverSidecarWithStatusAsync(
        string homeDir,
        HttpContext http,
        string digest,
        SidecarRecoveryRequest request,
        CancellationToken ct)
    {
        return await RecoverSidecarAsync(homeDir, http, digest, request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The grant is marked accepted only when the permission id is in the package's
    /// install-accepted set.
    /// </summary>
    private static ExtensionAccountGrantPermission ToGrantPermission(
        InstalledPackageCapabilities capabilities,
        DeclaredPermission permission) =>
        new ExtensionAccountGrantPermission(
            permission.Id,
            permission.Scope,
            permission.Reason,
            capabilities.InstallAccepted.Contains(permission.Id));

    private static ExtensionSourceItem ToSourceItem(
        CatalogSource source,
        IReadOnlyDictionary<string, CatalogSourceScanSummary> summariesById,
        HashSet<string> storedIds)
    {
        // With no scan summary for this id, every field falls back to the stored source values and
        // the package count is 0, so a source with no summary and a null status message reports
        // "Source is configured.".
        summariesById.TryGetValue(source.Id, out var summary);
        return new ExtensionSourceItem(
            source.Id,
            source.Name,
            source.Url,
            source.Branch,
            source.Subfolder,
            source.Kind,
            source.Enabled,
            storedIds.Contains(source.Id),
            summary?.Status.ToString() ?? source.Status.ToString(),
            summary?.FriendlyMessage ?? source.StatusMessage ?? "Source is configured.",
            summary is not null ? summary.CheckedAt : source.LastChecked,
            summary?.PackageCount ?? 0);
    }

    /// <summary>
    /// Runs each machine of each selection in order against the state built so far. The first
    /// resolution failure or failed deployment throws, and any earlier steps stay saved.
    /// </summary>
    private static async Task<ModuleInstallDetails> ApplyTargetDeploymentSelectionsAsync(
        string homeDir,
        HttpContext http,
        ModuleInstallDetails details,
        IReadOnlyList<ExtensionTargetDeploymentSelection> selections,
        CancellationToken ct)
    {
        var state = details.State;
        var changed = false;
        foreach (var selection in selections)
        {
            foreach (var machineId in selection.MachineIds)
            {
                // Rebuilds the details from the accumulated state so that the lookup and the
                // materializer see updates from earlier machines.
                var current = details with { State = state };
                var component = current.State.Components.FirstOrDefault(candidate =>
                    string.Equals(candidate.ComponentId, selection.ComponentId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(candidate.Cell, "target", StringComparison.OrdinalIgnoreCase));
                // A selection that names no component in the "target" cell is skipped without an
                // error.
                if (component is null)
                {
                    continue;
                }

                var resolution = await ResolveTargetMachineDeploymentAsync(homeDir, http, machineId, ct)
                    .ConfigureAwait(false);
                if (resolution.Error is not null)
                {
                    // Throws the resolver's error code, or a default code when there is none.
                    throw new InvalidOperationException(resolution.ErrorCode ?? "target_machine_unavailable");
                }

                var materializer = new ModuleTargetDeploymentMaterializer(
                    TargetDeploymentsRoot(homeDir),
                    null,
                    null,
                    resolution.Transport);
                var target = await materializer.SetTargetAsync(current, component, resolution.Target, true, ct)
                    .ConfigureAwait(false);
                var updated = UpdateTargetComponent(component, target);
                // The deployment counts as a success only if the target is enabled and its status
                // is "running" or "installed".
                var deployed = target.Enabled && target.Status is "running" or "installed";

                // Only the component with this id in the "target" cell is replaced, matched
                // case-insensitively.
                state = state with
                {
                    Components = state.Components
                        .Select(candidate => string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(candidate.Cell, "target", StringComparison.OrdinalIgnoreCase)
                            ? updated
                            : candidate)
                        .ToArray()
                };

                // The failed target is saved before throwing, so the stored state records the
                // unsuccessful attempt.
                if (!deployed)
                {
                    await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
                    throw new InvalidOperationException("target_update_deployment_failed");
                }

                changed = true;
                await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
            }
        }

        // If nothing matched, the original details are returned and nothing is written.
        if (!changed)
        {
            return details;
        }

        // After the write, details are reloaded through the lifecycle. If that returns null, the
        // original details carrying the new state are returned instead.
        await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
        var refreshed = await CreateLifecycle(homeDir, null)
            .GetDetailsAsync(state.ModuleId, null, ct)
            .ConfigureAwait(false);
        return refreshed ?? details with { State = state };
    }

    private const string PublicCatalogBaseUrl = "https://extend.dramenex.example";
    private const string CommunityRepositoryName = "dramenex-community-modules";
    private const string CommunityRepositoryUrl =
        "https://github.com/example-org/dramenex-community-modules.git";

    /// <summary>
    /// A registry registered in request services takes priority. Otherwise one is taken from the
    /// registries for this home directory.
    /// </summary>
    private static ExtensionSidecarRegistry SidecarRegistry(string homeDir, HttpContext http) =>
        http.RequestServices.GetService<ExtensionSidecarRegistry>() ?? ExtensionSidecarRegistries.ForHome(homeDir);

    private static IResult ReadSidecarStates(string homeDir, HttpContext http)
    {
        var registry = SidecarRegistry(homeDir, http);
        // Lists every known digest with its state, and each retirement with its process ids, start
        // times, timestamp, detail and refused acquires.
        return Results.Json(new
        {
            digests = registry.Digests.Select(digest => new { digest, state = registry.StateOf(digest).ToString() }),
            retirements = registry.Retirements.Select(item => new
            {
                packageDigest = item.PackageDigest,
                state = item.State.ToString(),
                processes = item.Processes.Select(process => new
                {
                    processId = process.ProcessId,
                    startTimeUtc = process.StartTimeUtc
                }),
                since = item.Since,
                detail = item.Detail,
                item.RefusedAcquires
            })
        }, JsonOptions);
    }

    private static async Task<IResult> RecoverSidecarAsync(string homeDir, HttpContext http, string digest, SidecarRecoveryRequest request, CancellationToken ct)
    {
        // Item2 holds an error result to return as is. Item1 is the account that the recovery is
        // attributed to.
        var actor = ResolveUninstallActor(http, "sidecar recovery");
        if (actor.Item2 is not null) return actor.Item2;
        // The caller must repeat the path digest exactly, case-sensitively, in confirmDigest. A
        // null request also fails this check and gets 400.
        if (!string.Equals(request?.ConfirmDigest, digest, StringComparison.Ordinal))
            return Results.Json(new { error = "confirmation_required", message = "Repeat the digest in confirmDigest to recover its sidecar." }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);

        // The recovery is recorded against "account:" followed by the resolved actor.
        var result = await SidecarRegistry(homeDir, http).RecoverAsync(digest, "account:" + actor.Item1, ct).ConfigureAwait(false);
        // Both confirmed and unresolved processes are reported, so a partial recovery shows which
        // processes are still outstanding.
        return Results.Json(new
        {
            outcome = result.Outcome.ToString(),
            result.PackageDigest,
            result.Cleared,
            confirmed = result.Confirmed.Select(process => new { processId = process.ProcessId, startTimeUtc = process.StartTimeUtc }),
            unresolved = result.Unresolved.Select(process => new { processId = process.ProcessId, startTimeUtc = process.StartTimeUtc }),
            result.Detail
        }, JsonOptions, statusCode: result.Outcome switch
        {
            SidecarRecoveryOutcome.Recovered => StatusCodes.Status200OK,
            SidecarRecoveryOutcome.NoOwnerState => StatusCodes.Status404NotFound,
            _ => StatusCodes.Status409Conflict
        });
    }
}
