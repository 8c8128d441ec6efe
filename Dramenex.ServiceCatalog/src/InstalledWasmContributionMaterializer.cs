/*
 * Keeps LLM and storage provider registrations in step with the Wasm packages installed under a
 * modules root. RehydrateAsync scans every install-state file, groups the records by module, and
 * hands each activatable record to SynchronizeAsync; modules with none are removed.
 * SynchronizeAsync re-reads the on-disk active install, checks it with the hosted authority and
 * Verify, then ApplyVerifiedUnderLifecycleGateAsync registers bindings backed by a sidecar
 * supervisor that is shared per package digest. Two locks cooperate: _lifecycleGate serializes
 * whole operations across awaits, while _gate guards the dictionaries for short, await-free
 * sections. Removal, restart and disposal unregister from the broker, drop registry handles and
 * release supervisors that no package digest still uses.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using Dramenex.Contracts;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.ControlPlane;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Rehydrates durable installer activations into the single extension host after restart. Only a fully
/// verified active install can expose Wasm provider contributions.
/// </summary>
public sealed class InstalledWasmContributionMaterializer : IInstalledWasmContributionCoordinator, IAsyncDisposable
{
    /// <summary>
    /// Every install directory is expected to hold a state file with this exact name; discovery
    /// searches all subdirectories of the modules root for it.
    /// </summary>
    private const string InstallStateFileName = "module-install-state.json";

    /// <summary>
    /// Supplies the modules root, broker, sidecar registry, native-service hooks and issuers that
    /// are handed on to each binding and sidecar.
    /// </summary>
    private readonly InstalledWasmContributionOptions _options;
    /// <summary>
    /// Either registry may be null; the matching contribution kind is then skipped when applying
    /// and when retiring handles.
    /// </summary>
    private readonly IContributionRegistry<IDramenexLlmProvider>? _llm;
    private readonly IContributionRegistry<IDramenexStorageProvider>? _storage;
    /// <summary>
    /// Asked for a fresh allow/deny decision before a package is applied and before its sidecar is
    /// restarted.
    /// </summary>
    private readonly IHostedExtensionAuthorityClient _hostedAuthorityClient;
    /// <summary>
    /// Read and written under _gate; once set, every public entry point and every locked section
    /// throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Async gate that lets only one synchronize, remove, restart or dispose run at a time. It is
    /// not reentrant, so code that already holds it calls the UnderLifecycleGate helpers and never
    /// the public methods.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Monitor lock for _packages, _supervisors and _disposed. It is taken after _lifecycleGate and
    /// is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Module id to its current registrations, compared case-insensitively; the digest stored here
    /// decides which supervisors stay alive.
    /// </summary>
    private readonly Dictionary<string, PackageMaterialization> _packages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Package digest to the shared sidecar supervisor. Modules whose packages have the same digest
    /// reuse one lease, and each adds its module id to the lease's set.
    /// </summary>
    private readonly Dictionary<string, SupervisorLease> _supervisors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Failure messages in the form "moduleId: reason". Nothing in this class dequeues them, so
    /// they accumulate for the life of the instance.
    /// </summary>
    private readonly ConcurrentQueue<string> _errors = new();

    /// <summary>
    /// The registries are optional so a host can materialize only one contribution kind.
    /// ModulesRoot must be non-blank because every path check is anchored to it.
    /// </summary>
    public InstalledWasmContributionMaterializer(InstalledWasmContributionOptions options, IContributionRegistry<IDramenexLlmProvider>? llmProviders = null, IContributionRegistry<IDramenexStorageProvider>? storageProviders = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ModulesRoot);
        _hostedAuthorityClient = options.HostedAuthorityClient ?? new HostedExtensionAuthorityClient(null);
        _llm = llmProviders;
        _storage = storageProviders;
    }

    /// <summary>
    /// Returns a snapshot array, so callers never see later additions.
    /// </summary>
    public IReadOnlyList<string> Diagnostics => _errors.ToArray();
    public IReadOnlyList<string> MaterializedContributionIds
    {
        get
        {
            lock (_gate)
            {
                // Gathers LLM and storage contribution ids across all packages and removes
                // duplicates case-insensitively. For example, package A with LLM "chat" and
                // package B with storage "Chat" yield the single id "chat".
                return _packages.Values.SelectMany(package => package.Llm.Keys.Concat(package.Storage.Keys)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
        }
    }

    public int SupervisorCount
    {
        get
        {
            lock (_gate)
            {
                return _supervisors.Count;
            }
        }
    }

    /// <summary>
    /// Re-checks every module on every supervisor before restarting that supervisor's sidecar.
    /// Modules that are no longer active or that the hosted authority denies are removed first. An
    /// "ambiguous-active-install-state" exception from the disk scan stops the loop and escapes to
    /// the caller; the finally block still releases the gate.
    /// </summary>
    public async Task RestartSidecarsAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SupervisorLease[] supervisors;
            lock (_gate)
            {
                ThrowIfDisposed();
                // Copies the leases under the lock because removals inside the loop change
                // _supervisors.
                supervisors = _supervisors.Values.ToArray();
            }

            foreach (var supervisor in supervisors)
            {
                // Iterates over a copy of the lease's module set so the loop is unaffected by
                // changes to that set.
                foreach (var moduleId in supervisor.Packages.ToArray())
                {
                    var active = await FindCurrentActiveInstallAsync(moduleId, cancellationToken).ConfigureAwait(false);
                    if (active is not { } currentActive)
                    {
                        _errors.Enqueue($"{moduleId}: active-install-state-unavailable-before-sidecar-restart");
                        // Passes the supervisor digest as a fallback. If the module was never
                        // materialized here, the broker can still be told to unregister it under
                        // that digest.
                        await RemovePackageUnderLifecycleGateAsync(
                            moduleId,
                            supervisor.Digest,
                            "active-install-state-unavailable-before-sidecar-restart").ConfigureAwait(false);
                        continue;
                    }

                    // Uses the state read from disk just now, not anything cached, so a revocation
                    // made since activation takes effect before the restart.
                    var revalidation = await HostedExtensionAuthorityPolicy.CheckInstalledStateAsync(
                        _hostedAuthorityClient,
                        currentActive.State,
                        currentActive.Directory,
                        cancellationToken).ConfigureAwait(false);
                    if (!revalidation.Allowed)
                    {
                        _errors.Enqueue($"{moduleId}: {revalidation.Error ?? "hosted-authority-denied"}");
                        await RemovePackageUnderLifecycleGateAsync(
                            moduleId,
                            supervisor.Digest,
                            revalidation.Error ?? "hosted-authority-denied").ConfigureAwait(false);
                    }
                }

                bool stillRegistered;
                lock (_gate)
                {
                    // Checks by reference. A removal above may have released this very lease
                    // through CollectUnusedSupervisors, and a released sidecar must not be
                    // restarted.
                    stillRegistered = _supervisors.Values.Any(current => ReferenceEquals(current, supervisor));
                }
                if (stillRegistered)
                {
                    await supervisor.Supervisor.CrashAndRestartAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Does not take the lifecycle gate itself, because SynchronizeAsync and RemovePackageAsync
    /// each take it per module. A missing modules root means nothing is installed, so the method
    /// returns without touching existing registrations.
    /// </summary>
    public async Task RehydrateAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var modulesRoot = Path.GetFullPath(_options.ModulesRoot);
        if (!Directory.Exists(modulesRoot))
        {
            return;
        }

        var records = new List<(ModuleInstallState State, string Directory)>();
        foreach (var statePath in Directory.EnumerateFiles(modulesRoot, InstallStateFileName, SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Files that cannot be read or parsed come back as null and are skipped, so one
            // corrupt state file does not stop the scan.
            var state = await TryReadStateAsync(statePath, cancellationToken).ConfigureAwait(false);
            if (state is not null)
            {
                records.Add((state, Path.GetDirectoryName(statePath) ?? modulesRoot));
            }
        }

        // Groups records case-insensitively by module id. For example, "Acme.Chat" in two
        // directories, with only one activatable, gives one group whose single active record is
        // synchronized. A group with zero activatable records is removed outright.
        foreach (var grouped in records.GroupBy(static record => record.State.ModuleId, StringComparer.OrdinalIgnoreCase))
        {
            var active = grouped.Where(static record => IsCallable(record.State)).ToArray();
            if (active.Length == 0)
            {
                await RemovePackageAsync(grouped.Key, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // When a group has more than one activatable record, each SynchronizeAsync call finds
            // the ambiguity through FindCurrentActiveInstallAsync, and the module ends up removed.
            foreach (var record in active)
            {
                await SynchronizeAsync(record.State, record.Directory, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Treats the caller's state as a hint only and re-reads the active install from disk; what
    /// gets applied is always the on-disk state. The exception types listed in the inner catch are
    /// logged and turn into removal of the module, so a bad package never stays registered.
    /// ObjectDisposedException and cancellation are not among them and propagate.
    /// </summary>
    public async Task SynchronizeAsync(ModuleInstallState state, string installDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because DisposeAsync may have run while this call was
            // queued on the gate.
            ThrowIfDisposed();
            try
            {
                var normalizedInstallDirectory = Path.GetFullPath(installDirectory);
                // A caller-supplied directory outside the root, or one that looks like staging or
                // source, must pass full verification first; a failure throws into the catch below
                // and removes the module.
                if (!IsContainedPath(Path.GetFullPath(_options.ModulesRoot), normalizedInstallDirectory)
                    || LooksLikeUnverifiedSource(normalizedInstallDirectory))
                {
                    Verify(state, installDirectory);
                }

                var active = await FindCurrentActiveInstallAsync(state.ModuleId, cancellationToken).ConfigureAwait(false);
                if (active is null)
                {
                    await RemovePackageUnderLifecycleGateAsync(state.ModuleId).ConfigureAwait(false);
                    return;
                }

                // A caller pointing at a different directory than the one on disk is reported as
                // stale and ignored. The existing registration stays as it is.
                if (!string.Equals(Path.GetFullPath(active.Value.Directory), normalizedInstallDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    _errors.Enqueue($"{state.ModuleId}: stale-install-state-location");
                    return;
                }

                var activeState = active.Value.State;
                // A digest or status mismatch is only recorded; the process continues with the
                // on-disk state, which takes precedence.
                if (!string.Equals(state.PackageDigest, activeState.PackageDigest, StringComparison.Ordinal)
                    || !string.Equals(state.ActiveDigest, activeState.ActiveDigest, StringComparison.Ordinal)
                    || !string.Equals(state.Status, activeState.Status, StringComparison.OrdinalIgnoreCase))
                {
                    _errors.Enqueue($"{state.ModuleId}: stale-install-state-digest-snapshot");
                }

                // When the caller's component snapshot differs from disk, the caller's state is
                // verified only for diagnostics; its failures are logged and do not block applying
                // the on-disk state.
                if (!SameComponentSnapshot(state, activeState))
                {
                    try
                    {
                        Verify(state, normalizedInstallDirectory);
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException or FormatException or IOException or UnauthorizedAccessException)
                    {
                        _errors.Enqueue($"{state.ModuleId}: {exception.Message}");
                    }
                }

                var hostedDecision = await HostedExtensionAuthorityPolicy.CheckInstalledStateAsync(
                    _hostedAuthorityClient,
                    activeState,
                    active.Value.Directory,
                    cancellationToken).ConfigureAwait(false);
                if (!hostedDecision.Allowed)
                {
                    // Thrown so the catch below logs the reason and removes the module.
                    throw new InvalidOperationException(hostedDecision.Error ?? "hosted-authority-denied");
                }

                // A null result means the package has no provider component or no contributions.
                // It is then removed instead of applied.
                var verified = Verify(activeState, active.Value.Directory);
                if (verified is null)
                {
                    await RemovePackageUnderLifecycleGateAsync(state.ModuleId).ConfigureAwait(false);
                    return;
                }

                await ApplyVerifiedUnderLifecycleGateAsync(verified, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is InvalidOperationException or FileNotFoundException or FormatException or IOException or UnauthorizedAccessException)
            {
                _errors.Enqueue($"{state.ModuleId}: {exception.Message}");
                await RemovePackageUnderLifecycleGateAsync(state.ModuleId).ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Public entry point for removal; it takes the lifecycle gate and then delegates. Cancellation
    /// is honored only before and during the wait, never once removal has begun.
    /// </summary>
    public async Task RemovePackageAsync(string moduleId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        cancellationToken.ThrowIfCancellationRequested();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RemovePackageUnderLifecycleGateAsync(moduleId).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Removes one module's registrations. The caller must already hold _lifecycleGate. Without a
    /// materialization, the broker is unregistered only when fallbackAuthorityDigest parses; a null
    /// or malformed fallback leaves the broker untouched. Supervisors left without any live package
    /// digest are released at the end.
    /// </summary>
    private async Task RemovePackageUnderLifecycleGateAsync(
        string moduleId,
        string? fallbackAuthorityDigest = null,
        string authorityRevocationReason = "installed-package-materialization-removed")
    {
        PackageMaterialization? previous;
        lock (_gate)
        {
            ThrowIfDisposed();
            _packages.TryGetValue(moduleId, out previous);
            // Starts the native-service lifecycle transition under the lock, in the same step as
            // reading the package, so the two stay paired.
            _options.NativeServiceHandles?.BeginConsumerLifecycleTransition(moduleId);
        }

        await RetireNativeDependenciesAsync(moduleId).ConfigureAwait(false);
        if (previous is not null)
        {
            _options.Broker.Unregister(previous.ModuleId, previous.Digest, authorityRevocationReason);
            RetireHandles(previous);
            if (_options.Broker is ExtensionCapabilityBroker broker)
            {
                // Secret revocation runs only when the broker is the concrete
                // ExtensionCapabilityBroker, because only that type exposes Secrets here.
                broker.Secrets.RevokeMatching(packageId: previous.ModuleId);
            }
        }
        else if (PackageDigest.TryParse(fallbackAuthorityDigest, out var authorityDigest))
        {
            _options.Broker.Unregister(moduleId, authorityDigest.Value, authorityRevocationReason);
        }

        List<SupervisorLease> unused;
        lock (_gate)
        {
            // The module leaves _packages before the unused-supervisor sweep, so its digest no
            // longer keeps a supervisor alive.
            _packages.Remove(moduleId);
            unused = CollectUnusedSupervisors();
        }

        await DisposeSupervisorsAsync(unused).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false instead of throwing, logging only the exception type name. With no lifecycle
    /// hook configured, it returns true. It always passes CancellationToken.None so that
    /// retirement, once started, is not abandoned partway.
    /// </summary>
    private async Task<bool> RetireNativeDependenciesAsync(string moduleId)
    {
        if (_options.NativeDependencyLifecycle is null)
        {
            return true;
        }

        try
        {
            await _options.NativeDependencyLifecycle.RetireConsumerAsync(moduleId, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            _errors.Enqueue($"{moduleId}: native-service-retirement-failed:{exception.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Scans every state file for activatable records of this module, matched case-insensitively.
    /// It returns null when there are none or the root is missing. A second match throws
    /// "ambiguous-active-install-state", so exactly one activatable install per module is the rule.
    /// </summary>
    private async Task<(ModuleInstallState State, string Directory)?> FindCurrentActiveInstallAsync(string moduleId, CancellationToken cancellationToken)
    {
        var modulesRoot = Path.GetFullPath(_options.ModulesRoot);
        if (!Directory.Exists(modulesRoot))
        {
            return null;
        }

        (ModuleInstallState State, string Directory)? active = null;
        foreach (var statePath in Directory.EnumerateFiles(modulesRoot, InstallStateFileName, SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var state = await TryReadStateAsync(statePath, cancellationToken).ConfigureAwait(false);
            if (state is null
                || !string.Equals(state.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase)
                || !IsCallable(state))
            {
                continue;
            }

            if (active is not null)
            {
                throw new InvalidOperationException("ambiguous-active-install-state");
            }

            // Falls back to the root if the state path has no parent, which keeps the tuple's
            // directory non-null.
            active = (state, Path.GetDirectoryName(statePath) ?? modulesRoot);
        }
        return active;
    }

    /// <summary>
    /// Waits for the gate without a cancellation token so that disposal cannot be skipped. A second
    /// call sees _disposed and returns; the finally block still releases the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        List<SupervisorLease> all;
        PackageMaterialization[] packages;
        try
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // Set before any await, so operations queued behind this one throw
                // ObjectDisposedException as soon as they enter.
                _disposed = true;
                all = _supervisors.Values.ToList();
                _supervisors.Clear();
                packages = _packages.Values.ToArray();
                foreach (var package in packages)
                {
                    // Transitions begin while still under the lock, before the dictionaries are
                    // cleared, matching the order used in single-package removal.
                    _options.NativeServiceHandles?.BeginConsumerLifecycleTransition(package.ModuleId);
                }
                _packages.Clear();
            }

            foreach (var package in packages)
            {
                await RetireNativeDependenciesAsync(package.ModuleId).ConfigureAwait(false);
                RetireHandles(package);
            }

            await DisposeSupervisorsAsync(all).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Throws for any hard failure, such as a reserved namespace, a path outside the root, a
    /// staging or source path, or package and active digests that do not parse or differ. It
    /// returns null when the package verifies but exposes no provider contributions. The runner
    /// check runs only after the authority check finds something to host.
    /// </summary>
    private VerifiedPackage? Verify(ModuleInstallState state, string installDirectory)
    {
        if (ReservedPackageNamespaces.IsReserved(state.ModuleId))
        {
            throw new InvalidOperationException("reserved-package-namespace");
        }

        var modulesRoot = Path.GetFullPath(_options.ModulesRoot);
        var actualDirectory = Path.GetFullPath(installDirectory);
        // Both paths are fully resolved first, so segments such as ".." cannot escape the root
        // through the prefix comparison.
        if (!IsContainedPath(modulesRoot, actualDirectory))
        {
            throw new InvalidOperationException("refusing-mutable-source-path");
        }
        if (LooksLikeUnverifiedSource(actualDirectory))
        {
            throw new InvalidOperationException("refusing-mutable-source-path");
        }
        // Both digests must parse and be equal, which confirms that the activated package is the
        // one that was installed.
        if (!PackageDigest.TryParse(state.PackageDigest, out var packageDigest)
            || !PackageDigest.TryParse(state.ActiveDigest, out var activeDigest)
            || !packageDigest.Equals(activeDigest))
        {
            throw new InvalidOperationException("activation-digest-mismatch");
        }

        var authority = InstalledPackageAuthority.Verify(state, actualDirectory);
        if (authority.Provider is null || (authority.Llm.Count == 0 && authority.Storage.Count == 0))
        {
            return null;
        }

        VerifyRunner();
        var provider = authority.Provider;
        var capabilities = InstalledPackageBundles.Build(authority);
        return new VerifiedPackage(state, actualDirectory, packageDigest.Value, provider.World, provider.AbsolutePath, provider.Digest, authority.Llm, authority.Storage, capabilities);
    }

    /// <summary>
    /// Caller holds _lifecycleGate. A native lifecycle transition begins only when the module is
    /// new or its digest changed; a same-digest reapply skips retirement and keeps existing native
    /// consumers. If retirement fails, the module is removed instead of applied. Registrations are
    /// upserted before the swap in _packages, and superseded supervisors are released last.
    /// </summary>
    private async Task ApplyVerifiedUnderLifecycleGateAsync(VerifiedPackage verified, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        long? lifecycleRevision = null;
        PackageMaterialization? previous;
        var beganLifecycleTransition = false;
        lock (_gate)
        {
            ThrowIfDisposed();
            _packages.TryGetValue(verified.State.ModuleId, out previous);
            if (previous is null || !string.Equals(previous.Digest, verified.PackageDigest, StringComparison.Ordinal))
            {
                lifecycleRevision = _options.NativeServiceHandles?.BeginConsumerLifecycleTransition(verified.State.ModuleId);
                // Set even when NativeServiceHandles is null, so native dependency retirement
                // still runs through the separate lifecycle hook; the revision then stays null and
                // completion is skipped.
                beganLifecycleTransition = true;
            }
        }

        if (beganLifecycleTransition && !await RetireNativeDependenciesAsync(verified.State.ModuleId).ConfigureAwait(false))
        {
            await RemovePackageUnderLifecycleGateAsync(verified.State.ModuleId).ConfigureAwait(false);
            return;
        }

        var supervisor = AcquireSupervisor(verified);
        var next = new PackageMaterialization(verified.State.ModuleId, verified.PackageDigest);
        // A contribution kind is registered only if its registry exists and the provider's world
        // matches. Otherwise next stays empty for that kind, and RetireMissing drops any earlier
        // handles of it.
        if (_llm is not null && IsLlmWorld(verified.World))
        {
            foreach (var contribution in verified.Llm)
            {
                next.Llm[contribution.Id] = UpsertLlm(previous, supervisor, verified, contribution);
            }
        }
        if (_storage is not null && IsStorageWorld(verified.World))
        {
            foreach (var contribution in verified.Storage)
            {
                next.Storage[contribution.Id] = UpsertStorage(previous, supervisor, verified, contribution);
            }
        }

        if (previous is not null)
        {
            RetireMissing(previous, next);
        }

        List<SupervisorLease> unused;
        lock (_gate)
        {
            _packages[verified.State.ModuleId] = next;
            unused = CollectUnusedSupervisors();
        }
        // The broker is activated only after the new materialization is stored, so a failure
        // earlier leaves the broker as it was.
        ModulePackageLifecycle.ActivateOnBroker(_options.Broker, verified.State);
        // Completion compares the revision captured at the start. If another transition began for
        // this module in the meantime, the call reports failure and this method throws.
        if (lifecycleRevision is { } capturedLifecycleRevision
            && !_options.NativeServiceHandles!.CompleteConsumerLifecycleTransition(
                verified.State.ModuleId,
                capturedLifecycleRevision))
        {
            throw new InvalidOperationException("consumer-lifecycle-transition-stale");
        }
        await DisposeSupervisorsAsync(unused).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the registration when the previous materialization already held this contribution
    /// id, and registers a new one otherwise, so an id is never registered twice. Missing
    /// account-status data becomes empty arrays instead of nulls.
    /// </summary>
    private RegistrationHandle UpsertLlm(PackageMaterialization? previous, ExtensionHostSupervisor supervisor, VerifiedPackage verified, LlmProviderContribution contribution)
    {
        var binding = new WasmLlmBinding
        {
            Supervisor = supervisor,
            ContributionId = contribution.Id,
            ImplementationId = contribution.ImplementationId,
            PackageId = verified.State.ModuleId,
            PackageVersion = verified.State.Version,
            Digest = verified.PackageDigest,
            ComponentPath = verified.WasmPath,
            AccountStatusInterfaceVersion = contribution.AccountStatus?.InterfaceVersion,
            AccountStatusRequiredCapabilities = contribution.AccountStatus?.RequiredCapabilities ?? Array.Empty<string>(),
            AccountStatusCredentialBindings = contribution.AccountStatus?.CredentialBindings ?? Array.Empty<string>(),
            Bundle = verified.Capabilities.Declared,
            InstallAccepted = verified.Capabilities.InstallAccepted,
            Capabilities = _options.Capabilities,
            Entitlement = _options.Entitlement,
            ProviderInvocationContextIssuer = _options.ProviderInvocationContextIssuer,
            NativeServiceHandleIssuer = _options.NativeServiceHandleIssuer
        };
        return previous is not null && previous.Llm.ContainsKey(contribution.Id)
            ? binding.Replace(_llm!)
            : binding.Register(_llm!);
    }

    /// <summary>
    /// Same replace-or-register rule as UpsertLlm; storage bindings carry no account-status data
    /// and no native service handle issuer.
    /// </summary>
    private RegistrationHandle UpsertStorage(PackageMaterialization? previous, ExtensionHostSupervisor supervisor, VerifiedPackage verified, StorageProviderContribution contribution)
    {
        var binding = new WasmStorageBinding
        {
            Supervisor = supervisor,
            ContributionId = contribution.Id,
            ImplementationId = contribution.ImplementationId,
            PackageId = verified.State.ModuleId,
            PackageVersion = verified.State.Version,
            Digest = verified.PackageDigest,
            ComponentPath = verified.WasmPath,
            Bundle = verified.Capabilities.Declared,
            InstallAccepted = verified.Capabilities.InstallAccepted,
            Capabilities = _options.Capabilities,
            Entitlement = _options.Entitlement,
            ProviderInvocationContextIssuer = _options.ProviderInvocationContextIssuer
        };
        return previous is not null && previous.Storage.ContainsKey(contribution.Id)
            ? binding.Replace(_storage!)
            : binding.Register(_storage!);
    }

    /// <summary>
    /// Reuses the lease for this digest when its component path matches, case-insensitively, and
    /// adds the module to the lease. A lease with the same digest but another path is dropped and
    /// released synchronously before a new one is acquired. The sidecar options factory runs inside
    /// the registry, so it reads only values captured here.
    /// </summary>
    private ExtensionHostSupervisor AcquireSupervisor(VerifiedPackage verified)
    {
        var digest = verified.PackageDigest;
        SupervisorLease? replacedStale = null;
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_supervisors.TryGetValue(digest, out var existing))
            {
                if (string.Equals(existing.ComponentPath, verified.WasmPath, StringComparison.OrdinalIgnoreCase))
                {
                    existing.Packages.Add(verified.State.ModuleId);
                    return existing.Supervisor;
                }

                _supervisors.Remove(digest);
                replacedStale = existing;
            }
        }
        if (replacedStale is not null)
        {
            // Released outside _gate because the release is asynchronous; the call blocks until it
            // finishes.
            replacedStale.Release(_options.Sidecars).GetAwaiter().GetResult();
        }

        var host = ResolveHostExecutable();
        var livePackageRoot = Path.GetFullPath(_options.ModulesRoot);
        var cacheDirectory = InstalledPackageSidecar.CacheDirectoryFor(verified.State, livePackageRoot, digest);
        var shared = _options.Sidecars.Acquire(
            digest,
            "materializer",
            verified.WasmPath,
            verified.ArtifactDigest,
            () =>
            {
                var moduleId = verified.State.ModuleId;
                var version = verified.State.Version;
                var packageDigest = digest;
                var componentPath = verified.WasmPath;
                var artifactDigest = verified.ArtifactDigest;
                var hostExecutable = host;
                var broker = _options.Broker;
                var sidecarCacheDirectory = cacheDirectory;
                var dispatcher = _options.NativeServiceDispatcher;
                // The start authorization is built from the install directory and state, together
                // with the hosted authority client, so the sidecar process can re-check its right
                // to start.
                var authorize = InstalledPackageSidecar.CreateCurrentProcessStartAuthorization(
                    _options.ModulesRoot,
                    verified.InstallDirectory,
                    verified.State,
                    _hostedAuthorityClient);
                return InstalledPackageSidecar.OptionsFor(moduleId, version, packageDigest, componentPath, artifactDigest, hostExecutable, broker, sidecarCacheDirectory, nativeServiceDispatcher: dispatcher, startAuthorization: authorize);
            });
        lock (_gate)
        {
            ThrowIfDisposed();
            // The new lease starts with only this module; later packages with the same digest and
            // path join it through the reuse branch above.
            _supervisors[digest] = new SupervisorLease(shared, digest, verified.WasmPath, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { verified.State.ModuleId });
        }
        return shared;
    }

    /// <summary>
    /// Must be called under _gate. It removes supervisors whose digest no package uses. For
    /// example, with packages A and B on digest d1 and C on d2, the supervisors for d1 and d2 stay
    /// and one for d3 is returned for release.
    /// </summary>
    private List<SupervisorLease> CollectUnusedSupervisors()
    {
        var live = new HashSet<string>(_packages.Values.Select(package => package.Digest), StringComparer.OrdinalIgnoreCase);
        var unused = new List<SupervisorLease>();
        // Enumerates a copy, since entries are removed from the dictionary inside the loop.
        foreach (var pair in _supervisors.ToArray())
        {
            if (!live.Contains(pair.Key))
            {
                _supervisors.Remove(pair.Key);
                unused.Add(pair.Value);
            }
        }
        return unused;
    }

    /// <summary>
    /// Removes every handle a package holds from the registries that exist; the TryRemove results
    /// are not checked.
    /// </summary>
    private void RetireHandles(PackageMaterialization package)
    {
        if (_llm is not null)
        {
            foreach (var handle in package.Llm.Values)
            {
                _llm.TryRemove(handle);
            }
        }
        if (_storage is not null)
        {
            foreach (var handle in package.Storage.Values)
            {
                _storage.TryRemove(handle);
            }
        }
    }

    /// <summary>
    /// Removes only the ids present in previous but absent from next; ids kept in next were
    /// replaced in place by the upserts.
    /// </summary>
    private void RetireMissing(PackageMaterialization previous, PackageMaterialization next)
    {
        if (_llm is not null)
        {
            foreach (var pair in previous.Llm)
            {
                if (!next.Llm.ContainsKey(pair.Key))
                {
                    _llm.TryRemove(pair.Value);
                }
            }
        }
        if (_storage is not null)
        {
            foreach (var pair in previous.Storage)
            {
                if (!next.Storage.ContainsKey(pair.Key))
                {
                    _storage.TryRemove(pair.Value);
                }
            }
        }
    }

    /// <summary>
    /// An explicitly configured host path takes precedence; blank or whitespace falls back to
    /// locating the runner from the process layout.
    /// </summary>
    private string ResolveHostExecutable()
        => string.IsNullOrWhiteSpace(_options.HostExecutable)
            ? RunnerArtifactResolver.ResolveFromProcessLayout()
            : _options.HostExecutable;

    /// <summary>
    /// Requires the runner file and its manifest to exist, the manifest identity to verify, and the
    /// current runtime identifier to be approved; each failure throws and fails verification of the
    /// package.
    /// </summary>
    private void VerifyRunner()
    {
        var path = ResolveHostExecutable();
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("runner-missing", path);
        }

        var manifestPath = RunnerArtifactResolver.FindManifestPath(path)
            ?? throw new FileNotFoundException("runner-manifest-missing", path);
        RunnerArtifactResolver.VerifyManifestIdentity(RunnerArtifactResolver.ReadManifest(manifestPath));
        RunnerArtifactResolver.EnsureApprovedRid(RunnerArtifactResolver.CurrentRid);
    }

    private static bool IsCallable(ModuleInstallState state)
        => InstalledPackageAuthority.IsActivatable(state);

    /// <summary>
    /// Compares the two component lists by their JSON text, ordinally, so even a change in element
    /// order counts as a different snapshot.
    /// </summary>
    private static bool SameComponentSnapshot(ModuleInstallState left, ModuleInstallState right)
        => string.Equals(
            JsonSerializer.Serialize(left.Components, ControlPlaneJson.Options),
            JsonSerializer.Serialize(right.Components, ControlPlaneJson.Options),
            StringComparison.Ordinal);

    private static bool IsLlmWorld(string world) => InstalledPackageAuthority.IsLlmWorld(world);

    private static bool IsStorageWorld(string world) => InstalledPackageAuthority.IsStorageWorld(world);

    /// <summary>
    /// Flags paths by segment text after converting backslashes. For example, "C:\mods\staging\x"
    /// becomes "C:/mods/staging/x", which contains "/staging/" and is refused.
    /// </summary>
    private static bool LooksLikeUnverifiedSource(string path)
    {
        var normalized = path.Replace('\\', '/');
        return normalized.Contains("/staging/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/source/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/catalog/staging", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appends a separator before the prefix test so that a sibling directory does not pass. With
    /// root "/data/modules", "/data/modules-old/x" is rejected while "/data/modules/a" and the root
    /// itself are accepted.
    /// </summary>
    private static bool IsContainedPath(string root, string candidate)
    {
        var comparableRoot = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(comparableRoot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for I/O, access and JSON failures so that callers skip the file. A file whose
    /// JSON is the literal null also deserializes to null.
    /// </summary>
    private static async Task<ModuleInstallState?> TryReadStateAsync(string statePath, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = ModuleInstallStateFile.OpenRead(statePath);
            return await JsonSerializer.DeserializeAsync<ModuleInstallState>(stream, ControlPlaneJson.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Releases each lease's hold on its sidecar under the "materializer" owner name, keyed by
    /// digest, in one batch.
    /// </summary>
    private Task DisposeSupervisorsAsync(IReadOnlyList<SupervisorLease> supervisors)
        => _options.Sidecars.ReleaseAllAsync(supervisors.Select(lease => (lease.Digest, "materializer")));

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(InstalledWasmContributionMaterializer));
        }
    }

    /// <summary>
    /// One module's live registrations: the package digest they were built from and the registry
    /// handle for each contribution id, compared case-insensitively.
    /// </summary>
    private sealed class PackageMaterialization(string moduleId, string digest)
    {
        public string ModuleId { get; } = moduleId;
        public string Digest { get; } = digest;
        public Dictionary<string, RegistrationHandle> Llm { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, RegistrationHandle> Storage { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A shared sidecar supervisor for one package digest, with the component path it was started
    /// from and the ids of the modules using it.
    /// </summary>
    private sealed class SupervisorLease(ExtensionHostSupervisor supervisor, string digest, string componentPath, HashSet<string> packages)
    {
        public ExtensionHostSupervisor Supervisor { get; } = supervisor;
        public string Digest { get; } = digest;
        public string ComponentPath { get; } = componentPath;
        public HashSet<string> Packages { get; } = packages;

        public Task<bool> Release(ExtensionSidecarRegistry sidecars)
            => sidecars.ReleaseAsync(Digest, "materializer");
    }

    /// <summary>
    /// Result of a successful Verify: the resolved install directory, the package digest, the
    /// provider's world, its Wasm path and artifact digest, the contributions, and the built
    /// capability bundles.
    /// </summary>
    private sealed record VerifiedPackage(ModuleInstallState State, string InstallDirectory, string PackageDigest, string World, string WasmPath, string ArtifactDigest, IReadOnlyList<LlmProviderContribution> Llm, IReadOnlyList<StorageProviderContribution> Storage, InstalledPackageCapabilities Capabilities);
}
