/*
 * Keeps installed module packages on disk through their lifecycle. Each install is a
 * module-install-state.json file somewhere under the modules root, and each public operation scans
 * those files to pick a record. Operations that change state take one shared package state lock
 * before reading, rewrite the state file, then mirror the change to the optional capability
 * broker. They release the lock before telling the optional contribution coordinator.
 * CreateStartPlanAsync changes nothing: it merges manifest and state into ordered plan steps with
 * errors and warnings. Journaled uninstalls resume through the recovery methods, which write an
 * audit, clear the journal and then remove leftover files, in that order.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.Contracts;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

public sealed partial class ModuleLifecycleManager
{
    /// <summary>
    /// Absolute form of the root passed to the constructor. Every state scan, the lock location and
    /// the audit writer are resolved from it.
    /// </summary>
    private readonly string _modulesRoot;
    /// <summary>
    /// Single time source for grant timestamps, quarantine times, audits and the operation store,
    /// so a caller can pin time by passing a fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly ModuleInstallOperationStore _operationStore;
    /// <summary>
    /// May be null. It is handed as-is to the ModulePackageLifecycle register, unregister and
    /// quarantine helpers whenever a record changes.
    /// </summary>
    private readonly IExtensionCapabilityBroker? _broker;
    private readonly IWasmComponentHost? _wasmHost;
    /// <summary>
    /// Phase marker compared by InterruptIfRequested; when it matches, the uninstall flow throws an
    /// IOException right after journaling that phase.
    /// </summary>
    private readonly string? _interruptAfterPhase;
    private readonly bool _failExport;
    /// <summary>
    /// When true, WriteUninstallAuditAsync throws before creating any audit, which sends the
    /// uninstall down its failure path.
    /// </summary>
    private readonly bool _failAudit;
    /// <summary>
    /// Receives each uninstall audit record only after it has been written to disk.
    /// </summary>
    private readonly Action<ModuleUninstallAuditRecord>? _onAudit;
    // Optional seam that synchronizes installed package contributions after a
    // lifecycle state change.
    private readonly IInstalledWasmContributionCoordinator? _contributions;
    /// <summary>
    /// Stored for the rest of the partial class; none of the methods shown here read it.
    /// </summary>
    private readonly IInstalledPackageAccountData? _accountData;
    /// <summary>
    /// Never null after construction, because the constructor falls back to a default client.
    /// </summary>
    private readonly IHostedExtensionAuthorityClient _hostedAuthorityClient;

    /// <summary>
    /// Only modulesRoot is required; every other dependency is optional, and the static recovery
    /// overloads build an instance with just the root.
    /// </summary>
    public ModuleLifecycleManager(
        string modulesRoot,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? staleLockAge = null,
        IExtensionCapabilityBroker? broker = null,
        IWasmComponentHost? wasmHost = null,
        string? interruptAfterPhase = null,
        bool failExport = false,
        Action<ModuleUninstallAuditRecord>? onAudit = null,
        bool failAudit = false,
        IInstalledWasmContributionCoordinator? contributionCoordinator = null,
        IInstalledPackageAccountData? accountData = null,
        IHostedExtensionAuthorityClient? hostedAuthorityClient = null)
    {
        // Rejects null, empty or whitespace roots before GetFullPath can resolve them against the
        // current directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(modulesRoot);
        _modulesRoot = Path.GetFullPath(modulesRoot);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The operation store gets the same clock, so journal timestamps and stale-lock age use
        // the same time as the rest of the manager.
        _operationStore = new ModuleInstallOperationStore(_clock, staleLockAge);
        _broker = broker;
        _wasmHost = wasmHost;
        _interruptAfterPhase = interruptAfterPhase;
        _failExport = failExport;
        _failAudit = failAudit;
        _onAudit = onAudit;
        _contributions = contributionCoordinator;
        _accountData = accountData;
        // Without an injected client, a HostedExtensionAuthorityClient built with a null argument
        // is used for the activation authority check.
        _hostedAuthorityClient = hostedAuthorityClient ??
            new HostedExtensionAuthorityClient(null);
    }

    /// <summary>
    /// Returns a completed task when no coordinator is configured, so callers can await it on every
    /// path.
    /// </summary>
    private Task NotifyContributionsAsync(
        ModuleInstallState state, string installDirectory, CancellationToken ct)
    {
        return _contributions is null
            ? Task.CompletedTask
            : _contributions.SynchronizeAsync(state, installDirectory, ct);
    }

    /// <summary>
    /// Returns null when no record matches. Otherwise it returns the newest record with its schema
    /// taken from the manifest when one can be read, and its config taken from the config file when
    /// present.
    /// </summary>
    public async Task<ModuleInstallDetails?> GetDetailsAsync(
        string moduleId,
        string? version = null,
        CancellationToken ct = default)
    {
        // Item1 is the install state, Item2 the state file path, and Item3 the install directory,
        // meaning the folder holding that state file.
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return null;
        }

        // A missing or unreadable manifest yields null here, and the stored ConfigSchema is kept
        // instead.
        var manifest = await TryReadManifestAsync(record.Value.Item1.ManifestPath, ct).ConfigureAwait(false);
        var config = await ReadConfigAsync(record.Value.Item1, record.Value.Item3, ct).ConfigureAwait(false);
        return new ModuleInstallDetails(
            record.Value.Item1 with
            {
                ConfigSchema = manifest?.Config ?? record.Value.Item1.ConfigSchema,
                Config = config
            },
            record.Value.Item2,
            record.Value.Item3);
    }

    /// <summary>
    /// Builds a dry-run start plan. Each Add*Step helper appends one step and may append errors.
    /// The final step is Blocked when any error was collected, Ready for runtime-free packages, and
    /// Pending when a process launch would follow.
    /// </summary>
    public async Task<ModuleStartPlan> CreateStartPlanAsync(
        string moduleId,
        string? version = null,
        CancellationToken ct = default)
    {
        // Captured once so every component plan and the result share the same timestamp.
        var generatedAt = _clock();
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            // A missing version becomes an empty string in the blocked plan, so the plan never
            // carries a null version.
            return BlockedStartPlan(moduleId, version ?? "", "Module install state was not found.", generatedAt);
        }

        var state = record.Value.Item1;
        var manifest = await TryReadManifestAsync(state.ManifestPath, ct).ConfigureAwait(false);
        var errors = new List<string>();
        var warnings = new List<string>();
        var steps = new List<ModuleStartPlanStep>();

        // A missing manifest does not stop plan building. It adds an error, and the later steps
        // fall back to state fields.
        if (manifest is null)
        {
            errors.Add(string.IsNullOrWhiteSpace(state.ManifestPath)
                ? "Module manifest path is missing from install state."
                : $"Module manifest could not be read: {state.ManifestPath}");
        }

        // Falls back to the first word of the stored runtime string; for example "node 20" gives
        // "node".
        var runtimeKind = manifest?.Runtime.Kind ?? ParseRuntimeKind(state.Runtime);

        // A theme package whose manifest declares no runtime kind is treated as runtime-free
        // rather than failing the runtime-kind check.
        if (manifest is not null && string.Equals(manifest.Kind, "theme", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(runtimeKind))
        {
            runtimeKind = "runtime-free";
        }
        var runtimeFree = ModuleRuntimeKinds.IsRuntimeFree(runtimeKind);
        // Only a runtime-free package with no manifest runtime kind is labelled "runtime-free".
        // Otherwise the label is kind plus version from the manifest, or the stored runtime
        // string.
        var runtime = runtimeFree && string.IsNullOrWhiteSpace(manifest?.Runtime.Kind)
            ? "runtime-free"
            : FormatRuntime(manifest?.Runtime, state.Runtime);
        var command = manifest?.Entry.Command ?? "";
        var args = manifest?.Entry.Args ?? [];
        // A relative working directory is resolved against the install directory;
        // AddWorkingDirectoryStep later checks that it stays inside.
        var workingDirectory = ResolveWorkingDirectory(record.Value.Item3, manifest?.Entry.WorkingDirectory);
        var healthPath = manifest?.Health.Path;
        // Manifest values win over the copies stored in state, for both permissions and the config
        // schema.
        var requiredPermissions = manifest?.Permissions ?? state.Permissions;
        var configSchema = manifest?.Config ?? state.ConfigSchema;
        var config = await ReadConfigAsync(state, record.Value.Item3, ct).ConfigureAwait(false);

        // Steps are appended in display order: state, policy, configuration, runtime, then working
        // directory, command, permissions, health and launch.
        AddModuleStateStep(state, errors, steps);
        AddRuntimePolicyStep(state.RuntimePolicy, requiredPermissions, state.PackageDigest, errors, steps);
        AddConfigurationStep(configSchema, config, errors, steps);
        AddRuntimeStep(runtimeKind, runtime, errors, steps);

        // Runtime-free packages start no process, so there is no working directory to check.
        if (!runtimeFree)
        {
            AddWorkingDirectoryStep(record.Value.Item3, workingDirectory, errors, steps);
        }

        // Runtime-free packages get no component plans; any declared components are reported as an
        // error just below instead.
        var componentPlans = runtimeFree
            ? []
            : await ModuleComponentStartPlanner.BuildComponentStartPlansAsync(
                    state, manifest, record.Value.Item3, configSchema, config, generatedAt, ct)
                .ConfigureAwait(false);
        if (runtimeFree && state.Components.Count > 0)
        {
            errors.Add("Runtime-free packages cannot activate executable components.");
        }
        // Prefers the first plan the resolver marks as locally launchable and otherwise takes the
        // first plan. Its runtime, command, args, directory and health path then replace the
        // manifest entry values.
        var localComponentPlan = componentPlans.FirstOrDefault(plan => ModuleComponentResolver.IsLocallyLaunchable(plan.LaunchMode))
            ?? componentPlans.FirstOrDefault();
        if (localComponentPlan is not null)
        {
            runtime = localComponentPlan.Runtime;
            command = localComponentPlan.Command;
            args = localComponentPlan.Args;
            workingDirectory = localComponentPlan.WorkingDirectory;
            healthPath = localComponentPlan.HealthPath;
            if (localComponentPlan.Errors.Count > 0)
            {
                errors.AddRange(localComponentPlan.Errors);
            }
            warnings.AddRange(localComponentPlan.Warnings);
        }
        else if (runtimeFree)
        {
            steps.Add(new ModuleStartPlanStep("Resolve command", "Runtime-free package; no executable entry is started.", ModuleStartPlanStepStatus.Ready));
        }
        else
        {
            // Used when there is no component plan and the package is not runtime-free. The helper
            // may rewrite command, args and working directory through ref, and adds its own steps
            // and errors.
            ModuleComponentStartPlanner.ApplyDramenexServerModuleResolution(state.ManifestPath, ref command, ref args, ref workingDirectory, "server", errors, steps);
        }

        if (!runtimeFree)
        {
            // A wasm-component has no command to resolve; it needs a package digest, and a missing
            // digest both blocks the step and adds an error.
            if (ModuleRuntimeKinds.IsWasmComponent(runtimeKind))
            {
                steps.Add(new ModuleStartPlanStep(
                    "Resolve command",
                    string.IsNullOrWhiteSpace(state.PackageDigest)
                        ? "wasm-component requires a package digest."
                        : $"Activate digest {state.PackageDigest} via ExtensionHostSupervisor.",
                    string.IsNullOrWhiteSpace(state.PackageDigest) ? ModuleStartPlanStepStatus.Blocked : ModuleStartPlanStepStatus.Ready));
                if (string.IsNullOrWhiteSpace(state.PackageDigest))
                {
                    errors.Add("wasm-component activation requires a package digest.");
                }
            }
            else
            {
                AddCommandStep(command, workingDirectory, errors, warnings, steps);
            }
        }
        AddPermissionsStep(requiredPermissions, steps);
        AddHealthStep(healthPath, warnings, steps);
        // Summarises the plan: Blocked if any earlier step added an error, otherwise Ready for
        // runtime-free packages and Pending for a launch that is still to happen.
        steps.Add(new ModuleStartPlanStep(
            runtimeFree
                ? "Enable runtime-free package"
                : "Launch service process",
            errors.Count == 0
                ? runtimeFree
                    ? "Ready; the package is enabled without a process."
                    : "Ready for local supervisor launch."
                : "Blocked until the plan errors are resolved.",
            errors.Count == 0
                ? runtimeFree ? ModuleStartPlanStepStatus.Ready : ModuleStartPlanStepStatus.Pending
                : ModuleStartPlanStepStatus.Blocked));

        return new ModuleStartPlan(
            state.ModuleId,
            string.IsNullOrWhiteSpace(state.Name) ? state.ModuleId : state.Name,
            state.Version,
            runtime,
            command,
            args,
            workingDirectory,
            healthPath,
            requiredPermissions,
            steps,
            warnings,
            errors,
            generatedAt,
            componentPlans);
    }

    /// <summary>
    /// Records consent for the newest matching record. Invalid grants return without writing.
    /// Otherwise the policy is rewritten, the status is recomputed, and ActiveDigest is cleared, so
    /// accepting a policy never activates a package; that needs ActivateAsync.
    /// </summary>
    public async Task<ModuleLifecycleResult> AcceptRuntimePolicyAsync(
        string moduleId,
        IReadOnlyList<CapabilityGrant>? approvedCapabilityGrants = null,
        string? version = null,
        CancellationToken ct = default)
    {
        // Take the package state lock FIRST so the grant-update read
        // cannot race another writer.
        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        // Manifest permissions take precedence; stored permissions are used only when the manifest
        // cannot be read.
        var manifest = await TryReadManifestAsync(record.Value.Item1.ManifestPath, ct).ConfigureAwait(false);
        var requiredPermissions = manifest?.Permissions ?? record.Value.Item1.Permissions;
        var now = _clock();
        // Local-development installs get grants that are marked temporary and expire after
        // LocalDevelopmentGrantLifetime unless the grant already sets an expiry.
        var localDev = ModulePackageLifecycle.IsLocalDevelopment(record.Value.Item1.SourceKind);

        // Structured grants: validate, normalize server-side and fill the
        // scope digest by default.
        var auditErrors = new List<string>();
        var grantsToWrite = new List<CapabilityGrant>();
        // A null grant list is treated as empty, which yields a policy with no structured grants.
        foreach (var grant in approvedCapabilityGrants ?? [])
        {
            // Any structural error skips that grant, and the errors are prefixed with its
            // capability name so the caller can see which grant failed.
            var structuralErrors = ExtensionCapabilities.ValidateGrant(grant);
            if (structuralErrors.Count > 0)
            {
                auditErrors.AddRange(structuralErrors.Select(e => $"{grant.Capability}: {e}"));
                continue;
            }

            // Missing DecidedAt becomes now, and a blank Digest is bound to the record's package
            // digest, so the grant applies to the package being accepted.
            grantsToWrite.Add(grant with
            {
                DecidedAt = grant.DecidedAt ?? now,
                // Local/dev approvals are temporary and expire by default.
                Temporary = grant.Temporary || localDev,
                ExpiresAt = grant.ExpiresAt ?? (localDev ? now.Add(ModulePackageLifecycle.LocalDevelopmentGrantLifetime) : null),
                Digest = string.IsNullOrWhiteSpace(grant.Digest) ? record.Value.Item1.PackageDigest : grant.Digest
            });
        }

        // Validation failures return before any write, so the stored policy and status stay as
        // they were.
        if (auditErrors.Count > 0)
        {
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                "Capability grant validation failed; runtime policy was not accepted.",
                record.Value.Item2,
                record.Value.Item3,
                auditErrors,
                null, null, null, null);
        }

        // AllowedPermissions is replaced by the full required list and DeniedPermissions is
        // cleared. Only the structured grants decide what is missing.
        var updatedPolicy = new ModuleRuntimePolicy
        {
            Accepted = true,
            AcceptedAt = now,
            AllowedPermissions = requiredPermissions,
            DeniedPermissions = [],
            CapabilityGrants = [.. grantsToWrite]
        };

        // Checked against the clock value captured above, so grants that have already expired
        // count as missing.
        var missing = ModulePackageLifecycle.MissingRequiredGrants(updatedPolicy, requiredPermissions, record.Value.Item1.PackageDigest, now);
        var hasDeniedRequired = ModulePackageLifecycle.HasDeniedRequiredPermissions(updatedPolicy, requiredPermissions);
        // Status forces the restrictive path: an already disabled or quarantined record stays in
        // that state even when every grant is present.
        var requiresAll = missing.Count > 0 || hasDeniedRequired
            || string.Equals(record.Value.Item1.Status, "disabled", StringComparison.OrdinalIgnoreCase)
            || string.Equals(record.Value.Item1.Status, "quarantined", StringComparison.OrdinalIgnoreCase);

        // Accepted is withdrawn only when grants are actually missing or denied. A disabled record
        // with full grants keeps Accepted true but stays disabled.
        if (requiresAll && (missing.Count > 0 || hasDeniedRequired))
        {
            updatedPolicy = updatedPolicy with { Accepted = false };
        }

        // Quarantine wins over disabled. Example: status "disabled" with all grants gives
        // requiresAll true and next status "disabled", with the message "Runtime policy accepted.
        // Module remains disabled."
        var nextStatus = requiresAll
            ? (string.Equals(record.Value.Item1.Status, "quarantined", StringComparison.OrdinalIgnoreCase)
                ? "quarantined"
                : "disabled")
            : "configured";

        var updated = record.Value.Item1 with
        {
            Status = nextStatus,
            ActiveDigest = null,
            RuntimePolicy = updatedPolicy
        };

        // The state file is written before the broker is updated, both while the lock is held.
        await WriteStateFileAsync(record.Value.Item2, updated, ct).ConfigureAwait(false);
        // A denied/missing consent change while the package is installed
        // must retract the broker registration immediately (consent-before-active),
        // not leave a still-active registration.
        ModulePackageLifecycle.UnregisterFromBroker(_broker, updated, "consent-before-active");
        // Released early so contribution sync runs outside the shared lock; the await using
        // disposal at scope exit still runs afterwards.
        await stateLock.DisposeAsync().ConfigureAwait(false);
        await NotifyContributionsAsync(updated, record.Value.Item3, ct)
            .ConfigureAwait(false);

        var message = nextStatus == "disabled"
            ? (missing.Count > 0
                ? "Runtime policy is missing required grants; package stays installed-disabled."
                : "Runtime policy accepted. Module remains disabled.")
            : nextStatus == "quarantined"
                ? "Runtime policy recorded. Package remains quarantined."
                : "Runtime policy accepted. Module is installed-not-active until a consented activation.";

        return new ModuleLifecycleResult(updated.ModuleId, updated.Version, updated.Status, message, record.Value.Item2, record.Value.Item3, [], null, null, null, null);
    }

    /// <summary>
    /// Activation passes four gates in order: consent, hosted signing authority, a parseable
    /// package digest, and the installed manifest check. Only after all of them is the record
    /// marked configured with an active digest, and other active records of the module are retired.
    /// </summary>
    public async Task<ModuleLifecycleResult> ActivateAsync(
        string moduleId,
        string? version = null,
        CancellationToken ct = default)
    {
        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        var manifest = await TryReadManifestAsync(record.Value.Item1.ManifestPath, ct).ConfigureAwait(false);
        var requiredPermissions = manifest?.Permissions ?? record.Value.Item1.Permissions;
        // Without consent, the record is written back as disabled with no active digest and
        // removed from the broker before returning.
        if (!ModulePackageLifecycle.HasConsentForActivation(record.Value.Item1, requiredPermissions, _clock()))
        {
            var disabled = record.Value.Item1 with { Status = "disabled", ActiveDigest = null };
            await WriteStateFileAsync(record.Value.Item2, disabled, ct).ConfigureAwait(false);
            ModulePackageLifecycle.UnregisterFromBroker(_broker, disabled, "activation-denied");
            return new ModuleLifecycleResult(
                disabled.ModuleId, disabled.Version, disabled.Status,
                "Activation is blocked until required grants are consented.",
                record.Value.Item2, record.Value.Item3,
                ["Activation requires consent; package stays installed-disabled."],
                null, null, null, null);
        }

        // Asks the hosted authority about this installed state. A denial writes the record as
        // disabled, unregisters it, and notifies contributions after releasing the lock.
        var hostedAuthority = await HostedExtensionAuthorityPolicy.CheckInstalledStateAsync(
                _hostedAuthorityClient, record.Value.Item1, record.Value.Item3, ct)
            .ConfigureAwait(false);
        if (!hostedAuthority.Allowed)
        {
            var disabled = record.Value.Item1 with { Status = "disabled", ActiveDigest = null };
            await WriteStateFileAsync(record.Value.Item2, disabled, ct).ConfigureAwait(false);
            ModulePackageLifecycle.UnregisterFromBroker(_broker, disabled, "hosted-signing-authority-denied");
            await stateLock.DisposeAsync().ConfigureAwait(false);
            await NotifyContributionsAsync(disabled, record.Value.Item3, ct)
                .ConfigureAwait(false);
            return new ModuleLifecycleResult(
                disabled.ModuleId, disabled.Version, disabled.Status,
                "Hosted signing authority could not be confirmed; the package remains disabled.",
                record.Value.Item2, record.Value.Item3,
                [hostedAuthority.Error ?? "hosted-authority-denied"],
                null, null, null, null);
        }

        // A blank digest returns without writing and with an empty error list, leaving the record
        // unchanged.
        if (string.IsNullOrWhiteSpace(record.Value.Item1.PackageDigest))
        {
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                "Legacy install has no digest; activation is not authoritative.",
                record.Value.Item2,
                record.Value.Item3,
                [],
                null, null, null, null);
        }

        // A digest that is present but does not parse is refused with an error, and the record is
        // not written.
        if (!PackageDigest.TryParse(record.Value.Item1.PackageDigest, out var activateDigest))
        {
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                "Activation requires an immutable package digest.",
                record.Value.Item2,
                record.Value.Item3,
                ["Package digest is missing; refusing to activate from a mutable path."],
                null, null, null, null);
        }

        // A blocking manifest result removes the broker registration under the inspection's code,
        // but the state file is left as it was.
        var activationManifest = InstalledManifestOfRecord.Inspect(record.Value.Item1, record.Value.Item3);
        if (activationManifest.Blocks)
        {
            ModulePackageLifecycle.UnregisterFromBroker(
                _broker, record.Value.Item1, activationManifest.Code);
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                activationManifest.Message,
                record.Value.Item2,
                record.Value.Item3,
                [$"{activationManifest.Code}: {activationManifest.Repair?.Summary}"],
                null, null, null, null);
        }

        // ActiveDigest takes the parsed digest's value, and any earlier quarantine is reset to a
        // default quarantine state.
        var updated = record.Value.Item1 with
        {
            Status = "configured",
            ActiveDigest = activateDigest.Value,
            Quarantine = new ModuleQuarantineState()
        };

        await WriteStateFileAsync(record.Value.Item2, updated, ct).ConfigureAwait(false);
        // Retire other active records of the same module so only this digest
        // stays active.
        await RetireSiblingActivationsAsync(moduleId, record.Value.Item2, updated.PackageDigest, ct)
            .ConfigureAwait(false);
        // The broker is updated after siblings have been retired, while the lock is still held.
        ModulePackageLifecycle.ActivateOnBroker(_broker, updated, _clock());
        await stateLock.DisposeAsync().ConfigureAwait(false);
        await NotifyContributionsAsync(updated, record.Value.Item3, ct)
            .ConfigureAwait(false);

        return new ModuleLifecycleResult(
            updated.ModuleId,
            updated.Version,
            updated.Status,
            "Package digest is now the authoritative activation subject.",
            record.Value.Item2,
            record.Value.Item3,
            [],
            null, null, null, null);
    }

    /// <summary>
    /// Marks the newest matching record as quarantined. It records the current package digest as
    /// FailedDigest and sets the runtime state to failed with the reason as its message.
    /// </summary>
    public async Task<ModuleLifecycleResult> QuarantineAsync(
        string moduleId,
        string reason,
        string? version = null,
        CancellationToken ct = default)
    {
        // A reason is required because it is stored in both the quarantine state and the runtime
        // state message.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        var updated = record.Value.Item1 with
        {
            Status = "quarantined",
            ActiveDigest = null,
            Quarantine = new ModuleQuarantineState
            {
                Quarantined = true,
                Reason = reason,
                QuarantinedAt = _clock(),
                FailedDigest = record.Value.Item1.PackageDigest
            },
            RuntimeState = record.Value.Item1.RuntimeState with
            {
                Status = "failed",
                Message = reason
            }
        };

        await WriteStateFileAsync(record.Value.Item2, updated, ct).ConfigureAwait(false);
        // The broker is told about the quarantine under the lock, and contributions are notified
        // only after the lock is released.
        ModulePackageLifecycle.QuarantineOnBroker(_broker, updated, reason);
        await stateLock.DisposeAsync().ConfigureAwait(false);
        await NotifyContributionsAsync(updated, record.Value.Item3, ct)
            .ConfigureAwait(false);

        return new ModuleLifecycleResult(
            updated.ModuleId,
            updated.Version,
            updated.Status,
            "Package was quarantined and is not authoritative.",
            record.Value.Item2,
            record.Value.Item3,
            [],
            null, null, null, null);
    }

    /// <summary>
    /// Swaps authority back to the record whose digest equals PreviousPackageDigest. The current
    /// record is unregistered and written as disabled, and the previous one is written as
    /// configured with its own digest active.
    /// </summary>
    public async Task<ModuleLifecycleResult> RollbackToPreviousDigestAsync(
        string moduleId,
        string? version = null,
        CancellationToken ct = default)
    {
        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        // Returns with an error and writes nothing when no previous digest is recorded.
        if (string.IsNullOrWhiteSpace(record.Value.Item1.PreviousPackageDigest))
        {
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                "No previous digest is available to restore.",
                record.Value.Item2,
                record.Value.Item3,
                ["Previous package digest is missing."],
                null, null, null, null);
        }

        // The previous snapshot state must itself be installed on disk.
        var previous = await FindStateByDigestAsync(moduleId, record.Value.Item1.PreviousPackageDigest, ct).ConfigureAwait(false);
        // Returns with an error and writes nothing when no installed record carries that digest.
        if (previous is null)
        {
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                "Previous digest snapshot was not found.",
                record.Value.Item2,
                record.Value.Item3,
                [$"Previous digest {record.Value.Item1.PreviousPackageDigest} is not installed."],
                null, null, null, null);
        }

        // Retire the current digest so it is no longer the active authority.
        ModulePackageLifecycle.UnregisterFromBroker(_broker, record.Value.Item1, "rollback");
        // The current record is written as disabled before the previous one is restored.
        var retired = record.Value.Item1 with
        {
            Status = "disabled",
            ActiveDigest = null
        };
        await WriteStateFileAsync(record.Value.Item2, retired, ct).ConfigureAwait(false);

        // Restore the previous record as the active digest.
        var restored = previous.Value.Item1 with
        {
            Status = "configured",
            ActiveDigest = previous.Value.Item1.PackageDigest,
            InstalledAt = _clock(),
            Quarantine = new ModuleQuarantineState()
        };

        await WriteStateFileAsync(previous.Value.Item2, restored, ct).ConfigureAwait(false);
        // Re-register on the broker only when consent still covers the
        // restored digest.
        if (ModulePackageLifecycle.HasConsentForActivation(
                restored, restored.Permissions, _clock()))
        {
            ModulePackageLifecycle.ActivateOnBroker(_broker, restored, _clock());
        }

        await stateLock.DisposeAsync().ConfigureAwait(false);
        // Both records are synchronised, each with its own install directory, after the lock has
        // been released.
        await NotifyContributionsAsync(retired, record.Value.Item3, ct)
            .ConfigureAwait(false);
        await NotifyContributionsAsync(restored, previous.Value.Item3, ct)
            .ConfigureAwait(false);

        return new ModuleLifecycleResult(
            restored.ModuleId,
            restored.Version,
            restored.Status,
            $"Rolled back to digest {restored.PackageDigest}.",
            previous.Value.Item2,
            previous.Value.Item3,
            [],
            null, null, null, null);
    }

    /// <summary>
    /// Writes any non-blank status text as-is onto the newest matching record. Active digest,
    /// policy and broker registration are left unchanged.
    /// </summary>
    public async Task<ModuleLifecycleResult> SetStatusAsync(
        string moduleId,
        string status,
        string? version = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(status);

        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        var updated = record.Value.Item1 with { Status = status };
        await WriteStateFileAsync(record.Value.Item2, updated, ct)
            .ConfigureAwait(false);
        await stateLock.DisposeAsync().ConfigureAwait(false);
        await NotifyContributionsAsync(updated, record.Value.Item3, ct)
            .ConfigureAwait(false);

        return new ModuleLifecycleResult(
            updated.ModuleId,
            updated.Version,
            updated.Status,
            $"Module status changed to {updated.Status}.",
            record.Value.Item2,
            record.Value.Item3,
            [],
            null, null, null, null);
    }

    /// <summary>
    /// Validates the values against the schema first and returns the errors without writing.
    /// Otherwise it stores the normalized values in module-config.json and also in the state
    /// record.
    /// </summary>
    public async Task<ModuleLifecycleResult> SaveConfigurationAsync(
        string moduleId,
        IReadOnlyDictionary<string, string> values,
        string? version = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(values);

        await using var stateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        var record = await FindStateAsync(moduleId, version, ct).ConfigureAwait(false);
        if (record is null)
        {
            return NotFound(moduleId, version);
        }

        var manifest = await TryReadManifestAsync(record.Value.Item1.ManifestPath, ct).ConfigureAwait(false);
        // The manifest schema is preferred and is also written back into state, so the stored
        // schema follows the manifest.
        var schema = manifest?.Config ?? record.Value.Item1.ConfigSchema;
        var errors = ValidateConfigValues(schema, values);
        if (errors.Count > 0)
        {
            return new ModuleLifecycleResult(
                record.Value.Item1.ModuleId,
                record.Value.Item1.Version,
                record.Value.Item1.Status,
                "Configuration needs attention.",
                record.Value.Item2,
                record.Value.Item3,
                errors,
                null, null, null, null);
        }

        // Only keys declared in the schema survive normalization. A port value therefore produces
        // serviceUrl only when the schema declares port.
        var normalized = new Dictionary<string, string>(NormalizeConfigValues(schema, values), StringComparer.OrdinalIgnoreCase);
        if (normalized.TryGetValue("port", out var configuredPort) &&
            int.TryParse(configuredPort, out var port) &&
            port > 0)
        {
            normalized["serviceUrl"] = $"http://127.0.0.1:{port}";
        }
        var config = new ModuleConfigState
        {
            Values = normalized,
            UpdatedAt = _clock()
        };

        // The config file is written before the state file, both under the lock. Contribution sync
        // is not called on this path.
        await WriteConfigAsync(ConfigPath(record.Value.Item3), config, ct).ConfigureAwait(false);
        var updated = record.Value.Item1 with { ConfigSchema = schema, Config = config };
        await WriteStateFileAsync(record.Value.Item2, updated, ct).ConfigureAwait(false);

        return new ModuleLifecycleResult(
            updated.ModuleId,
            updated.Version,
            updated.Status,
            "Configuration saved.",
            record.Value.Item2,
            record.Value.Item3,
            [],
            null, null, null, null);
    }

    /// <summary>
    /// Continues a journaled uninstall to closure while holding the module
    /// operation lease and the package state lock.
    /// </summary>
    public async Task<ModuleInstallRecoveryResult?> RecoverPendingUninstallAsync(ModulePendingOperation operation, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Take the module operation lease before the package state lock.
        await using var moduleOperationLease = await InstalledPackageFileLock.AcquireModuleOperationAsync(
            ModuleInstallOperationStore.ModuleRootForModuleId(_modulesRoot, operation.ModuleId), ct)
            .ConfigureAwait(false);
        await using var packageStateLock = await AcquirePackageStateLockAsync(ct).ConfigureAwait(false);
        return await RecoverPendingUninstallCoreAsync(operation, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The new instance has only the modules root: no broker, no contribution coordinator, the
    /// default clock and no audit callback. Contribution removal is therefore skipped during this
    /// recovery.
    /// </summary>
    public static Task<ModuleInstallRecoveryResult?> RecoverPendingUninstallAsync(string modulesRoot, ModulePendingOperation operation, CancellationToken ct = default)
        => new ModuleLifecycleManager(modulesRoot).RecoverPendingUninstallAsync(operation, ct);

    /// <summary>
    /// Recovery entry point for reconcilers that already hold both package
    /// locks.
    /// </summary>
    internal static Task<ModuleInstallRecoveryResult?> RecoverPendingUninstallUnderLocksAsync(string modulesRoot, ModulePendingOperation operation, CancellationToken ct = default)
        => new ModuleLifecycleManager(modulesRoot).RecoverPendingUninstallCoreAsync(operation, ct);

    /// <summary>
    /// Continues a journaled uninstall under both locks: the install directory that is still there
    /// goes when the disposition deletes scoped data, else its state is marked uninstalled, then the audit is written and the
    /// journal cleared. A failure marks the journal failed and is reported, never thrown.
    /// </summary>
    private async Task<ModuleInstallRecoveryResult?> RecoverPendingUninstallCoreAsync(ModulePendingOperation operation, CancellationToken ct)
    {
        // A journal without a module root falls back to the path derived from the module id.
        var moduleRoot = string.IsNullOrWhiteSpace(operation.ModuleRoot)
            ? ModuleInstallOperationStore.ModuleRootForModuleId(_modulesRoot, operation.ModuleId)
            : operation.ModuleRoot;
        // The previous install directory is preferred, and the target directory is used only when
        // no previous directory was recorded.
        var installDirectory = string.IsNullOrWhiteSpace(operation.PreviousInstallDirectory) ? operation.TargetInstallDirectory : operation.PreviousInstallDirectory;
        ModuleInstallState? state = null;
        if (!string.IsNullOrWhiteSpace(operation.StatePath) && File.Exists(operation.StatePath))
        {
            // Unreadable JSON is treated the same as a missing state file.
            try { state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(operation.StatePath), ControlPlaneJson.Options); }
            catch (JsonException) { state = null; }
        }
        state ??= new ModuleInstallState
        {
            ModuleId = operation.ModuleId, Version = operation.TargetVersion, PackageDigest = operation.PackageDigest,
            Name = operation.PackageName, Description = "", Runtime = "", ManifestPath = "", SourceName = "", SourceUrl = "", SourceKind = "",
            ManifestDigest = "", ManifestOrigin = "", InstalledAt = operation.StartedAt
        };
        // Data is kept unless the normalized disposition is exactly Delete, so an unknown or blank
        // disposition keeps it.
        var keepsData = !string.Equals(ModuleScopedDataDispositions.Normalize(operation.ScopedDataDisposition), ModuleScopedDataDispositions.Delete, StringComparison.Ordinal);
        try
        {
            // In delete mode the whole install directory is removed, unless it is a reparse point.
            // In keep mode only an existing state file is rewritten as uninstalled.
            if (!keepsData && !string.IsNullOrWhiteSpace(installDirectory) && Directory.Exists(installDirectory) && !ModuleOwnedPathGuard.IsReparsePoint(installDirectory))
                Directory.Delete(installDirectory, recursive: true);
            else if (keepsData && File.Exists(operation.StatePath))
                await ModuleInstallStateFile.WriteAsync(operation.StatePath, state with { Status = "uninstalled" }, ct).ConfigureAwait(false);
            // moduleRootWillRemain takes the value of keepsData, so the module root is cleaned up
            // only when the data is being deleted.
            var completed = await CompleteUninstallAsync(moduleRoot, operation, state with { Status = "uninstalled" }, operation.StatePath, installDirectory,
                "The interrupted uninstall was completed.", operation.ActorAccountId, keepsData, "recovered", ct).ConfigureAwait(false);
            return new ModuleInstallRecoveryResult(operation.OperationId, operation.ModuleId, operation.TargetVersion, operation.Phase,
                "completed-uninstall", completed.Message, installDirectory, operation.StagingDirectory, []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Uses CancellationToken.None so a cancelled caller still gets the journal marked
            // failed.
            await FailUninstallJournalAsync(moduleRoot, operation, ex.Message, "recovery-failed", CancellationToken.None).ConfigureAwait(false);
            return new ModuleInstallRecoveryResult(operation.OperationId, operation.ModuleId, operation.TargetVersion, operation.Phase,
                "failed", ex.Message, installDirectory, operation.StagingDirectory, [ex.Message]);
        }
    }

    /// <summary>
    /// Journals the new phase first and then checks the interrupt marker "{phase}:begin"; for
    /// example, phase writingAudit matches "writingAudit:begin". An interrupt therefore leaves that
    /// phase recorded for recovery.
    /// </summary>
    private async Task<ModulePendingOperation> SetUninstallPhaseAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        string phase,
        string? error,
        CancellationToken ct)
    {
        var updated = await _operationStore
            .UpdatePendingOperationPhaseAsync(moduleRoot, operation, phase, error, ct)
            .ConfigureAwait(false);
        InterruptIfRequested($"{phase}:begin");
        return updated;
    }

    /// <summary>
    /// Marks the journal failed, then writes a failure audit for a minimal state built from the
    /// journal and clears the journal. If the audit or the clear fails, the journal stays in place
    /// with the audit error added to its message.
    /// </summary>
    private async Task FailUninstallJournalAsync(string moduleRoot, ModulePendingOperation operation, string error, string result, CancellationToken ct)
    {
        await _operationStore.UpdatePendingOperationPhaseAsync(moduleRoot, operation, "failed", error, ct).ConfigureAwait(false);
        try
        {
            // The audit is written with moduleRootWillRemain set to true, so a failed uninstall
            // keeps its module root.
            await WriteUninstallAuditAsync(moduleRoot, operation, new ModuleInstallState
            {
                ModuleId = operation.ModuleId,
                Version = operation.TargetVersion,
                PackageDigest = operation.PackageDigest,
                Name = "", Description = "", Runtime = "", ManifestPath = "", SourceName = "", SourceUrl = "", SourceKind = "",
                ManifestDigest = "", ManifestOrigin = "", InstalledAt = DateTimeOffset.UtcNow
            }, result, true, ct).ConfigureAwait(false);
            await _operationStore.ClearPendingOperationAsync(moduleRoot, operation.OperationId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            await _operationStore.UpdatePendingOperationPhaseAsync(
                moduleRoot,
                operation,
                "failed",
                $"{error} Audit was not written: {ex.Message}",
                CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finishes an uninstall in this order: journal the writingAudit phase, write the audit, drop
    /// contributions, clear the journal, and then, only when the root is not kept, remove leftover
    /// files. A failure before the clear leaves the journal for recovery.
    /// </summary>
    private async Task<ModuleLifecycleResult> CompleteUninstallAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        ModuleInstallState state,
        string statePath,
        string installDirectory,
        string message,
        string? actorAccountId,
        bool moduleRootWillRemain,
        string result,
        CancellationToken ct)
    {
        operation = await SetUninstallPhaseAsync(moduleRoot, operation, "writingAudit", null, ct)
            .ConfigureAwait(false);
        await WriteUninstallAuditAsync(
            moduleRoot,
            operation with { ActorAccountId = actorAccountId ?? operation.ActorAccountId },
            state,
            result,
            moduleRootWillRemain,
            ct).ConfigureAwait(false);
        if (_contributions is not null)
        {
            await _contributions.RemovePackageAsync(state.ModuleId, ct)
                .ConfigureAwait(false);
        }
        await _operationStore.ClearPendingOperationAsync(moduleRoot, operation.OperationId, ct)
            .ConfigureAwait(false);
        if (!moduleRootWillRemain)
        {
            // Remove only this operation's residue (journal/audit). An
            // unrelated or concurrently created entry fails closed instead
            // of being deleted wholesale.
            DeleteUninstallResidueOrThrow(moduleRoot);
            // Deletes the root without recursion, and only when it is empty and not a reparse
            // point.
            if (Directory.Exists(moduleRoot))
            {
                if (ModuleOwnedPathGuard.IsReparsePoint(moduleRoot))
                {
                    throw new IOException("Refusing to delete a module root that is a reparse point.");
                }
                if (!Directory.EnumerateFileSystemEntries(moduleRoot).Any())
                {
                    Directory.Delete(moduleRoot, recursive: false);
                }
            }
        }

        // Export fields and the normalized disposition come from the journal operation.
        return new ModuleLifecycleResult(
            state.ModuleId,
            state.Version,
            state.Status,
            message,
            statePath,
            installDirectory,
            [],
            ModuleScopedDataDispositions.Normalize(operation.ScopedDataDisposition),
            operation.ExportArchivePath,
            operation.ExportChecksum,
            operation.ExportId);
    }

    /// <summary>
    /// Builds the audit from the journal and the state, using the injected clock for its time, and
    /// writes it to disk before invoking the audit callback.
    /// </summary>
    private async Task WriteUninstallAuditAsync(
        string moduleRoot,
        ModulePendingOperation operation,
        ModuleInstallState state,
        string result,
        bool moduleRootWillRemain,
        CancellationToken ct)
    {
        if (_failAudit)
        {
            throw new IOException("fault-injected audit failure");
        }
        var audit = ModuleScopedDataUninstall.CreateAudit(
            operation.OperationId,
            operation.ActorAccountId,
            state.ModuleId,
            state.PackageDigest,
            state.Version,
            ModuleScopedDataDispositions.Normalize(operation.ScopedDataDisposition),
            operation.RemovePackageFiles,
            result,
            operation.ExportId,
            operation.ExportArchivePath,
            operation.ExportChecksum,
            _clock());
        await ModuleScopedDataUninstall.WriteAuditAsync(_modulesRoot, moduleRoot, audit, moduleRootWillRemain, ct)
            .ConfigureAwait(false);
        _onAudit?.Invoke(audit);
    }

    /// <summary>
    /// Combines two mutation results: with no errors it is a success. Otherwise the result is
    /// "partial" when either side succeeded or was already partial, and "failed" when neither was.
    /// Example: a successful left and a failed right give "partial".
    /// </summary>
    private static ModuleScopedDataMutationResult MergeMutationResults(
        ModuleScopedDataMutationResult left,
        ModuleScopedDataMutationResult right)
    {
        var errors = left.Errors.Concat(right.Errors).ToArray();
        if (errors.Length == 0) return ModuleScopedDataMutationResult.Success();
        var partial = left.Succeeded || right.Succeeded || left.Result == "partial" || right.Result == "partial";
        return new ModuleScopedDataMutationResult(false, partial ? "partial" : "failed", errors);
    }

    /// <summary>
    /// Deletes only this operation's residue. Everything else fails closed as
    /// a leftover rather than being deleted wholesale.
    /// </summary>
    private static void DeleteUninstallResidueOrThrow(string moduleRoot)
    {
        if (!Directory.Exists(moduleRoot))
        {
            return;
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(moduleRoot).ToArray())
        {
            var name = Path.GetFileName(entry);
            if (name == "pending-operation.json"
                || name == "module-operation-lock.json"
                || name == "uninstall-audit.json"
                || name.StartsWith("uninstall-audit.json", StringComparison.OrdinalIgnoreCase))
            {
                // Matching names that are directories are skipped; only files are deleted.
                if (File.Exists(entry))
                {
                    File.Delete(entry);
                }
            }
        }
        ModuleOwnedPathGuard.DeleteEmptyDirectoryOrThrow(moduleRoot);
    }

    /// <summary>
    /// Builds a failure result whose message and single error are the same text, and that reports
    /// the given target directory instead of the record's own.
    /// </summary>
    private static ModuleLifecycleResult FailedUninstall((ModuleInstallState, string, string) record, string targetDirectory, string error, string? disposition)
        => new(record.Item1.ModuleId, record.Item1.Version, record.Item1.Status, error, record.Item2, targetDirectory, [error], disposition, null, null, null);

    /// <summary>
    /// Demotes every other record of the same module that could still be active to
    /// installed-not-active and unregisters it as superseded. The record at keepStatePath and
    /// records with the same digest text are left alone.
    /// </summary>
    private async Task RetireSiblingActivationsAsync(
        string moduleId,
        string keepStatePath,
        string? keepDigest,
        CancellationToken ct)
    {
        if (!Directory.Exists(_modulesRoot))
        {
            return;
        }

        foreach (var statePath in Directory.EnumerateFiles(_modulesRoot, "module-install-state.json", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // Paths are compared in full form and without case, so the kept record is skipped even
            // when it is reached through a different spelling of the path.
            if (string.Equals(Path.GetFullPath(statePath), Path.GetFullPath(keepStatePath), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var state = await TryReadStateAsync(statePath, ct).ConfigureAwait(false);
            if (state is null || !string.Equals(state.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A record is skipped only when its status cannot activate and it has no active
            // digest; either condition alone is enough for it to be retired.
            if (!ModuleInstallStatuses.CanActivate(state.Status) &&
                string.IsNullOrWhiteSpace(state.ActiveDigest))
            {
                continue;
            }

            // The digest comparison is ordinal, so only an exact textual match with the kept
            // digest is spared.
            if (!string.IsNullOrWhiteSpace(keepDigest) &&
                string.Equals(state.PackageDigest, keepDigest, StringComparison.Ordinal))
            {
                continue;
            }

            var retired = state with
            {
                Status = "installed-not-active",
                ActiveDigest = null
            };

            await WriteStateFileAsync(statePath, retired, ct).ConfigureAwait(false);
            // Unregisters using the state as it was before demotion.
            ModulePackageLifecycle.UnregisterFromBroker(_broker, state, "superseded");
        }
    }

    /// <summary>
    /// Scans every state file under the root and keeps those whose module id matches, and whose
    /// version matches too when one is given; both comparisons ignore case. The newest InstalledAt
    /// wins.
    /// </summary>
    private async Task<(ModuleInstallState, string, string)?> FindStateAsync(
        string moduleId,
        string? version,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        if (!Directory.Exists(_modulesRoot))
        {
            return null;
        }

        // Directory names are not the package authority: scan every install
        // record, including historical digest snapshots.
        var records = new List<(ModuleInstallState, string, string)>();
        foreach (var statePath in Directory.EnumerateFiles(_modulesRoot, "module-install-state.json", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var state = await TryReadStateAsync(statePath, ct).ConfigureAwait(false);
            if (state is null ||
                !string.Equals(state.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(version) &&
                 !string.Equals(state.Version, version, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            records.Add((state, statePath, Path.GetDirectoryName(statePath) ?? _modulesRoot));
        }

        if (records.Count == 0)
        {
            return null;
        }

        // Ties on InstalledAt go to the greater version string. The comparison is by text, not by
        // number, so "1.9" beats "1.10".
        var candidates = records
            .OrderByDescending(static record => record.Item1.InstalledAt)
            .ThenByDescending(static record => record.Item1.Version, StringComparer.OrdinalIgnoreCase);
        return candidates.First();
    }

    /// <summary>
    /// Returns the first record, in file enumeration order, whose digest parses and equals the
    /// expected one. It compares parsed digests, not text, and returns null when the expected
    /// digest does not parse.
    /// </summary>
    private async Task<(ModuleInstallState, string, string)?> FindStateByDigestAsync(
        string moduleId,
        string digest,
        CancellationToken ct)
    {
        if (!Directory.Exists(_modulesRoot) || !PackageDigest.TryParse(digest, out var expected))
        {
            return null;
        }

        foreach (var statePath in Directory.EnumerateFiles(_modulesRoot, "module-install-state.json", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var state = await TryReadStateAsync(statePath, ct).ConfigureAwait(false);
            if (state is null ||
                !string.Equals(state.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(state.PackageDigest) ||
                !PackageDigest.TryParse(state.PackageDigest, out var recordDigest) ||
                !recordDigest.Equals(expected))
            {
                continue;
            }

            return (state, statePath, Path.GetDirectoryName(statePath) ?? _modulesRoot);
        }

        return null;
    }

    private static async Task<ModuleInstallState?> TryReadStateAsync(string statePath, CancellationToken ct)
    {
        try
        {
            // The share flags let this read run while another process writes or deletes the file.
            await using var stream = new FileStream(
                statePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            return await JsonSerializer.DeserializeAsync<ModuleInstallState>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed record yields null, so the scans simply skip it.
            return null;
        }
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, or one that fails to read or parse; callers
    /// then fall back to the values stored in state.
    /// </summary>
    private static async Task<ModuleManifest?> TryReadManifestAsync(string manifestPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
        {
            return null;
        }

        try
        {
            return await ModuleManifestReader.ReadFileAsync(manifestPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers module-config.json in the install directory. It falls back to the config stored in
    /// state when the file is missing, when the file holds JSON null, or when reading it fails.
    /// </summary>
    private static async Task<ModuleConfigState?> ReadConfigAsync(
        ModuleInstallState state,
        string installDirectory,
        CancellationToken ct)
    {
        var path = ConfigPath(installDirectory);
        if (!File.Exists(path))
        {
            return state.Config;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<ModuleConfigState>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false) ?? state.Config;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return state.Config;
        }
    }

    /// <summary>
    /// One lock file serves every module under this root. For a root of /data/modules it is
    /// /data/locks/module-install-state.lock.
    /// </summary>
    private async ValueTask<InstalledPackageFileLock> AcquirePackageStateLockAsync(CancellationToken ct)
    {
        return await InstalledPackageFileLock.AcquireAsync(
            Path.Combine(
                Directory.GetParent(_modulesRoot)?.FullName ?? _modulesRoot,
                "locks",
                "module-install-state.lock"),
            ct).ConfigureAwait(false);
    }

    private static async Task WriteStateFileAsync(string statePath, ModuleInstallState state, CancellationToken ct)
    {
        await ModuleInstallStateFile.WriteAsync(statePath, state, ct).ConfigureAwait(false);
    }

    private static async Task WriteConfigAsync(string configPath, ModuleConfigState config, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates any existing config, so the file is replaced completely rather
        // than merged.
        await using var stream = File.Create(configPath);
        await JsonSerializer.SerializeAsync(stream, config, ControlPlaneJson.Options, ct).ConfigureAwait(false);
    }

    private static string ConfigPath(string installDirectory)
    {
        return Path.Combine(installDirectory, "module-config.json");
    }

    /// <summary>
    /// Keeps only the schema's non-blank keys, each taking its normalized value. Undeclared input
    /// keys are dropped, and empty values are dropped except for checkbox fields.
    /// </summary>
    private static IReadOnlyDictionary<string, string> NormalizeConfigValues(
        ModuleConfigDeclaration schema,
        IReadOnlyDictionary<string, string> values)
    {
        return schema.Fields
            .Where(static field => !string.IsNullOrWhiteSpace(field.Key))
            .Select(field =>
            {
                values.TryGetValue(field.Key, out var value);
                return new KeyValuePair<string, string>(field.Key, NormalizeConfigValue(field, value));
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Value) || schema.Fields.Any(field =>
                string.Equals(field.Key, item.Key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(field.Type, "checkbox", StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(static item => item.Key, static item => item.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects every error instead of stopping at the first. Values are checked after
    /// normalization, so a whitespace-only value counts as missing.
    /// </summary>
    private static IReadOnlyList<string> ValidateConfigValues(
        ModuleConfigDeclaration schema,
        IReadOnlyDictionary<string, string> values)
    {
        var errors = new List<string>();
        foreach (var field in schema.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Key))
            {
                continue;
            }

            values.TryGetValue(field.Key, out var raw);
            var value = NormalizeConfigValue(field, raw);
            // A checkbox always normalizes to "true" or "false", so a required checkbox never
            // fails this check.
            if (field.Required && string.IsNullOrWhiteSpace(value))
            {
                errors.Add($"Required configuration is missing: {FriendlyConfigLabel(field)}.");
            }

            // Select values are matched against the options without case, so "Blue" passes for an
            // option "blue"; an empty select is only rejected when the field is required.
            if (string.Equals(field.Type, "select", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(value) &&
                !field.Options.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add($"Configuration value for {FriendlyConfigLabel(field)} must be one of: {string.Join(", ", field.Options)}.");
            }
        }

        return errors;
    }

    /// <summary>
    /// For checkbox fields, "true", "1", "yes" and "on" in any case give "true", and anything else,
    /// including null, gives "false". Other fields are trimmed, with null giving an empty string.
    /// </summary>
    private static string NormalizeConfigValue(ModuleConfigField field, string? value)
    {
        if (string.Equals(field.Type, "checkbox", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                    ? "true"
                    : "false";
        }

        return value?.Trim() ?? "";
    }

    internal static void AddConfigurationStep(
        ModuleConfigDeclaration schema,
        ModuleConfigState? config,
        ICollection<string> errors,
        ICollection<ModuleStartPlanStep> steps)
    {
        // A schema with no fields is Ready regardless of the saved config.
        if (schema.Fields.Count == 0)
        {
            steps.Add(new ModuleStartPlanStep("Review configuration", "No configuration required.", ModuleStartPlanStepStatus.Ready));
            return;
        }

        // Required fields are tested after normalization and reported by label, falling back to
        // the key.
        var missing = schema.Fields
            .Where(field => field.Required)
            .Where(field =>
            {
                config!.Values.TryGetValue(field.Key, out var value);
                return string.IsNullOrWhiteSpace(NormalizeConfigValue(field, value));
            })
            .Select(FriendlyConfigLabel)
            .ToArray();
        if (missing.Length > 0)
        {
            errors.Add("Required configuration is missing: " + string.Join(", ", missing) + ".");
            steps.Add(new ModuleStartPlanStep("Review configuration", "Missing required value(s): " + string.Join(", ", missing) + ".", ModuleStartPlanStepStatus.Blocked));
            return;
        }

        // Reports how many saved values exist, whether or not the schema declares them.
        steps.Add(new ModuleStartPlanStep("Review configuration", $"{config!.Values.Count} saved value(s).", ModuleStartPlanStepStatus.Ready));
    }

    private static string FriendlyConfigLabel(ModuleConfigField field)
    {
        return string.IsNullOrWhiteSpace(field.Label) ? field.Key : field.Label;
    }

    /// <summary>
    /// True only for paths strictly below the modules root; the root itself does not match, because
    /// a separator is required after it.
    /// </summary>
    private bool IsInsideModulesRoot(string directory)
    {
        var fullPath = Path.GetFullPath(directory);
        return fullPath.StartsWith(_modulesRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts the root itself or anything below it. Trimming and requiring a separator after the
    /// root means /m/a does not contain /m/ab.
    /// </summary>
    private static bool IsInsideDirectory(string rootDirectory, string candidateDirectory)
    {
        var root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(candidateDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shape of the plan when no state is found: the module id doubles as the display name, with
    /// one blocked step and one error.
    /// </summary>
    private static ModuleStartPlan BlockedStartPlan(string moduleId, string version, string error, DateTimeOffset generatedAt)
    {
        return new ModuleStartPlan(
            moduleId,
            moduleId,
            version,
            "",
            "",
            [],
            "",
            null,
            [],
            [new ModuleStartPlanStep("Load module install state", error, ModuleStartPlanStepStatus.Blocked)],
            [],
            [error],
            generatedAt,
            []);
    }

    private static void AddModuleStateStep(
        ModuleInstallState state,
        ICollection<string> errors,
        ICollection<ModuleStartPlanStep> steps)
    {
        // Either the quarantined status or the quarantine flag blocks the plan. The step shows the
        // stored reason when there is one.
        if (string.Equals(state.Status, "quarantined", StringComparison.OrdinalIgnoreCase)
            || state.Quarantine.Quarantined)
        {
            errors.Add("Module is quarantined.");
            steps.Add(new ModuleStartPlanStep(
                "Check module state",
                state.Quarantine.Reason ?? "Module is quarantined.",
                ModuleStartPlanStepStatus.Blocked));
            return;
        }

        if (string.Equals(state.Status, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add("Module is disabled.");
            steps.Add(new ModuleStartPlanStep(
                "Check module state",
                "Module is disabled. Enable it before reviewing start.",
                ModuleStartPlanStepStatus.Blocked));
            return;
        }

        // Any other status passes; a blank status is only a warning.
        steps.Add(new ModuleStartPlanStep(
            "Check module state",
            string.IsNullOrWhiteSpace(state.Status) ? "Module status is missing." : state.Status,
            string.IsNullOrWhiteSpace(state.Status) ? ModuleStartPlanStepStatus.Warning : ModuleStartPlanStepStatus.Ready));
    }

    /// <summary>
    /// Checks in order: acceptance, structural grant errors, missing or denied structured grants,
    /// then plain string permissions. It stops at the first failing check with one blocked step.
    /// </summary>
    private static void AddRuntimePolicyStep(
        ModuleRuntimePolicy policy,
        IReadOnlyList<string> requiredPermissions,
        string? packageDigest,
        ICollection<string> errors,
        ICollection<ModuleStartPlanStep> steps)
    {
        if (!policy.Accepted)
        {
            errors.Add("Runtime policy has not been accepted.");
            steps.Add(new ModuleStartPlanStep("Review runtime policy", "Accept permissions and runtime policy before any service launch is allowed.", ModuleStartPlanStepStatus.Blocked));
            return;
        }

        // Structured capability grants are validated before the legacy
        // string-permission checks.
        var grantErrors = policy.CapabilityGrants.SelectMany(ExtensionCapabilities.ValidateGrant).ToArray();
        if (grantErrors.Length > 0)
        {
            errors.Add("Runtime policy has invalid capability grant(s): " + string.Join("; ", grantErrors) + ".");
            steps.Add(new ModuleStartPlanStep(
                "Review runtime policy",
                "One or more capability grants are invalid.",
                ModuleStartPlanStepStatus.Blocked));
            return;
        }

        var missing = ModulePackageLifecycle.MissingRequiredGrants(policy, requiredPermissions, packageDigest);
        var hasDenied = ModulePackageLifecycle.HasDeniedRequiredPermissions(policy, requiredPermissions);
        if (missing.Count > 0 || hasDenied)
        {
            // The message lists only missing grants, so a denial-only failure shows an empty list.
            errors.Add("Runtime policy is missing required grant(s): " + string.Join(", ", missing) + ".");
            steps.Add(new ModuleStartPlanStep(
                "Review runtime policy",
                "Missing or denied grants leave the package installed-disabled.",
                ModuleStartPlanStepStatus.Blocked));
            return;
        }

        // Legacy string permissions remain accepted (unchanged).
        var denied = requiredPermissions.Where(permission => policy.DeniedPermissions.Contains(permission, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Permissions that need a structured grant are left out here because the grant check above
        // already covers them.
        var missingPermissions = requiredPermissions.Where(permission =>
            !ModulePackageLifecycle.RequiresStructuredGrant(permission, out _)
            && !policy.AllowedPermissions.Contains(permission, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (denied.Length > 0 || missingPermissions.Length > 0)
        {
            if (denied.Length > 0)
            {
                errors.Add("Runtime policy denies required permission(s): " + string.Join(", ", denied) + ".");
            }

            if (missingPermissions.Length > 0)
            {
                errors.Add("Runtime policy is missing required permission(s): " + string.Join(", ", missingPermissions) + ".");
            }

            steps.Add(new ModuleStartPlanStep("Review runtime policy", "Policy does not allow every required permission.", ModuleStartPlanStepStatus.Blocked));
            return;
        }

        steps.Add(new ModuleStartPlanStep("Review runtime policy", requiredPermissions.Count == 0 ? "Accepted with no extra permissions." : string.Join(", ", requiredPermissions), ModuleStartPlanStepStatus.Ready));
    }

    /// <summary>
    /// A blank kind and an unsupported kind both block; the step detail shows the formatted runtime
    /// label.
    /// </summary>
    internal static void AddRuntimeStep(string runtimeKind, string runtime, ICollection<string> errors, ICollection<ModuleStartPlanStep> steps)
    {
        if (string.IsNullOrWhiteSpace(runtimeKind))
        {
            errors.Add("Runtime kind is missing.");
            steps.Add(new ModuleStartPlanStep("Validate runtime", "Runtime kind is missing.", ModuleStartPlanStepStatus.Blocked));
            return;
        }

        if (!ModuleRuntimeKinds.IsSupported(runtimeKind))
        {
            errors.Add($"Runtime '{runtimeKind}' is not supported by this Dramenex version yet.");
            steps.Add(new ModuleStartPlanStep("Validate runtime", runtime, ModuleStartPlanStepStatus.Blocked));
            return;
        }

        steps.Add(new ModuleStartPlanStep("Validate runtime", runtime, ModuleStartPlanStepStatus.Ready));
    }

    internal static void AddCommandStep(string command, string workingDirectory, ICollection<string> errors, ICollection<string> warnings, ICollection<ModuleStartPlanStep> steps)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            errors.Add("Entry command is missing.");
            steps.Add(new ModuleStartPlanStep("Resolve command", "Entry command is missing.", ModuleStartPlanStepStatus.Blocked));
            return;
        }

        // A bare name such as "node" is left to PATH lookup and only warns. A name with a
        // separator, such as "bin/server", is resolved against the working directory and must
        // exist.
        if (!Path.IsPathFullyQualified(command) && !command.Contains(Path.DirectorySeparatorChar) && !command.Contains(Path.AltDirectorySeparatorChar))
        {
            warnings.Add("Command is resolved through PATH at launch time; this dry run does not start a process.");
            steps.Add(new ModuleStartPlanStep("Resolve command", $"{command} will be resolved through PATH when launch execution is added.", ModuleStartPlanStepStatus.Warning));
            return;
        }

        var fullPath = Path.IsPathFullyQualified(command)
            ? Path.GetFullPath(command)
            : Path.GetFullPath(Path.Combine(workingDirectory, command));
        if (!File.Exists(fullPath))
        {
            errors.Add($"Entry command was not found: {fullPath}");
            steps.Add(new ModuleStartPlanStep("Resolve command", fullPath, ModuleStartPlanStepStatus.Blocked));
            return;
        }

        steps.Add(new ModuleStartPlanStep("Resolve command", fullPath, ModuleStartPlanStepStatus.Ready));
    }

    /// <summary>
    /// Blocks when the resolved working directory escapes the install directory; for example,
    /// "../y" under /m/x resolves to /m/y.
    /// </summary>
    internal static void AddWorkingDirectoryStep(string installDirectory, string workingDirectory, ICollection<string> errors, ICollection<ModuleStartPlanStep> steps)
    {
        if (!IsInsideDirectory(installDirectory, workingDirectory))
        {
            errors.Add("Working directory is outside the module install directory.");
            steps.Add(new ModuleStartPlanStep("Resolve working directory", workingDirectory, ModuleStartPlanStepStatus.Blocked));
            return;
        }

        steps.Add(new ModuleStartPlanStep("Resolve working directory", workingDirectory, ModuleStartPlanStepStatus.Ready));
    }

    private static void AddPermissionsStep(IReadOnlyList<string> requiredPermissions, ICollection<ModuleStartPlanStep> steps)
    {
        steps.Add(new ModuleStartPlanStep(
            "Review permissions",
            requiredPermissions.Count == 0 ? "No extra permissions declared." : string.Join(", ", requiredPermissions),
            ModuleStartPlanStepStatus.Ready));
    }

    /// <summary>
    /// A missing health path is a warning, not an error, so it does not block the plan.
    /// </summary>
    private static void AddHealthStep(string? healthPath, ICollection<string> warnings, ICollection<ModuleStartPlanStep> steps)
    {
        if (string.IsNullOrWhiteSpace(healthPath))
        {
            warnings.Add("Health endpoint is not declared.");
            steps.Add(new ModuleStartPlanStep("Review health probe", "Health endpoint is not declared.", ModuleStartPlanStepStatus.Warning));
            return;
        }

        steps.Add(new ModuleStartPlanStep("Review health probe", healthPath, ModuleStartPlanStepStatus.Ready));
    }

    /// <summary>
    /// Blank means the install directory itself. A relative path is joined to it, and an absolute
    /// path is used as given, in full form.
    /// </summary>
    private static string ResolveWorkingDirectory(string installDirectory, string? configuredWorkingDirectory)
    {
        if (string.IsNullOrWhiteSpace(configuredWorkingDirectory))
        {
            return Path.GetFullPath(installDirectory);
        }

        return Path.IsPathFullyQualified(configuredWorkingDirectory)
            ? Path.GetFullPath(configuredWorkingDirectory)
            : Path.GetFullPath(Path.Combine(installDirectory, configuredWorkingDirectory));
    }

    /// <summary>
    /// Without a manifest runtime, the stored string is used. Otherwise the label is the kind, plus
    /// the version when present; for example, kind "node" and version "20" give "node 20".
    /// </summary>
    private static string FormatRuntime(ModuleRuntime? runtime, string stateRuntime)
    {
        if (runtime is null)
        {
            return stateRuntime;
        }

        return string.IsNullOrWhiteSpace(runtime.Version)
            ? runtime.Kind
            : $"{runtime.Kind} {runtime.Version}";
    }

    /// <summary>
    /// Returns the text before the first space, or the whole string when there is no space; blank
    /// input gives an empty string.
    /// </summary>
    private static string ParseRuntimeKind(string? runtime)
    {
        if (string.IsNullOrWhiteSpace(runtime))
        {
            return "";
        }

        var separatorIndex = runtime.IndexOf(' ', StringComparison.Ordinal);
        return separatorIndex >= 0 ? runtime[..separatorIndex] : runtime;
    }

    /// <summary>
    /// Whether the package, or any of its components, runs as a
    /// wasm-component whose host must be stopped first.
    /// </summary>
    private static bool ShouldStopWasmHost(ModuleInstallState state)
    {
        if (!ModuleRuntimeKinds.IsWasmComponent(ParseRuntimeKind(state.Runtime)))
        {
            return (state.Components ?? []).Any(component =>
                ModuleRuntimeKinds.IsWasmComponent(ParseRuntimeKind(component.Runtime)));
        }

        return true;
    }

    /// <summary>
    /// Stops the session built from the stored runtime state, using the first component's id or
    /// else the module id. It returns null on success and an error message on any exception instead
    /// of throwing.
    /// </summary>
    private async Task<string?> StopWasmHostAsync(IWasmComponentHost? host, ModuleInstallState state, CancellationToken ct)
    {
        try
        {
            // A failure is reported to the caller so no destructive state
            // change is applied.
            var componentId = state.Components.FirstOrDefault()?.ComponentId ?? state.ModuleId;
            await host.StopAsync(
                new WasmComponentSession(
                    state.ModuleId, state.PackageDigest, componentId,
                    state.RuntimeState.ProcessId, state.RuntimeState.ProcessStartTimeUtcTicks,
                    state.RuntimeState.LogPath),
                ct).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            return "The wasm-component host could not be stopped; no destructive state change was applied. " + ex.Message;
        }
    }

    /// <summary>
    /// Matches the configured marker without case. The IOException it throws falls inside the catch
    /// filters the uninstall code uses.
    /// </summary>
    private void InterruptIfRequested(string phase)
    {
        if (!string.IsNullOrWhiteSpace(_interruptAfterPhase) &&
            string.Equals(_interruptAfterPhase, phase, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"fault-injected interrupt after {phase}");
        }
    }

    /// <summary>
    /// Recognises the interrupt thrown above by its exact message prefix.
    /// </summary>
    private static bool IsFaultInjectedInterrupt(Exception ex)
        => ex.Message.StartsWith("fault-injected interrupt after ", StringComparison.Ordinal);

    /// <summary>
    /// Removes the directory recursively and ignores I/O and access errors.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort uninstall cleanup only.
        }
    }

    /// <summary>
    /// Removes the directory only when it is empty, and ignores I/O and access errors.
    /// </summary>
    private static void TryDeleteDirectoryIfEmpty(string path)
    {
        try
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path, recursive: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup only.
        }
    }

    /// <summary>
    /// Echoes the requested id and version, with an empty status and null paths, and uses the same
    /// text for the message and the only error.
    /// </summary>
    private static ModuleLifecycleResult NotFound(string moduleId, string? version)
    {
        return new ModuleLifecycleResult(
            moduleId,
            version ?? "",
            "",
            "Module install state was not found.",
            null,
            null,
            ["Module install state was not found."],
            null, null, null, null);
    }
}
