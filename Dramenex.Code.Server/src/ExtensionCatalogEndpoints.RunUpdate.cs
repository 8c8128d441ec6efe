/*
 * Applies an update request for an installed extension and answers with an
 * ExtensionUpdateOperationResponse. RunUpdateAsync first reads the signed manifest's capability
 * profiles and compares them with the installed runtime policy. If the catalog version equals the
 * installed one, no files are installed, and the method only finishes restoration left pending by
 * an earlier partial update. Otherwise it checks the preview, the release-channel policy, the
 * capability grants and consent, then stops the local runtime, prepares the target deployments,
 * runs the installer and restores the runtimes. The UpdateLocalRuntimeDesiredRunning flag in the
 * persisted install state records across failures that the local runtime must be restarted, and
 * local restoration always runs before remote targets are redeployed.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Each early exit returns JSON with the installed version, the preview version, the preview
    /// and the installed extension, plus an error list. Invalid grants give 400 and the other
    /// refusals give 409. ValidateTargetRuntimePolicyAsync and
    /// PrepareTargetDeploymentsForUpdateAsync may also supply a result, which is returned
    /// unchanged.
    /// </summary>
    private static async Task<IResult> RunUpdateAsync(
        string homeDir,
        HttpContext remoteDeploymentRequestContext,
        CatalogItemResolution resolved,
        PackageInstallPreview preview,
        ModuleInstallDetails installed,
        AcceptPolicyRequest? request,
        CancellationToken ct)
    {
        // Parse manifest capability profiles so updates reject newly requested high-risk permissions without consent.
        var manifest = await ModuleManifestReader.ReadFileAsync(resolved.ManifestPath, ct).ConfigureAwait(false);
        // The preview comes from the manifest file on disk rather than from catalog metadata, so a
        // package whose permissions cannot be read is refused before any state changes.
        var capabilityPreview = await BuildCapabilityPreviewAsync(resolved.ManifestPath, manifest, preview, ct).ConfigureAwait(false);
        if (capabilityPreview.Error is not null)
        {
            // The preview is marked blocked so that the client sees why the update was refused, as
            // well as the single error.
            preview = BlockPreviewForPermissionInspection(preview, capabilityPreview.Error);
            return Results.Json(new ExtensionUpdateOperationResponse(
                false,
                "The signed package permissions could not be verified; update was not applied.",
                installed.State.Version,
                preview.Version,
                preview,
                ToInstalledExtension(installed),
                new[] { capabilityPreview.Error }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
        }

        // The review rows hold the capabilities the manifest requests, judged against the
        // installed policy; rows flagged RequiresExplicitGrant are the ones that need consent
        // below.
        var capabilityReview = BuildUpdateCapabilityReview(
            capabilityPreview.Rows,
            installed.State.RuntimePolicy,
            null);

        // Versions are compared ignoring case, so "1.2.0-RC" and "1.2.0-rc" count as the same and
        // this branch runs instead of an install.
        if (string.Equals(installed.State.Version, preview.Version, StringComparison.OrdinalIgnoreCase))
        {
            // Targets still pending from an earlier partial update are read from the installed
            // state, so a repeat call can retry them.
            var pendingTargets = CapturePendingTargetDeployments(installed);
            // With no pending targets and the desired-running flag clear, there is nothing to
            // restore, and the call reports that the extension is already up to date.
            if (pendingTargets.Count > 0 || installed.State.UpdateLocalRuntimeDesiredRunning)
            {
                // A null request is treated as granting nothing, so any row that needs an explicit
                // grant ends up blocked.
                var requestGrants = request?.CapabilityGrants ?? Array.Empty<CapabilityGrant>();
                // Only the grants in this request count as approval; grants already held in the
                // installed policy are not consulted here.
                var approved = CapabilityGrantResolver.ExtractGrantedCapabilities(
                    new ModuleRuntimePolicy { CapabilityGrants = requestGrants }, null, null, null);
                // Each capability that needs an explicit grant but is missing from the approved
                // set is collected, and the whole restoration is refused if any remain.
                var blocked = capabilityReview.Rows
                    .Where(row => row.RequiresExplicitGrant && !approved.Contains(row.Capability))
                    .Select(row => row.Capability)
                    .ToArray();
                if (blocked.Length > 0)
                {
                    return Results.Json(new ExtensionUpdateOperationResponse(
                        false,
                        "Target restoration requires approval for newly requested high-risk capabilities.",
                        installed.State.Version,
                        preview.Version,
                        preview,
                        ToInstalledExtension(installed),
                        blocked), JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }

                // The grants from the installed policy, the review rows and the request are merged
                // into the policy that restored runtimes will run under.
                var restorePolicyGrants = MergeUpdateCapabilityGrants(
                    installed.State.RuntimePolicy,
                    capabilityReview.Rows,
                    requestGrants);
                // Each merged grant is validated, and the errors from all grants are flattened
                // into one list for the 400 response.
                var restoreCapabilityErrors = restorePolicyGrants
                    .SelectMany(ExtensionCapabilities.ValidateGrant)
                    .ToArray();
                if (restoreCapabilityErrors.Length > 0)
                {
                    return Results.Json(new ExtensionUpdateOperationResponse(
                        false,
                        "Submitted capability grants are invalid; target restoration was not attempted.",
                        installed.State.Version,
                        preview.Version,
                        preview,
                        ToInstalledExtension(installed),
                        restoreCapabilityErrors), JsonOptions, statusCode: StatusCodes.Status400BadRequest);
                }

                // The policy is written only when the merged grant set differs from the installed
                // one, so a retry with identical grants does not rewrite it.
                if (!CapabilityGrantSetsEqual(installed.State.RuntimePolicy.CapabilityGrants, restorePolicyGrants))
                {
                    var approvalResult = await CreateLifecycle(homeDir, remoteDeploymentRequestContext)
                        .AcceptRuntimePolicyAsync(
                            installed.State.ModuleId,
                            restorePolicyGrants,
                            installed.State.Version,
                            ct).ConfigureAwait(false);
                    // If the policy could not be saved, nothing is started, so no runtime runs
                    // under grants that were never persisted.
                    if (approvalResult.Errors.Count > 0)
                    {
                        return Results.Json(new ExtensionUpdateOperationResponse(
                            false,
                            "The target runtime policy could not be persisted; target restoration was not attempted.",
                            installed.State.Version,
                            preview.Version,
                            preview,
                            ToInstalledExtension(installed),
                            approvalResult.Errors), JsonOptions, statusCode: StatusCodes.Status409Conflict);
                    }

                    // Details are reread so that later steps see the policy just accepted; if the
                    // reread returns null, the older details are kept.
                    installed = await CreateLifecycle(homeDir, remoteDeploymentRequestContext).GetDetailsAsync(installed.State.ModuleId, null, ct).ConfigureAwait(false)
                                   ?? installed;
                }

                // A non-null result means the targets may not be restored under the current
                // policy, and that result is returned as is.
                var restorationAuthority = await ValidateTargetRuntimePolicyAsync(installed, ct).ConfigureAwait(false);
                if (restorationAuthority is not null)
                    return restorationAuthority;

                try
                {
                    // The local runtime is restarted before targets are redeployed; if the local
                    // step throws, the remote step never runs.
                    installed = await RestorePendingUpdateRuntimesInOrderAsync(
                        installed,
                        async current =>
                        {
                            // The local step does nothing unless an earlier update left the flag
                            // saying the local runtime should be running.
                            if (!current.State.UpdateLocalRuntimeDesiredRunning) return current;
                            var start = await CreateSupervisor(homeDir).StartAsync(
                                current.State.ModuleId, current.State.Version, ct).ConfigureAwait(false);
                            // The exception carries the details as they were before the failed
                            // start, so the catch block can report them and the flag stays set for
                            // a later retry.
                            if (!start.Succeeded) throw new LocalRuntimeUpdateRestoreException(current);
                            // Details are reread so the state the supervisor recorded is kept.
                            return await SetLocalRuntimeUpdateIntentAsync(await CreateLifecycle(homeDir).GetDetailsAsync(current.State.ModuleId, null, ct).ConfigureAwait(false) ?? current, false, ct).ConfigureAwait(false);
                        },
                        async current =>
                        {
                            // With no pending targets, the remote step passes the state through
                            // unchanged.
                            if (pendingTargets.Count == 0) return current;
                            return await ApplyTargetDeploymentSelectionsAsync(
                                homeDir,
                                remoteDeploymentRequestContext,
                                current,
                                pendingTargets,
                                ct).ConfigureAwait(false);
                        }).ConfigureAwait(false);
                }
                catch (LocalRuntimeUpdateRestoreException stranded)
                {
                    // The flag is still true in these details, so a later same-version call will
                    // try the local start again.
                    installed = stranded.Details;
                    return Results.Json(new ExtensionUpdateOperationResponse(
                        false,
                        "The extension is current, but its local runtime still requires retry.",
                        installed.State.Version,
                        preview.Version,
                        preview,
                        ToInstalledExtension(installed),
                        new[] { "local_runtime_restore_failed" }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }
                catch (InvalidOperationException)
                {
                    // A failed target deployment surfaces as InvalidOperationException; details
                    // are reread from disk so the response shows which targets are still pending.
                    var stranded = await CreateLifecycle(homeDir).GetDetailsAsync(
                        installed.State.ModuleId, null, ct).ConfigureAwait(false);
                    var details = stranded ?? installed;
                    return Results.Json(new ExtensionUpdateOperationResponse(
                        false,
                        "The extension is current, but one or more target deployments still require retry.",
                        details.State.Version,
                        preview.Version,
                        preview,
                        ToInstalledExtension(details),
                        new[] { "target_update_deployment_failed" }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }
            }

            // This success response carries no explicit status code, so Results.Json answers with
            // 200.
            return Results.Json(new ExtensionUpdateOperationResponse(
                true,
                "Extension is already up to date.",
                installed.State.Version,
                preview.Version,
                preview,
                ToInstalledExtension(installed),
                Array.Empty<string>()), JsonOptions);
        }

        // The version check runs first, so a blocked preview of the installed version still
        // reaches the restoration branch above.
        if (!preview.CanPrepare)
        {
            return Results.Json(new ExtensionUpdateOperationResponse(
                false,
                "Extension update preview is blocked.",
                installed.State.Version,
                preview.Version,
                preview,
                ToInstalledExtension(installed),
                preview.Errors), JsonOptions, statusCode: StatusCodes.Status409Conflict);
        }

        // Channel policy compares the installed and offered versions against the item's update
        // channels, and its errors and notes are joined into the error list.
        var policy = ModuleUpdatePolicy.Evaluate(
            installed.State.Version,
            preview.Version,
            resolved.Item.UpdateChannels);
        if (!policy.CanUpdate)
        {
            return Results.Json(new ExtensionUpdateOperationResponse(
                false,
                "Extension update is blocked by release-channel policy.",
                installed.State.Version,
                preview.Version,
                preview,
                ToInstalledExtension(installed),
                policy.Errors.Concat(policy.Notes).ToArray()), JsonOptions, statusCode: StatusCodes.Status409Conflict);
        }

        // The same merge and validation as in the restoration path, here producing the grants the
        // new version is saved with after a successful install.
        var requestedGrants = request?.CapabilityGrants ?? Array.Empty<CapabilityGrant>();
        var effectiveGrants = MergeUpdateCapabilityGrants(
            installed.State.RuntimePolicy,
            capabilityReview.Rows,
            requestedGrants);
        var capabilityErrors = effectiveGrants
            .SelectMany(ExtensionCapabilities.ValidateGrant)
            .ToArray();
        if (capabilityErrors.Length > 0)
        {
            return Results.Json(new ExtensionUpdateOperationResponse(
                false,
                "Submitted capability grants are invalid; update was not applied.",
                installed.State.Version,
                preview.Version,
                preview,
                ToInstalledExtension(installed),
                capabilityErrors), JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        }

        // Consent is checked only when the review says user approval is needed; otherwise grants
        // not named in the request do not block the update.
        if (capabilityReview.RequiresUserApproval)
        {
            var approved = CapabilityGrantResolver.ExtractGrantedCapabilities(
                new ModuleRuntimePolicy { CapabilityGrants = requestedGrants }, null, null, null);
            var blocked = capabilityReview.Rows
                .Where(row => row.RequiresExplicitGrant && !approved.Contains(row.Capability))
                .Select(row => row.Capability)
                .ToArray();
            if (blocked.Length > 0)
            {
                return Results.Json(new ExtensionUpdateOperationResponse(
                    false,
                    "This update requests new permissions that require your consent before it can be applied.",
                    installed.State.Version,
                    preview.Version,
                    preview,
                    ToInstalledExtension(installed),
                    blocked.Select(cap => $"New permission requires consent: {cap}").ToArray()), JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
        }

        // Running means a status of "running" on the module or on any component that can be
        // launched locally.
        var localRuntimeWasRunning = HasRunningLocalRuntime(installed.State);
        // The earlier flag counts as well, so a runtime stopped by a previous failed update is
        // still restarted after this one.
        var localRuntimeDesired = localRuntimeWasRunning || installed.State.UpdateLocalRuntimeDesiredRunning;
        // Quiescence depends on recorded process ids, not on status, so a module with a recorded
        // process id but no "running" status is still stopped.
        var localRuntimeRequiresQuiescence = RequiresLocalRuntimeQuiescence(installed.State);
        // The intent is saved before stopping, so if later steps fail, the flag survives and a
        // later call restarts the runtime.
        if (localRuntimeDesired && !installed.State.UpdateLocalRuntimeDesiredRunning)
            installed = await SetLocalRuntimeUpdateIntentAsync(installed, true, ct).ConfigureAwait(false);
        if (localRuntimeRequiresQuiescence)
        {
            // If the stop fails, nothing has been installed yet, and the update is refused with
            // the runtime left as it was.
            var stop = await CreateSupervisor(homeDir).StopAsync(installed.State.ModuleId, installed.State.Version, ct).ConfigureAwait(false);
            if (!stop.Succeeded)
                return Results.Json(new ExtensionUpdateOperationResponse(
                    false,
                    "Extension update was blocked because the local runtime could not be safely stopped.",
                    installed.State.Version,
                    preview.Version,
                    preview,
                    ToInstalledExtension(installed),
                    new[] { "local_runtime_quiescence_failed" }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
            // Details are reread after the stop so that target preparation sees the state the
            // supervisor recorded.
            var stopped = await CreateLifecycle(homeDir).GetDetailsAsync(installed.State.ModuleId, null, ct).ConfigureAwait(false);
            installed = stopped ?? installed;
        }

        // Enabled targets are captured before the install, so the same selections can be reapplied
        // after it, whether it succeeds or fails.
        var targetSelections = CaptureEnabledTargetDeployments(installed);
        if (targetSelections.Count > 0)
        {
            var prepared = await PrepareTargetDeploymentsForUpdateAsync(
                homeDir, remoteDeploymentRequestContext, installed, targetSelections, ct).ConfigureAwait(false);
            if (prepared.Error is not null)
            {
                // When preparation fails, the local runtime stopped above is restarted before the
                // preparation error is returned.
                if (localRuntimeDesired)
                {
                    var restored = await RestoreLocalRuntimeUpdateIntentAsync(homeDir, installed, ct).ConfigureAwait(false);
                    installed = restored.Details;
                    if (!restored.Restored)
                    {
                        return Results.Json(new ExtensionUpdateOperationResponse(
                            false,
                            "Target update preparation failed and the prior local runtime could not be restored.",
                            installed.State.Version,
                            preview.Version,
                            preview,
                            ToInstalledExtension(installed),
                            new[] { "local_runtime_restore_failed" }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
                    }
                }

                // After a successful local restore, or when no local runtime was wanted, the error
                // from preparation is returned as it came.
                return prepared.Error;
            }

            installed = prepared.Details;
        }

        // The installer receives the preview and the source details of the resolved catalog item;
        // its result decides which of the paths below run.
        var result = await new ModuleInstallRunner().UpdateAsync(
            new ModuleInstallRequest(
                preview,
                resolved.ManifestPath,
                resolved.SourceName,
                resolved.SourceUrl,
                resolved.SourceKind),
            ct).ConfigureAwait(false);

        // Details are looked up by catalog item id; if none are found, every restore step below is
        // skipped and the response falls back to the earlier details.
        var refreshed = await CreateLifecycle(homeDir).GetDetailsAsync(
            resolved.Item.Id, null, ct).ConfigureAwait(false);
        // On failure the local runtime is restarted; the Restored result is not checked because
        // the response already reports the failed update.
        if (!result.Succeeded && refreshed is not null && localRuntimeDesired)
        {
            var restored = await RestoreLocalRuntimeUpdateIntentAsync(homeDir, refreshed, ct).ConfigureAwait(false);
            refreshed = restored.Details;
        }
        // After a failed install, the captured target selections are reapplied to the state the
        // installer left behind.
        if (!result.Succeeded && refreshed is not null && targetSelections.Count > 0)
        {
            try
            {
                refreshed = await ApplyTargetDeploymentSelectionsAsync(
                    homeDir, remoteDeploymentRequestContext, refreshed, targetSelections, ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // The failed target state is already saved; the response below reports the failed
                // update with the details reread from disk.
                refreshed = await CreateLifecycle(homeDir).GetDetailsAsync(
                    resolved.Item.Id, null, ct).ConfigureAwait(false) ?? refreshed;
            }
        }
        // After a successful install, the merged grants are saved only if the refreshed policy
        // differs, and the version on disk after the install is used.
        if (result.Succeeded && refreshed is not null &&
            !CapabilityGrantSetsEqual(refreshed.State.RuntimePolicy.CapabilityGrants, effectiveGrants))
        {
            var policyResult = await CreateLifecycle(homeDir, remoteDeploymentRequestContext)
                .AcceptRuntimePolicyAsync(
                    resolved.Item.Id, effectiveGrants, refreshed.State.Version, ct).ConfigureAwait(false);
            if (policyResult.Errors.Count == 0)
                refreshed = await CreateLifecycle(homeDir, remoteDeploymentRequestContext).GetDetailsAsync(
                    resolved.Item.Id, null, ct).ConfigureAwait(false) ?? refreshed;
            else
            {
                // This return happens before targets are reapplied, so the targets prepared
                // earlier stay stopped, as the message says.
                return Results.Json(new ExtensionUpdateOperationResponse(
                    false,
                    "Extension files were updated, but runtime policy persistence failed; target processes remain stopped.",
                    installed.State.Version,
                    preview.Version,
                    preview,
                    ToInstalledExtension(refreshed),
                    policyResult.Errors), JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
        }
        // The local runtime is restarted before the targets, following the same order as the
        // restoration path.
        if (result.Succeeded && refreshed is not null && localRuntimeDesired)
        {
            var restored = await RestoreLocalRuntimeUpdateIntentAsync(homeDir, refreshed, ct).ConfigureAwait(false);
            refreshed = restored.Details;
            // The flag stays set after a failed start, so a later same-version call retries the
            // local runtime.
            if (!restored.Restored)
            {
                return Results.Json(new ExtensionUpdateOperationResponse(
                    false,
                    "Extension files were updated, but the local runtime remains safely stopped and requires retry.",
                    installed.State.Version,
                    preview.Version,
                    preview,
                    ToInstalledExtension(refreshed),
                    new[] { "local_runtime_restore_failed" }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
        }
        if (result.Succeeded && refreshed is not null && targetSelections.Count > 0)
        {
            // Targets are redeployed only once the target runtime policy check passes; a non-null
            // result is returned as is.
            var restorationAuthority = await ValidateTargetRuntimePolicyAsync(refreshed, ct).ConfigureAwait(false);
            if (restorationAuthority is not null)
                return restorationAuthority;
            try
            {
                refreshed = await ApplyTargetDeploymentSelectionsAsync(
                    homeDir, remoteDeploymentRequestContext, refreshed, targetSelections, ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // As in the same-version path: state is reread from disk, and a later same-version
                // call retries the targets still pending.
                var stranded = await CreateLifecycle(homeDir).GetDetailsAsync(
                    resolved.Item.Id, null, ct).ConfigureAwait(false) ?? refreshed;
                return Results.Json(new ExtensionUpdateOperationResponse(
                    false,
                    "Extension files were updated, but one or more target deployments still require retry.",
                    installed.State.Version,
                    preview.Version,
                    preview,
                    ToInstalledExtension(stranded),
                    new[] { "target_update_deployment_failed" }), JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }
        }

        // The old version in the message comes from the details read before the install; for
        // example, "1.0.0" to "1.1.0".
        var message = result.Succeeded
            ? $"Extension updated from {installed.State.Version} to {preview.Version}."
            : "Extension update failed; Dramenex restored the previous version when possible.";
        // Success gives 200 and failure 409; the extension shown is the refreshed state when one
        // was read.
        return Results.Json(new ExtensionUpdateOperationResponse(
            result.Succeeded,
            message,
            installed.State.Version,
            preview.Version,
            preview,
            refreshed is null ? ToInstalledExtension(installed) : ToInstalledExtension(refreshed),
            result.Errors), JsonOptions, statusCode: result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// The module counts as running if its own status is "running" or if any component that can be
    /// launched locally reports "running"; the status text is compared ignoring case.
    /// </summary>
    private static bool HasRunningLocalRuntime(ModuleInstallState state) =>
        string.Equals(state.RuntimeState.Status, "running", StringComparison.OrdinalIgnoreCase) ||
        state.Components.Any(component =>
            ModuleComponentResolver.IsLocallyLaunchable(component.LaunchMode) &&
            string.Equals(component.RuntimeState.Status, "running", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any recorded process id, on the module or on any component, means something must be stopped
    /// before files are replaced.
    /// </summary>
    private static bool RequiresLocalRuntimeQuiescence(ModuleInstallState state) =>
        state.RuntimeState.ProcessId is not null ||
        state.Components.Any(component => component.RuntimeState.ProcessId is not null);

    /// <summary>
    /// Skips the write when the flag already has the wanted value; otherwise it writes the install
    /// state to its path and returns a copy of the details that holds the new state.
    /// </summary>
    private static async Task<ModuleInstallDetails> SetLocalRuntimeUpdateIntentAsync(
        ModuleInstallDetails details,
        bool desiredRunning,
        CancellationToken ct)
    {
        if (details.State.UpdateLocalRuntimeDesiredRunning == desiredRunning) return details;
        var state = details.State with { UpdateLocalRuntimeDesiredRunning = desiredRunning };
        await WriteInstallStateAsync(details.StatePath, state, ct).ConfigureAwait(false);
        return details with { State = state };
    }

    /// <summary>
    /// With the flag clear, this reports success without starting anything. Otherwise it starts the
    /// runtime and rereads the details. On failure the flag stays set and false is returned; on
    /// success the flag is cleared.
    /// </summary>
    private static async Task<(ModuleInstallDetails Details, bool Restored)> RestoreLocalRuntimeUpdateIntentAsync(
        string homeDir,
        ModuleInstallDetails details,
        CancellationToken ct)
    {
        if (!details.State.UpdateLocalRuntimeDesiredRunning) return (details, true);
        var start = await CreateSupervisor(homeDir).StartAsync(details.State.ModuleId, details.State.Version, ct)
            .ConfigureAwait(false);
        var fresh = await CreateLifecycle(homeDir).GetDetailsAsync(details.State.ModuleId, null, ct).ConfigureAwait(false)
                    ?? details;
        if (!start.Succeeded) return (fresh, false);
        fresh = await SetLocalRuntimeUpdateIntentAsync(fresh, false, ct).ConfigureAwait(false);
        return (fresh, true);
    }

    /// <summary>
    /// Exposes the two private checks above to tests without changing how they work.
    /// </summary>
    internal static bool HasRunningLocalRuntimeForTest(ModuleInstallState state) => HasRunningLocalRuntime(state);
    internal static bool RequiresLocalRuntimeQuiescenceForTest(ModuleInstallState state) =>
        RequiresLocalRuntimeQuiescence(state);

    /// <summary>
    /// Execute local restoration completely before remote restoration.
    /// </summary>
    internal static async Task<TState> RestorePendingUpdateRuntimesInOrderAsync<TState>(
        TState state,
        Func<TState, Task<TState>> restoreLocal,
        Func<TState, Task<TState>> restoreRemote)
    {
        // The remote step receives whatever state the local step returned, so a failure in the
        // local step stops the call before any remote work.
        state = await restoreLocal(state).ConfigureAwait(false);
        return await restoreRemote(state).ConfigureAwait(false);
    }
}
