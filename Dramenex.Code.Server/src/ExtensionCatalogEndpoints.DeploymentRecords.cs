/*
 * Declares the private record types the extension catalog endpoints use to describe installed
 * component placements, deployment responses, per-machine target requests and the outcome of
 * preparing a target update.
 */
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    private sealed partial record ExtensionInstallPlan;

    private sealed record ExtensionInstalledComponentPlacement(
        string ComponentId,
        string Cell,
        string Scope,
        bool Enabled,
        IReadOnlyList<string> MachineIds,
        DateTimeOffset InstalledAt,
        string Version,
        ModuleComponentPlacementDeclaration? Placement,
        IReadOnlyList<ModuleComponentTargetMachineState> TargetMachines);

    private sealed record ExtensionDeploymentResponse(
        ExtensionInstallPlan InstallPlan,
        ExtensionInstalledItem Installed);

    /// <summary>
    /// Enabled is nullable, so a request may leave the enabled state unspecified.
    /// </summary>
    private sealed record ExtensionDeploymentTargetRequest(
        string ComponentId,
        string MachineId,
        bool? Enabled);

    private sealed record ExtensionDeploymentTargetOperationRequest(
        string ComponentId,
        string MachineId,
        string Operation);

    private sealed record ExtensionTargetDeploymentSelection(
        string ComponentId,
        IReadOnlyList<string> MachineIds);

    /// <summary>
    /// Both members are nullable, so one value can carry either prepared install details or an HTTP
    /// error result.
    /// </summary>
    private sealed record TargetUpdatePreparation(
        ModuleInstallDetails? Details,
        IResult? Error);
}
