/*
 * Manages extension components that deploy to target machines. It lists which target components
 * have enabled or still-pending machines, merges capability grants during an update, stops target
 * deployments before an update and resumes them afterward, recovers a pending operation, and reads
 * or changes one component's target machine. Install state comes from the lifecycle's details.
 * Each change is made on a copy with one component replaced, then saved with
 * WriteInstallStateAsync. Every machine id is resolved before the materializer is called, so a
 * failed lookup returns its error without changing any deployment.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using Dramenex.ServiceCatalog;
using Dramenex.ControlPlane;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// For each component whose cell is "target" (any case), collects the enabled machine ids,
    /// trimmed, de-duplicated case-insensitively and sorted. Components left with no machine are
    /// dropped. Example: machines " A" (enabled), "a" (enabled) and "B" (disabled) give ["A"],
    /// because the first trimmed spelling wins.
    /// </summary>
    private static IReadOnlyList<ExtensionTargetDeploymentSelection> CaptureEnabledTargetDeployments(
        ModuleInstallDetails installed)
    {
        return installed.State.Components
            .Where(static component => string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase))
            .Select(component => new ExtensionTargetDeploymentSelection(
                component.ComponentId,
                component.TargetMachines
                    .Where(static target => target.Enabled && !string.IsNullOrWhiteSpace(target.MachineId))
                    .Select(static target => target.MachineId.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static machineId => machineId, StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .Where(static selection => selection.MachineIds.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Builds the grant set for an update in three passes. Current grants go in first, then
    /// explicitly approved grants overwrite them by normalized capability. Last, newly requested
    /// capabilities that need no explicit grant are added with workspace scope and initiator "any",
    /// but only if no grant for them exists yet.
    /// </summary>
    private static IReadOnlyList<CapabilityGrant> MergeUpdateCapabilityGrants(
        ModuleRuntimePolicy current,
        IReadOnlyList<ExtensionInstallCapabilityPreview> newlyRequested,
        IReadOnlyList<CapabilityGrant> explicitlyApproved)
    {
        // Keys ignore case, so "Net.Fetch" and "net.fetch" share one entry and the later pass
        // wins.
        var merged = new Dictionary<string, CapabilityGrant>(StringComparer.OrdinalIgnoreCase);
        foreach (var grant in current.CapabilityGrants)
        {
            var capability = NormalizeCapability(grant);
            // Grants that normalize to a blank capability are skipped. Kept grants are stored
            // under the normalized name so the key and the grant agree.
            if (!string.IsNullOrWhiteSpace(capability)) merged[capability] = grant with { Capability = capability };
        }

        foreach (var grant in explicitlyApproved)
        {
            var capability = NormalizeCapability(grant);
            // An approved grant replaces an existing one outright, so an approval can change the
            // scope of an earlier grant.
            if (!string.IsNullOrWhiteSpace(capability)) merged[capability] = grant with { Capability = capability };
        }
        // Capabilities that require an explicit grant are never added here. They appear only if
        // they come from the current policy or the approved list.
        foreach (var capability in newlyRequested.Where(static capability => !capability.RequiresExplicitGrant))
        {
            if (!merged.ContainsKey(capability.Capability))
            {
                merged[capability.Capability] = new CapabilityGrant
                {
                    Capability = capability.Capability,
                    Scope = new GrantScope { Kind = "workspace" },
                    InitiatedBy = "any"
                };
            }
        }
        // Sorting makes the result independent of the order of the inputs.
        return merged.Values.OrderBy(static grant => grant.Capability, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Test entry point taking plain capability strings. It builds each preview through
    /// ExtensionCapabilities, so RequiresExplicitGrant decides whether a capability is added
    /// automatically. The machine capability is null when no permission mapping exists.
    /// </summary>
    internal static IReadOnlyList<CapabilityGrant> MergeUpdateCapabilityGrantsForTest(
        ModuleRuntimePolicy current,
        IReadOnlyList<string> newlyRequested,
        IReadOnlyList<CapabilityGrant> explicitlyApproved)
    {
        return MergeUpdateCapabilityGrants(
            current,
            newlyRequested.Select(static capability => new ExtensionInstallCapabilityPreview(
                capability,
                ExtensionCapabilities.ToRequiresToken(capability),
                ExtensionCapabilities.RequiresExplicitGrant(capability),
                ExtensionCapabilities.MachineCapabilityByPermission.TryGetValue(capability, out var machineCapability) ? machineCapability : null)).ToArray(),
            explicitlyApproved);
    }
    /// <summary>
    /// Compares grant lists by serializing each, sorted by capability, with the control-plane JSON
    /// options. Input order does not matter, but every serialized field of every grant must match.
    /// </summary>
    private static bool CapabilityGrantSetsEqual(
        IReadOnlyList<CapabilityGrant> left,
        IReadOnlyList<CapabilityGrant> right) =>
        JsonSerializer.Serialize(left.OrderBy(static grant => grant.Capability, StringComparer.OrdinalIgnoreCase), ControlPlaneJson.Options) == JsonSerializer.Serialize(right.OrderBy(static grant => grant.Capability, StringComparer.OrdinalIgnoreCase), ControlPlaneJson.Options);

    /// <summary>
    /// Same as CaptureEnabledTargetDeployments, except machines whose status is "running" (any
    /// case) are also excluded. This leaves enabled targets that are not yet running.
    /// </summary>
    private static IReadOnlyList<ExtensionTargetDeploymentSelection> CapturePendingTargetDeployments(ModuleInstallDetails installed)
    {
        return installed.State.Components
            .Where(static component => string.Equals(component.Cell, "target", StringComparison.OrdinalIgnoreCase))
            .Select(component => new ExtensionTargetDeploymentSelection(
                component.ComponentId,
                component.TargetMachines
                    .Where(static target => target.Enabled && !string.IsNullOrWhiteSpace(target.MachineId) && !string.Equals(target.Status, "running", StringComparison.OrdinalIgnoreCase))
                    .Select(static target => target.MachineId.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static machineId => machineId, StringComparer.OrdinalIgnoreCase)
                    .ToArray()))
            .Where(static selection => selection.MachineIds.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Works in two phases. It first resolves every selected machine and returns the first
    /// resolution error with null details, before anything is stopped or written. It then stops
    /// each planned target and saves state after each machine. If a machine does not reach
    /// "disabled", it returns a 409 together with the state saved so far.
    /// </summary>
    private static async Task<TargetUpdatePreparation> PrepareTargetDeploymentsForUpdateAsync(
        string homeDir,
        HttpContext http,
        ModuleInstallDetails details,
        IReadOnlyList<ExtensionTargetDeploymentSelection> selections,
        CancellationToken ct)
    {
        // Holds the resolutions so the second phase does not resolve any machine again.
        var planned = new List<(string ComponentId, string MachineId, ExtensionTargetDeploymentResolution Resolution)>();
        foreach (var selection in selections)
        {
            foreach (var machineId in selection.MachineIds)
            {
                var resolution = await ResolveTargetMachineDeploymentAsync(homeDir, http, machineId, ct).ConfigureAwait(false);
                if (resolution.Error is not null) return new TargetUpdatePreparation(null, resolution.Error);
                planned.Add((selection.ComponentId, machineId, resolution));
            }
        }
        var state = details.State;
        foreach (var item in planned)
        {
            // Rebuilt on each pass so the materializer sees the components updated by earlier
            // passes.
            var current = details with { State = state };
            // The component is looked up in the current state. A pair whose component is no longer
            // present is skipped.
            var component = state.Components.FirstOrDefault(candidate =>
                string.Equals(candidate.ComponentId, item.ComponentId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(candidate.Cell, "target", StringComparison.OrdinalIgnoreCase));
            if (component is null) continue;
            // Passing false as the enabled flag stops the previously deployed version on that
            // machine.
            var disabled = await new ModuleTargetDeploymentMaterializer(TargetDeploymentsRoot(homeDir), transport: item.Resolution.Transport)
                .SetTargetAsync(current, component, item.Resolution.Target, false, ct)
                .ConfigureAwait(false);
            // The stored record stays enabled so the deployment resumes after the update. The
            // message is replaced only when the stop actually reached "disabled".
            var preserved = disabled with
            {
                Enabled = true,
                Message = string.Equals(disabled.Status, "disabled", StringComparison.OrdinalIgnoreCase)
                    ? "Previous target version stopped; deployment will resume after update."
                    : disabled.Message
            };
            var updated = UpdateTargetComponent(component, preserved);
            state = state with { Components = state.Components.Select(candidate => string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase) ? updated : candidate).ToArray() };
            // State is written before the status check, so a failed handoff is also recorded.
            await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
            // Returns the updated details alongside the error so the caller knows what was saved.
            if (!string.Equals(disabled.Status, "disabled", StringComparison.OrdinalIgnoreCase))
                return new TargetUpdatePreparation(details with { State = state }, Results.Json(new { error = "target_update_handoff_failed", message = disabled.Message, machineId = item.MachineId }, JsonOptions, statusCode: StatusCodes.Status409Conflict));
        }
        return new TargetUpdatePreparation(details with { State = state }, null);
    }

    /// <summary>
    /// Asks the install runner to recover the extension's pending operation against the modules and
    /// staging roots, then reloads details. Responds 200 on success and 409 otherwise. The
    /// installed extension is null when details can no longer be loaded.
    /// </summary>
    private static async Task<IResult> RecoverPendingExtensionOperationAsync(
        string homeDir,
        string extensionId,
        CancellationToken ct)
    {
        var runner = new ModuleInstallRunner();
        var recovery = await runner.RecoverPendingOperationAsync(
            ModulesRoot(homeDir),
            InstallStagingRoot(homeDir),
            extensionId,
            ct).ConfigureAwait(false);
        var lifecycle = CreateLifecycle(homeDir);
        var details = await lifecycle.GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        return Results.Json(new ExtensionRecoveryOperationResponse(
            recovery.Succeeded,
            recovery.Message,
            recovery,
            details is null ? null : ToInstalledExtension(details)),
            JsonOptions,
            statusCode: recovery.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// Returns the install plan and the installed view, or 404 when the extension is not installed.
    /// </summary>
    private static async Task<IResult> GetExtensionDeploymentAsync(string homeDir, string extensionId, CancellationToken ct)
    {
        var lifecycle = CreateLifecycle(homeDir);
        var details = await lifecycle.GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (details is null) return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        return Results.Json(new ExtensionDeploymentResponse(ToInstallPlan(details.State), ToInstalledExtension(details)), JsonOptions);
    }

    /// <summary>
    /// Checks run in this order: machine id present (400), extension installed (404), target
    /// component found (404), machine resolution. A null Enabled means enable. After the
    /// materializer sets the target, the component is replaced, state is written and details are
    /// reloaded.
    /// </summary>
    private static async Task<IResult> SetExtensionDeploymentTargetAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        ExtensionDeploymentTargetRequest request,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.MachineId))
            return Results.Json(new { error = "machine_id_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        var lifecycle = CreateLifecycle(homeDir);
        var details = await lifecycle.GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (details is null) return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var component = SelectTargetComponent(details.State.Components, request.ComponentId);
        if (component is null) return Results.Json(new { error = "target_component_not_found", message = "Choose a target-machine component from this extension." }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        // Trimming here means surrounding whitespace does not change which machine is resolved.
        var resolution = await ResolveTargetMachineDeploymentAsync(homeDir, http, request.MachineId.Trim(), ct).ConfigureAwait(false);
        if (resolution.Error is not null) return resolution.Error;
        // The policy check runs only when enabling, so a target can still be stopped after its
        // policy stops passing.
        var targetDesired = request.Enabled ?? true;
        if (targetDesired)
        {
            var policyError = await ValidateTargetRuntimePolicyAsync(details, ct).ConfigureAwait(false);
            if (policyError is not null) return policyError;
        }
        var target = await new ModuleTargetDeploymentMaterializer(
            TargetDeploymentsRoot(homeDir),
            transport: resolution.Transport)
            .SetTargetAsync(details, component, resolution.Target, request.Enabled ?? true, ct)
            .ConfigureAwait(false);
        var updated = UpdateTargetComponent(component, target);
        var components = details.State.Components.Select(candidate => string.Equals(candidate.ComponentId, component.ComponentId, StringComparison.OrdinalIgnoreCase) ? updated : candidate).ToArray();
        var state = details.State with { Components = components };
        await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
        var reloaded = await lifecycle.GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        // The plan is built from the state just written. If the reload returns null, the in-memory
        // copy is used.
        return Results.Json(new ExtensionDeploymentResponse(ToInstallPlan(state), reloaded is null ? ToInstalledExtension(details with { State = state }) : ToInstalledExtension(reloaded)), JsonOptions);
    }

    /// <summary>
    /// Returns null when a target component may start, otherwise a 409 result. The runtime policy
    /// must be accepted, the extension must not be disabled or quarantined, and consent must cover
    /// its permissions. After that come the manifest checks.
    /// </summary>
    private static async Task<IResult?> ValidateTargetRuntimePolicyAsync(ModuleInstallDetails details, CancellationToken ct)
    {
        if (!details.State.RuntimePolicy.Accepted ||
            ModuleInstallStatuses.IsDisabledOrQuarantined(details.State.Status) ||
            !ModulePackageLifecycle.HasConsentForActivation(details.State, details.State.Permissions))
        {
            return Results.Json(new { error = "runtime_policy_not_accepted", message = "Accept the extension runtime policy before starting a target component." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
        }
        try
        {
            var manifest = await ModuleManifestReader.ReadFileAsync(details.State.ManifestPath, ct).ConfigureAwait(false);
            // Any native dependency blocks starting on a target machine.
            if (manifest.NativeDependencies.Count > 0)
            {
                return Results.Json(new { error = "native_dependencies_remote_unsupported", message = "Native dependency graphs can only be activated by the qualified local Windows service host." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
            var permissions = ReadVerifiedInstalledV2Permissions(details.State, details.InstallDirectory);
            // Requested capabilities come from the manifest and the verified installed
            // permissions. Granted ones are taken from the runtime policy only.
            var requested = BuildCapabilityPreview(manifest, permissions);
            var granted = CapabilityGrantResolver.ExtractGrantedCapabilities(details.State.RuntimePolicy, null, null, null);
            // The error lists every requested capability that has no grant, not just the first.
            var missing = requested.Where(capability => !granted.Contains(capability.Capability)).ToArray();
            return missing.Length == 0 ? null : Results.Json(new { error = "runtime_policy_grants_missing", message = "The accepted runtime policy does not cover every target capability.", missing = missing.Select(static capability => capability.Capability).ToArray() }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // Only I/O, access, JSON and invalid-operation failures become this 409. Any other
            // exception propagates to the caller.
            return Results.Json(new { error = "runtime_policy_manifest_unreadable", message = "The extension manifest could not be verified." }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
        }
    }
}
