/*
 * Builds a cached directory of Git providers keyed by provider id, merging providers supplied
 * natively with providers declared by packages installed under the home directory's modules
 * folder. Each public query takes one lock and reads a snapshot that is rebuilt once five seconds
 * have passed, or at once when FindProvider asks for current authority. A scan checks the native
 * providers first, then walks every module-install-state.json, declining apm-sourced, inactive,
 * digest-mismatched or ungranted packages and resolving each declared provider either to a native
 * implementation or to one made by the injected factory. Each refusal becomes a diagnostic, and an
 * installed id declared by several packages is dropped as ambiguous.
 */
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Core-owned, cached directory over contribution-hosted and native Git providers.
/// APM-declared providers fail closed because their packages cannot supply a Dramenex signature.
/// </summary>
internal sealed class InstalledGitProviderRegistry
{
    /// <summary>
    /// Web defaults plus omitting nulls; used both to read install state files and to serialize
    /// descriptor parts so structured fields can be compared as JSON text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Compared against Environment.TickCount64, a monotonic millisecond counter, so changes to the
    /// wall clock do not stretch or shorten the cache lifetime.
    /// </summary>
    private const long CacheTtlMs = 5000;
    private readonly string _modulesRoot;
    private readonly IReadOnlyList<IDramenexGitProvider> _nativeProviders;
    /// <summary>
    /// Builds providers for component-backed descriptors; when it is null, each such descriptor
    /// yields a wasm_invoker_unavailable diagnostic instead.
    /// </summary>
    private readonly Func<GitProviderDescriptor, IDramenexGitProvider?>? _installedProviderFactory;
    /// <summary>
    /// Guards _cached and _cacheBuiltAtMs; every public reader scans while holding it, so two scans
    /// never run at once.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Null until the first query, which forces a scan whatever the timestamp holds.
    /// </summary>
    private RegistrySnapshot? _cached;
    private long _cacheBuiltAtMs;

    public InstalledGitProviderRegistry(
        string homeDir,
        IEnumerable<IDramenexGitProvider>? nativeProviders = null,
        Func<GitProviderDescriptor, IDramenexGitProvider?>? installedProviderFactory = null
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        // Packages are discovered below homeDir/modules; if that folder is absent, only native
        // providers are registered.
        _modulesRoot = Path.Combine(homeDir, "modules");
        // A null sequence counts as no native providers; ToArray enumerates the input once and
        // keeps that fixed list for every later scan.
        _nativeProviders = (nativeProviders ?? []).ToArray();
        _installedProviderFactory = installedProviderFactory;
    }

    public IReadOnlyList<GitProviderDescriptor> ListProviders()
    {
        lock (_cacheLock)
        {
            // Labels tie case-insensitively, so the ordinal id order keeps the result stable, for
            // example two "GitHub" labels ordered by their ids.
            return Snapshot()
                .Providers.Values.Select(provider => provider.Descriptor)
                .OrderBy(provider => provider.Label, StringComparer.OrdinalIgnoreCase)
                .ThenBy(provider => provider.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public IDramenexGitProvider? FindProvider(string providerId, bool requireCurrentAuthority = false)
    {
        // A blank id returns null without reading or refreshing the cache.
        if (string.IsNullOrWhiteSpace(providerId))
            return null;

        lock (_cacheLock)
        {
            // Token flows pass this force bit so revoke/disable cannot be hidden by the
            // five-second discovery snapshot cache.
            RegistrySnapshot snapshot = requireCurrentAuthority ? RefreshSnapshot() : Snapshot();
            // The snapshot dictionary uses ordinal comparison, so "Ext/A" and "ext/a" are
            // different providers.
            return snapshot.Providers.TryGetValue(providerId, out IDramenexGitProvider? provider)
                ? provider
                : null;
        }
    }

    public IReadOnlyList<GitProviderRegistryDiagnostic> ListDiagnostics()
    {
        // The returned list is already sorted by the scan.
        lock (_cacheLock)
            return Snapshot().Diagnostics;
    }

    private RegistrySnapshot Snapshot()
    {
        // Example: a snapshot stamped at tick 10000 is reused for a query at 14999 (difference
        // 4999) and rescanned at 15000.
        if (_cached is not null && Environment.TickCount64 - _cacheBuiltAtMs < CacheTtlMs)
            return _cached;
        return RefreshSnapshot();
    }

    private RegistrySnapshot RefreshSnapshot()
    {
        // Callers must hold _cacheLock; if the scan throws, the old snapshot and stamp stay as
        // they were. The stamp is taken after the scan ends, so the lifetime counts from then.
        _cached = ScanProviders();
        _cacheBuiltAtMs = Environment.TickCount64;
        return _cached;
    }

    private RegistrySnapshot ScanProviders()
    {
        var diagnostics = new List<GitProviderRegistryDiagnostic>();
        // Native providers are settled first so each installed declaration can be checked against
        // them.
        Dictionary<string, IDramenexGitProvider> nativeById = UniqueNativeProviders(diagnostics);
        // Built only from the uniquely identified native providers, mapping implementation id to
        // provider.
        Dictionary<string, IDramenexGitProvider> nativeByImplementation = UniqueByImplementation(
            nativeById.Values,
            diagnostics
        );
        // Candidates are collected per id instead of first-wins, so ids declared by several
        // packages are detected after the loop.
        Dictionary<string, List<IDramenexGitProvider>> installedById = new(StringComparer.Ordinal);
        if (Directory.Exists(_modulesRoot))
        {
            // Paths arrive sorted, so packages are visited in a fixed order.
            foreach (string statePath in EnumerateInstallStatePaths())
            {
                ModuleInstallState? state = TryReadState(statePath);
                // Unreadable or malformed state files and states without a module id are skipped
                // with no diagnostic.
                if (state is null || string.IsNullOrWhiteSpace(state.ModuleId))
                    continue;
                // apm packages never contribute providers; a diagnostic is added only if they
                // asked for the register permission or capability, otherwise they are skipped
                // silently.
                if (string.Equals(state.SourceKind, "apm", StringComparison.OrdinalIgnoreCase))
                {
                    if (
                        state.Permissions.Contains(
                            "capability.dramenex.gitProviders.register",
                            StringComparer.OrdinalIgnoreCase
                        )
                        || state.Capabilities.Contains(
                            "capability.dramenex.gitProviders.register",
                            StringComparer.OrdinalIgnoreCase
                        )
                    )
                    {
                        diagnostics.Add(new("unsigned_apm_provider_refused", null, state.ModuleId));
                    }
                    continue;
                }
                // The package must be activatable, its active digest must equal its package
                // digest, and its manifest origin must be shipped-v2; anything else is skipped
                // silently.
                if (
                    !InstalledPackageAuthority.IsActivatable(state)
                    || !string.Equals(
                        state.ActiveDigest,
                        state.PackageDigest,
                        StringComparison.Ordinal
                    )
                    || !string.Equals(
                        state.ManifestOrigin,
                        "shipped-v2",
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    continue;
                // The package root is the folder holding the state file.
                string? packageRoot = Path.GetDirectoryName(statePath);
                if (string.IsNullOrWhiteSpace(packageRoot))
                    continue;
                VerifiedPackageAuthority package;
                // The listed exception types become package_authority_refused; any other exception
                // leaves the scan and reaches the caller of the public method.
                try
                {
                    package = InstalledPackageAuthority.Verify(state, packageRoot);
                }
                catch (
                    Exception ex
                ) when (ex is InvalidOperationException or FileNotFoundException or IOException or UnauthorizedAccessException or JsonException or FormatException or ArgumentException)
                {
                    diagnostics.Add(new("package_authority_refused", null, state.ModuleId));
                    continue;
                }
                // Packages that declare no providers are not checked for the grant.
                if (package.GitProviders.Count == 0)
                    continue;
                // The grant is checked against the install-accepted set built from the verified
                // package, not against the permissions listed in the state file.
                IReadOnlySet<string> activeGrants = InstalledPackageBundles
                    .Build(package)
                    .InstallAccepted;
                if (
                    !activeGrants.Contains(
                        "capability.dramenex.gitProviders.register"
                    )
                )
                {
                    diagnostics.Add(new("git_provider_registration_grant_missing", null, state.ModuleId));
                    continue;
                }
                foreach (GitProviderDescriptor descriptor in package.GitProviders)
                {
                    if (descriptor.Component is not null)
                    {
                        // More than one state entry with the same component id makes
                        // SingleOrDefault throw, and that is not caught here.
                        BoundComponent? binding = package.ComponentFor(descriptor.Component);
                        ModuleComponentInstallState? component = package.State.Components.SingleOrDefault(item => string.Equals(item.ComponentId, descriptor.Component, StringComparison.Ordinal));
                        // A component descriptor needs a binding, a matching enabled component
                        // with local placement, and a binding to the contribution world; failing
                        // any one reports the descriptor and moves on.
                        if (binding is null || component is null || !component.Enabled || !InstalledContributionInvoker.IsLocalPlacement(component) || !string.Equals(binding.World, "dramenex:contribution/contribution@1.0.0", StringComparison.Ordinal))
                        {
                            diagnostics.Add(
                                new(
                                    "provider_component_unavailable",
                                    descriptor.Id,
                                    state.ModuleId
                                )
                            );
                            continue;
                        }
                    }

                    // A declaration with no component that matches the native contract exactly is
                    // skipped without a diagnostic.
                    if (nativeById.TryGetValue(descriptor.Id, out IDramenexGitProvider? native))
                    {
                        // Native identity wins; a conflicting declaration is only reported.
                        if (
                            descriptor.Component is not null
                            || !SameProviderContract(native.Descriptor, descriptor)
                        )
                            diagnostics.Add(
                                new(
                                    "provider_id_reserved_by_native",
                                    descriptor.Id,
                                    state.ModuleId
                                )
                            );
                        continue;
                    }

                    IDramenexGitProvider? provider;
                    // Without a component, the descriptor reuses a native provider chosen by
                    // implementation id, and the native descriptor must match it on every compared
                    // field.
                    if (descriptor.Component is null)
                    {
                        if (
                            !nativeByImplementation.TryGetValue(
                                descriptor.ImplementationId,
                                out provider
                            ) || !SameProviderContract(provider.Descriptor, descriptor)
                        )
                        {
                            diagnostics.Add(new("native_implementation_unavailable", descriptor.Id, state.ModuleId));
                            continue;
                        }
                    }
                    else
                    {
                        // A null world is accepted here; only an explicit different world is
                        // refused.
                        if (
                            descriptor.World
                            is not null
                                and not "dramenex:contribution/contribution@1.0.0"
                        )
                        {
                            diagnostics.Add(
                                new(
                                    "provider_world_mismatch",
                                    descriptor.Id,
                                    state.ModuleId
                                )
                            );
                            continue;
                        }
                        if (_installedProviderFactory is null)
                        {
                            diagnostics.Add(
                                new(
                                    "wasm_invoker_unavailable",
                                    descriptor.Id,
                                    state.ModuleId
                                )
                            );
                            continue;
                        }
                        try
                        {
                            // A GitProviderException carries its own code into the diagnostic; any
                            // other exception is treated like a null result and reported as
                            // wasm_provider_unavailable.
                            provider = _installedProviderFactory(descriptor);
                        }
                        catch (GitProviderException ex)
                        {
                            diagnostics.Add(new(ex.Code, descriptor.Id, state.ModuleId));
                            continue;
                        }
                        catch
                        {
                            provider = null;
                        }
                        if (provider is null)
                        {
                            diagnostics.Add(new("wasm_provider_unavailable", descriptor.Id, state.ModuleId));
                            continue;
                        }
                        // The factory's projected descriptor is checked with the looser installed
                        // comparison against what the package declared.
                        if (!SameInstalledProviderContract(provider.Descriptor, descriptor))
                        {
                            diagnostics.Add(new("wasm_provider_identity_mismatch", descriptor.Id, state.ModuleId));
                            continue;
                        }
                    }
                    // The bucket is created on first sight of an id and shared by later packages
                    // that declare the same id.
                    if (!installedById.TryGetValue(descriptor.Id, out List<IDramenexGitProvider>? bucket))
                        installedById.Add(descriptor.Id, bucket = []);
                    bucket.Add(provider);
                }
            }
        }

        // Starts from a copy of the native map, so native ids are always present and installed ids
        // are added beside them.
        Dictionary<string, IDramenexGitProvider> providers = new(
            nativeById,
            StringComparer.Ordinal
        );
        // Example: two packages both declaring "ext/a" leave two candidates, so "ext/a" is not
        // registered and one provider_id_ambiguous diagnostic with no package id is added.
        foreach ((string id, List<IDramenexGitProvider> candidates) in installedById)
            if (candidates.Count == 1)
                providers[id] = candidates[0];
            else
                diagnostics.Add(new("provider_id_ambiguous", id, null));
        // Diagnostics are sorted ordinally by code, provider id and package id; a null id sorts
        // before any string.
        return new(
            providers,
            diagnostics
                .OrderBy(item => item.Code, StringComparer.Ordinal)
                .ThenBy(item => item.ProviderId, StringComparer.Ordinal)
                .ThenBy(item => item.PackageId, StringComparer.Ordinal)
                .ToArray()
        );
    }

    private Dictionary<string, IDramenexGitProvider> UniqueNativeProviders(List<GitProviderRegistryDiagnostic> diagnostics)
    {
        // Invalid providers are removed before grouping, so an invalid duplicate cannot make a
        // valid provider ambiguous.
        IGrouping<string, IDramenexGitProvider>[] groups = _nativeProviders
            .Where(IsValidNativeProvider)
            .GroupBy(provider => provider.Descriptor.Id, StringComparer.Ordinal)
            .ToArray();
        Dictionary<string, IDramenexGitProvider> unique = new(StringComparer.Ordinal);
        // Example: two valid native providers with id "ext/a" form one group of two, so neither is
        // registered and a single diagnostic names "ext/a".
        foreach (IGrouping<string, IDramenexGitProvider> group in groups)
            if (group.Count() == 1)
                unique.Add(group.Key, group.Single());
            else
                diagnostics.Add(new("native_provider_id_ambiguous", group.Key, null));
        // Each invalid provider is reported separately under its own id.
        foreach (IDramenexGitProvider provider in _nativeProviders.Where(provider => !IsValidNativeProvider(provider)))
            diagnostics.Add(new("native_provider_descriptor_invalid", provider.Descriptor.Id, null));
        return unique;
    }

    private static Dictionary<string, IDramenexGitProvider> UniqueByImplementation(
        IEnumerable<IDramenexGitProvider> providers,
        List<GitProviderRegistryDiagnostic> diagnostics)
    {
        Dictionary<string, IDramenexGitProvider> result = new(StringComparer.Ordinal);
        // A blank or shared implementation id drops the whole group from this map, with one
        // diagnostic per group and no ids; those providers stay registered under their own ids.
        foreach (IGrouping<string, IDramenexGitProvider> group in providers.GroupBy(provider => provider.Descriptor.ImplementationId, StringComparer.Ordinal))
            if (!string.IsNullOrWhiteSpace(group.Key) && group.Count() == 1)
                result.Add(group.Key, group.Single());
            else
                diagnostics.Add(new("native_implementation_id_ambiguous", null, null));
        return result;
    }

    /// <summary>
    /// A native descriptor must have an id prefixed by its extension id and a slash, for example
    /// ExtensionId "ext" with Id "ext/name". It must also use contract dramenex.adapter.git.v1,
    /// declare at least one auth method and one capability, and have no component or configuration.
    /// </summary>
    private static bool IsValidNativeProvider(IDramenexGitProvider provider)
    {
        GitProviderDescriptor descriptor = provider.Descriptor;
        return descriptor.Component is null
            && descriptor.Configuration is null
            && !string.IsNullOrWhiteSpace(descriptor.ExtensionId)
            && descriptor.Id.StartsWith(descriptor.ExtensionId + "/", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(descriptor.ImplementationId)
            && string.Equals(descriptor.ContractId, "dramenex.adapter.git.v1", StringComparison.Ordinal)
            && descriptor.AuthMethods.Count > 0
            && descriptor.SupportedCapabilities.Count > 0;
    }

    /// <summary>
    /// Lists are compared in order, so the same capabilities in a different order do not match;
    /// structured fields are compared as serialized JSON text.
    /// </summary>
    private static bool SameProviderContract(GitProviderDescriptor left, GitProviderDescriptor right)
        => string.Equals(left.Id, right.Id, StringComparison.Ordinal)
            && string.Equals(left.ExtensionId, right.ExtensionId, StringComparison.Ordinal)
            && string.Equals(left.ImplementationId, right.ImplementationId, StringComparison.Ordinal)
            && string.Equals(left.Label, right.Label, StringComparison.Ordinal)
            && string.Equals(left.Description, right.Description, StringComparison.Ordinal)
            && string.Equals(left.ContractId, right.ContractId, StringComparison.Ordinal)
            && left.SupportedCapabilities.SequenceEqual(right.SupportedCapabilities, StringComparer.Ordinal)
            && JsonSerializer.Serialize(left.AuthMethods, JsonOptions) == JsonSerializer.Serialize(right.AuthMethods, JsonOptions)
            && JsonSerializer.Serialize(left.Instance, JsonOptions) == JsonSerializer.Serialize(right.Instance, JsonOptions)
            && JsonSerializer.Serialize(left.Mcp, JsonOptions) == JsonSerializer.Serialize(right.Mcp, JsonOptions)
            && left.TargetApplications.SequenceEqual(right.TargetApplications, StringComparer.Ordinal)
            && left.Placements.SequenceEqual(right.Placements, StringComparer.Ordinal)
            && string.Equals(left.Context, right.Context, StringComparison.Ordinal);

    /// <summary>
    /// Unlike SameProviderContract, this also compares component, configuration and world, and
    /// ignores Mcp when the projected descriptor has none.
    /// </summary>
    private static bool SameInstalledProviderContract(GitProviderDescriptor projected, GitProviderDescriptor declared)
        => string.Equals(projected.Id, declared.Id, StringComparison.Ordinal)
            && string.Equals(projected.ExtensionId, declared.ExtensionId, StringComparison.Ordinal)
            && string.Equals(projected.ImplementationId, declared.ImplementationId, StringComparison.Ordinal)
            && string.Equals(projected.Label, declared.Label, StringComparison.Ordinal)
            && string.Equals(projected.Description, declared.Description, StringComparison.Ordinal)
            && string.Equals(projected.ContractId, declared.ContractId, StringComparison.Ordinal)
            // Projected capabilities need only be a subset; declared capabilities remain the
            // package authority.
            && projected.SupportedCapabilities.All(capability => declared.SupportedCapabilities.Contains(capability, StringComparer.Ordinal))
            && JsonSerializer.Serialize(projected.AuthMethods, JsonOptions) == JsonSerializer.Serialize(declared.AuthMethods, JsonOptions)
            && JsonSerializer.Serialize(projected.Instance, JsonOptions) == JsonSerializer.Serialize(declared.Instance, JsonOptions)
            && string.Equals(projected.Component, declared.Component, StringComparison.Ordinal)
            && string.Equals(projected.Configuration, declared.Configuration, StringComparison.Ordinal)
            && string.Equals(projected.World, declared.World, StringComparison.Ordinal)
            && projected.TargetApplications.SequenceEqual(declared.TargetApplications, StringComparer.Ordinal)
            && projected.Placements.SequenceEqual(declared.Placements, StringComparer.Ordinal)
            && string.Equals(projected.Context, declared.Context, StringComparison.Ordinal)
            && (projected.Mcp is null || JsonSerializer.Serialize(projected.Mcp, JsonOptions) == JsonSerializer.Serialize(declared.Mcp, JsonOptions));

    /// <summary>
    /// Searches the whole modules tree; ToArray forces the walk inside the try, so any failure
    /// yields an empty list and no installed providers, without a diagnostic.
    /// </summary>
    private IEnumerable<string> EnumerateInstallStatePaths()
    {
        try
        {
            return Directory.EnumerateFiles(
                    _modulesRoot,
                    "module-install-state.json",
                    SearchOption.AllDirectories
                )
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Only I/O, access and JSON errors return null; a file holding JSON null also deserializes to
    /// null, and the scan skips both.
    /// </summary>
    private static ModuleInstallState? TryReadState(string statePath)
    {
        try
        {
            using FileStream stream = File.OpenRead(statePath);
            return JsonSerializer.Deserialize<ModuleInstallState>(stream, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// ProviderId and PackageId, the latter a module id, are null for issues that do not belong to
    /// one provider or package.
    /// </summary>
    internal sealed record GitProviderRegistryDiagnostic(
        string Code,
        string? ProviderId,
        string? PackageId
    );

    /// <summary>
    /// Swapped whole on each refresh, so a reader sees providers and diagnostics from the same
    /// scan.
    /// </summary>
    private sealed record RegistrySnapshot(
        IReadOnlyDictionary<string, IDramenexGitProvider> Providers,
        IReadOnlyList<GitProviderRegistryDiagnostic> Diagnostics
    );
}
