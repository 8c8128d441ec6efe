/*
 * Runs one lifecycle operation, such as start or restart, on an installed extension's deployment
 * to a target machine and returns the updated install plan. It rejects the request early if a
 * field is missing, the extension is not installed, or no matching component or deployment exists.
 * It then resolves the live target and runs a runtime policy check before start or restart. The
 * operation runs through a materializer, and the resulting component is written back into the
 * install state. The details are read again so the response reflects what was persisted.
 */
namespace Dramenex.Code.Server;

using Dramenex.ServiceCatalog;

internal static partial class ExtensionCatalogEndpoints
{
    private static async Task<IResult> ExecuteTargetMachineOperationAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        ExtensionDeploymentTargetOperationRequest request,
        CancellationToken ct)
    {
        // Whitespace-only values count as missing, so both checks return 400 before any install
        // state is read.
        if (string.IsNullOrWhiteSpace(request.MachineId))
        {
            return Results.Json(new { error = "machine_id_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        }

        if (string.IsNullOrWhiteSpace(request.Operation))
        {
            return Results.Json(new { error = "operation_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        }

        var lifecycle = CreateLifecycle(homeDir, null);
        // A null result means the extension has no install record, which is reported as 404.
        var details = await lifecycle.GetDetailsAsync(extensionId, null, ct).ConfigureAwait(false);
        if (details is null)
        {
            return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        }

        var component = SelectTargetComponent(details.State.Components, request.ComponentId);
        if (component is null)
        {
            return Results.Json(
                new { error = "target_component_not_found", message = "Choose a target-machine component from this extension." },
                JsonOptions,
                statusCode: StatusCodes.Status404NotFound);
        }

        // The machine id is trimmed and compared ignoring case; only the first matching deployment
        // is used.
        var deployment = component.TargetMachines.FirstOrDefault(
            target => string.Equals(target.MachineId, request.MachineId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (deployment is null)
        {
            return Results.Json(
                new { error = "target_deployment_not_found", message = "Deploy this extension to the target machine before running lifecycle operations." },
                JsonOptions,
                statusCode: StatusCodes.Status404NotFound);
        }

        var resolution = await ResolveTargetMachineDeploymentAsync(homeDir, http, request.MachineId.Trim(), ct)
            .ConfigureAwait(false);
        if (resolution.Error is not null)
        {
            return resolution.Error;
        }

        // The trimmed operation is compared case-sensitively, so only exactly "start" or "restart"
        // trigger the policy check; any other value goes to the materializer unchanged.
        var operation = request.Operation.Trim();
        if (operation == "start" || operation == "restart")
        {
            var runtimePolicy = await ValidateTargetRuntimePolicyAsync(details, ct).ConfigureAwait(false);
            if (runtimePolicy is not null)
            {
                return runtimePolicy;
            }
        }

        // Ports prefer the values recorded on the deployment, while responsiveness prefers the
        // live resolution. For example, a recorded ControlPort 5000 over a resolved 6000 gives
        // 5000, and a null recorded port gives 6000.
        var target = resolution.Target with
        {
            ControlPort = deployment.ControlPort ?? resolution.Target.ControlPort,
            DaemonResponsive = resolution.Target.DaemonResponsive ?? deployment.DaemonResponsive,
            DaemonLoopbackApiPort = deployment.DaemonLoopbackApiPort ?? resolution.Target.DaemonLoopbackApiPort
        };

        var materializer = new ModuleTargetDeploymentMaterializer(
            TargetDeploymentsRoot(homeDir),
            transport: resolution.Transport);
        var updated = await materializer.RunTargetOperationAsync(
                details,
                component,
                target,
                operation,
                ct)
            .ConfigureAwait(false);
        var updatedComponent = UpdateTargetComponent(component, updated);
        // Components are matched by Cell and ComponentId, ignoring case; every match is replaced by the
        // updated component and the rest keep their order.
        var updatedState = details.State with
        {
            Components = details.State.Components.Select(
                    existing => string.Equals(existing.Cell, updatedComponent.Cell, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.ComponentId, updatedComponent.ComponentId, StringComparison.OrdinalIgnoreCase)
                        ? updatedComponent
                        : existing)
                .ToArray()
        };
        // The state is written before the re-read, so the refreshed details include this update.
        await WriteInstallStateAsync(details.StatePath, updatedState, ct).ConfigureAwait(false);

        var refreshed = await lifecycle.GetDetailsAsync(extensionId, null, ct).ConfigureAwait(false);
        // If the re-read returns null, the response falls back to the in-memory details carrying
        // the updated state.
        return Results.Json(
            new ExtensionDeploymentResponse(
                ToInstallPlan(updatedState),
                refreshed is null ? ToInstalledExtension(details with { State = updatedState }) : ToInstalledExtension(refreshed)),
            JsonOptions);
    }

    /// <summary>
    /// Explicit numbers keep each action's value fixed even if members are reordered.
    /// </summary>
    private enum ExtensionRuntimeAction
    {
        Start = 0,
        Stop = 1,
        Restart = 2
    }
}
