/*
 * Registers the host services that installed WebAssembly contributions depend on, and works out
 * which installed package configuration, if any, backs an LLM provider credential profile. Add
 * uses TryAdd calls throughout, so an earlier registration of the same service wins and a second
 * call adds no duplicate singletons. Several interfaces are forwarded to one concrete singleton,
 * so they share a single instance. The resolver returns null when the native path applies, returns
 * a configuration bound to the package digest it verified, or throws
 * ProviderCredentialLeaseException with a code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Code.Server.NativeServices;
using Dramenex.CodeAgent.Providers;
using Dramenex.ControlPlane;
using Dramenex.Daemon.Hosting;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.LiteRt;
using Dramenex.LiteRt.Runtime;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Single host-verified assembly spine for verified package contributions. Layout,
/// digest checks, and shell role are already settled; this class only gathers the
/// optional service registration so every installed contribution class is
/// assembled in one place.
/// </summary>
internal static class InstalledWasmContributionComposition
{
    /// <summary>
    /// Factories registered here run only when the container first resolves that service.
    /// Registration order therefore decides which registration wins, not the order in which
    /// services are built.
    /// </summary>
    public static IServiceCollection Add(
        IServiceCollection services,
        string homeDir,
        string? hostExecutable = null)
    {
        // Both arguments are checked before anything is registered, so bad input leaves the
        // collection untouched.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);

        // LiteRT stays a host runtime here.
        LocalLiteRtHostRuntimeComposition.Add(services, homeDir);
        services.TryAddSingleton(_ => new LocalLiteRtOperationRegistry());
        // Resolving this singleton fails at first use unless some registration supplies
        // NativeLiteRtEngineFactory.
        services.TryAddSingleton(sp => new NativeLiteRtHostAvailability(sp.GetRequiredService<NativeLiteRtEngineFactory>()));

        // LLM and storage contribution registries, each with the adapter registry
        // built over it.
        services.TryAddSingleton<IContributionRegistry<IDramenexLlmProvider>>(
            sp => new BuiltInLlmContributionRegistry(BuiltInLlmTransportCatalog.Create(localLiteRtRuntime: sp.GetRequiredService<ILocalLiteRtRuntime>())));
        // The adapter registry wraps the same LLM contribution registry singleton that the
        // materializer receives below, so both see the same contributions.
        services.TryAddSingleton(sp => new Dramenex.CodeAgent.Runtime.AdapterRegistry(
            sp.GetRequiredService<IContributionRegistry<IDramenexLlmProvider>>(),
            sp.GetRequiredService<Dramenex.Extensions.Abstractions.Middleware.IMessageMiddlewarePipelineFactory>()));

        // The storage registry gets the same treatment as the LLM registry: one shared registry,
        // with an adapter registry built over it.
        services.TryAddSingleton<IContributionRegistry<IDramenexStorageProvider>>(
            _ => BuiltInStorageContributionRegistry.CreateDefault());
        services.TryAddSingleton(sp => new StorageAdapterRegistry(
            sp.GetRequiredService<IContributionRegistry<IDramenexStorageProvider>>()));

        // Entitlement and capability resolution wire the durable app-grant store and
        // the extension capability grants that invocations must traverse.
        services.TryAddSingleton<IInvocationEntitlement>(sp =>
            new AppEntitlementInvocationEntitlement(sp.GetRequiredService<IAppEntitlementStore>()));
        // Grants are read through a DbContext factory rather than an injected context, which lets
        // a singleton reader create contexts on demand.
        services.TryAddSingleton<IExtensionCapabilityGrantReader>(sp =>
            new ExtensionCapabilityGrantReader(sp.GetRequiredService<IDbContextFactory<CellDbContext>>()));
        services.TryAddSingleton<IInvocationCapabilityResolver>(sp =>
            new AccountGrantCapabilityResolver(sp.GetRequiredService<IExtensionCapabilityGrantReader>()));

        // The options instance is created once here, so homeDir and hostExecutable stay fixed for
        // the life of the container.
        services.TryAddSingleton(new InstalledContributionInvocationOptions(homeDir, hostExecutable));
        // ContributionConfigurationService is resolved inside a lambda, so the reader can be built
        // before that service is needed and looks it up only when it reads configuration.
        services.TryAddSingleton<IInstalledInvocationConfigurationReader>(sp =>
            new InstalledInvocationConfigurationReader(() => sp.GetRequiredService<ContributionConfigurationService>()));
        services.TryAddSingleton<IInstalledContributionInvoker, InstalledContributionInvoker>();
        services.TryAddSingleton<InstalledUiMaterialization>();

        // Workspace and HTTP handles are deliberately host-controlled. The HTTP
        // issuer also serves as the provider invocation context issuer.
        services.TryAddSingleton<InstalledWorkspaceHandleIssuer>();
        services.TryAddSingleton<InstalledHttpConnectionIssuer>();
        // This forwards to the InstalledHttpConnectionIssuer singleton instead of creating a
        // second issuer, so both service types resolve to one instance.
        services.TryAddSingleton<IProviderInvocationContextIssuer>(sp =>
            sp.GetRequiredService<InstalledHttpConnectionIssuer>());

        // Message middleware is assembled as a separate typed lane layered over this
        // broker; it is intentionally not folded into agent provider/storage writes.
        services.TryAddSingleton<Dramenex.Extensions.Abstractions.Middleware.IMessageMiddlewareResultSink, MessageMiddlewareAuditSink>();
        InstalledMessageMiddlewareComposition.AddInstalledMessageMiddleware(services, homeDir);

        // Process-backed native dependencies are just another service capability to
        // extensions: opaque connection handles, no ambient sockets, and lifecycle
        // quarantine when a contribution disables or its service dependency exits.
        services.TryAddSingleton<NativeServiceHandleStore>();
        // The evidence store root comes from homeDir through the store's own helper rather than a
        // path built here.
        services.TryAddSingleton(_ => new NativeDependencyManifestEvidenceStore(
            NativeDependencyManifestEvidenceStore.GetDefaultRootForStagingRoot(homeDir)));
        services.TryAddSingleton<INativeDependencyApprovalRegistry, DramenexNativeDependencyReleasePolicy>();
        services.TryAddSingleton<NativeDependencyArtifactStager>();
        // The supervisor's private data lives under homeDir/native-dependencies/private-data.
        services.TryAddSingleton(sp => new NativeDependencyProcessSupervisor(
            sp.GetRequiredService<NativeDependencyArtifactStager>(),
            sp.GetRequiredService<INativeDependencyApprovalRegistry>(),
            Path.Combine(homeDir, "native-dependencies", "private-data")));

        // Activation needs a stable in-memory process handle before any durable
        // binding transaction commits. Package installation must therefore go
        // through this assembly instead of reconstructing activators ad hoc.
        services.TryAddSingleton<NativeDependencyProcessBindingRegistry>();
        services.TryAddSingleton<InstalledNativeServiceDispatchAuthorityResolver>();
        services.TryAddSingleton<INativeServiceDispatchAuthorityResolver>(
            sp => sp.GetRequiredService<InstalledNativeServiceDispatchAuthorityResolver>());
        services.TryAddSingleton<InstalledNativeServiceHandleIssuer>();
        services.TryAddSingleton(new NativeServiceBindingActivationOptions(homeDir));
        services.TryAddSingleton<NativeServiceBindingActivationCoordinator>();
        services.TryAddSingleton<IInstalledNativeServiceProcessBindingActivator>(
            sp => sp.GetRequiredService<NativeServiceBindingActivationCoordinator>());
        services.TryAddSingleton<INativeServiceHandleIssuer>(
            sp => sp.GetRequiredService<InstalledNativeServiceHandleIssuer>());
        services.TryAddSingleton<INativeDependencyConsumerLifecycleCoordinator, InstalledNativeServiceConsumerLifecycleCoordinator>();
        services.TryAddSingleton<INativeServiceBrokerDispatcher, NativeDependencyBrokerDispatcher>();

        // The materializer receives broker, sidecar registry, native service
        // issuer, and downstream registry pairs behind one constructor so the hosted
        // materializer cannot drift from package invocation wiring.
        services.TryAddSingleton(sp => ExtensionSidecarRegistries.ForHome(
            homeDir,
            new SidecarLifecycleLog(sp.GetService<ILoggerFactory>())));

        // The materializer loads modules from homeDir/modules. When no IExtensionCapabilityBroker
        // is registered, GetService returns null and a broker for homeDir is created instead.
        services.TryAddSingleton(sp => new InstalledWasmContributionMaterializer(new InstalledWasmContributionOptions
        {
            ModulesRoot = Path.Combine(homeDir, "modules"),
            HostExecutable = hostExecutable,
            Broker = sp.GetService<Dramenex.Extensions.Broker.IExtensionCapabilityBroker>() ?? ExtensionCapabilityBrokers.ForHome(homeDir),
            NativeServiceDispatcher = sp.GetRequiredService<INativeServiceBrokerDispatcher>(),
            NativeServiceHandleIssuer = sp.GetRequiredService<INativeServiceHandleIssuer>(),
            NativeServiceHandles = sp.GetRequiredService<NativeServiceHandleStore>(),
            NativeDependencyLifecycle = sp.GetRequiredService<INativeDependencyConsumerLifecycleCoordinator>(),
            Sidecars = sp.GetRequiredService<ExtensionSidecarRegistry>(),
            Entitlement = sp.GetRequiredService<IInvocationEntitlement>(),
            Capabilities = sp.GetRequiredService<IInvocationCapabilityResolver>(),
            ProviderInvocationContextIssuer = sp.GetRequiredService<IProviderInvocationContextIssuer>()
        }, sp.GetRequiredService<IContributionRegistry<IDramenexLlmProvider>>(), sp.GetRequiredService<IContributionRegistry<IDramenexStorageProvider>>()));
        services.TryAddSingleton<IInstalledWasmContributionCoordinator>(sp => sp.GetRequiredService<InstalledWasmContributionMaterializer>());
        // TryAddEnumerable skips the descriptor if this implementation is already registered for
        // IHostedService, so repeated calls never start the hosted service twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, InstalledWasmContributionHostedService>());

        // The same collection is returned so that calls can be chained.
        return services;
    }
}

/// <summary>
/// Maps a provider credential profile to either nothing (the native built-in path) or the
/// invocation configuration of a verified installed LLM contribution, and throws a coded lease
/// exception when those identities cannot be reconciled.
/// </summary>
internal static class InstalledWasmContributionConfigurationResolver
{
    /// <summary>
    /// Every optional dependency may be null. Whether a null dependency is an error depends on the
    /// branch: it throws only when the catalog or the profile points to an installed package.
    /// </summary>
    public static async Task<ContributionInvocationConfiguration?> ResolveAsync(
        AuthorizedAccountContext actor,
        BundledLocalDataStore.ProviderCredentialProfile profile,
        InstalledLlmProviderRegistry? installedLlmProviders,
        IInstalledPackageDirectory? installedPackages,
        IContributionRegistry<IDramenexLlmProvider>? llmContributions,
        ContributionConfigurationService? contributionConfigurations,
        CancellationToken cancellationToken)
    {
        // Profiles start as native credential containers. A later package/resident
        // grant may be attached only when the catalog identity is provably the same,
        // or an installed contribution with the matching provider id exists.
        var provider = installedLlmProviders?.FindProvider(profile.Provider);
        // Built-in ids are matched case-insensitively, while the installed contribution lookup
        // further down compares ids ordinally.
        var builtin = BuiltInLlmDescriptors.All.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, profile.Provider, StringComparison.OrdinalIgnoreCase));
        // A profile is native only if a built-in exists and both its adapter and secret scope
        // equal the built-in's values exactly. Such a profile needs no package configuration.
        if (IsNativeBuiltinProfile(profile, builtin))
        {
            return null;
        }

        // This branch covers profiles with no catalog provider, or with one whose origin is
        // "built-in" in any casing.
        if (provider is null || string.Equals(provider.Origin, "built-in", StringComparison.OrdinalIgnoreCase))
        {
            // When the registry is absent this falls back to an empty list, so only the
            // secret-scope parse below can supply a package id.
            var matches = installedLlmProviders?.FindVerifiedInstalledProviderPackages(profile.Provider) ?? [];
            // If two verified packages declare the same provider id, neither is chosen.
            if (matches.Count > 1)
            {
                throw new ProviderCredentialLeaseException(
                    "provider_installation_ambiguous",
                    "The installed provider identity is declared by multiple packages.");
            }
            // One verified match takes precedence. Otherwise the package id is parsed from the
            // profile's secret scope, and it stays null if parsing fails.
            var packageId = matches.Count == 1
                ? matches[0]
                : TryReadInstalledPackageId(profile, out var fallbackPackageId)
                    ? fallbackPackageId
                    : null;
            // Every path inside this block throws. A package was identified, but the catalog has
            // no installed provider entry to bind it to, so the result is one of three failures:
            // no resolver, an inactive package, or an unavailable contribution.
            if (packageId is not null)
            {
                if (installedPackages is null)
                {
                    throw new ProviderCredentialLeaseException(
                        "configuration_resolver_unavailable",
                        "The installed provider configuration could not be resolved.");
                }
                var packageResolution = installedPackages.Resolve(packageId);
                if (packageResolution.Package is null)
                {
                    // The directory's own failure code is passed on when it has one; otherwise the
                    // code is package_not_active.
                    throw new ProviderCredentialLeaseException(
                        packageResolution.Code ?? "package_not_active",
                        "The installed provider package is not active or could not be verified.");
                }
                throw new ProviderCredentialLeaseException(
                    "provider_contribution_unavailable",
                    "The installed provider contribution is unavailable.");
            }
            // Reaching this point with a built-in means the adapter or secret scope differed from
            // the built-in, so the profile claims a native id it does not match.
            if (builtin is not null)
            {
                throw new ProviderCredentialLeaseException(
                    "provider_profile_identity_mismatch",
                    "The provider credential profile does not match the native provider identity.");
            }
            // No built-in and no package: the profile is left as a plain credential container.
            return null;
        }

        // Without a package directory, only catalog entries of origin "installed" are treated as
        // errors. Other origins fall back to null.
        if (installedPackages is null)
        {
            if (string.Equals(provider.Origin, "installed", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProviderCredentialLeaseException(
                    "configuration_resolver_unavailable",
                    "The installed provider configuration could not be resolved.");
            }
            return null;
        }

        // Non-built-in providers map to a verified package directory. We only
        // hard-fail on a missing package when the catalog said `installed`.
        var resolvedPackage = installedPackages.Resolve(provider.ExtensionId);
        var package = resolvedPackage.Package;
        if (package is null)
        {
            // A missing package is fatal only for origin "installed", as with a missing directory
            // above.
            if (string.Equals(provider.Origin, "installed", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProviderCredentialLeaseException(
                    resolvedPackage.Code ?? "package_not_active",
                    "The installed provider package is not active.");
            }
            return null;
        }
        if (llmContributions is null)
        {
            throw new ProviderCredentialLeaseException(
                "configuration_resolver_unavailable",
                "The installed provider configuration could not be resolved.");
        }
        // An entry must be of installed origin and match both the provider id and its package id
        // ordinally. SingleOrDefault throws InvalidOperationException if more than one entry
        // matches.
        var contribution = llmContributions.Snapshot().SingleOrDefault(entry =>
            entry.Origin == Dramenex.Extensions.Abstractions.Registry.ContributionOrigin.Installed &&
            string.Equals(entry.ContributionId, provider.Id, StringComparison.Ordinal) &&
            string.Equals(entry.PackageId, provider.ExtensionId, StringComparison.Ordinal));
        if (contribution is null)
        {
            throw new ProviderCredentialLeaseException(
                "provider_contribution_unavailable",
                "The installed provider contribution is unavailable.");
        }
        if (contributionConfigurations is null)
        {
            throw new ProviderCredentialLeaseException(
                "configuration_resolver_unavailable",
                "The installed provider configuration could not be resolved.");
        }
        // The contribution loaded in the registry must have come from the exact digest the
        // directory reports as active. If the directory reports digest B while the registry still
        // holds an entry built from digest A, the lease fails with digest_not_active.
        if (!string.Equals(package.PackageDigest, contribution.Digest, StringComparison.Ordinal) ||
            !string.Equals(package.PackageId, provider.ExtensionId, StringComparison.Ordinal))
        {
            throw new ProviderCredentialLeaseException(
                "digest_not_active",
                "The installed provider package is not active.");
        }
        // Configuration is looked up per actor and pinned to the package id, digest and
        // contribution id checked above.
        var resolution = await contributionConfigurations.ResolveInvocationConfigurationAsync(
            actor,
            package.PackageId,
            package.PackageDigest,
            contribution.ContributionId,
            cancellationToken).ConfigureAwait(false);
        // A result that reports success but carries no configuration is still treated as a
        // failure, and the service's code is passed through.
        if (!resolution.Ok || resolution.Configuration is null)
        {
            throw new ProviderCredentialLeaseException(
                resolution.Code,
                "The installed provider configuration is unavailable or invalid.");
        }
        // The with-expression returns a copy whose contribution and implementation ids come from
        // the registry entry, not from the stored configuration.
        return resolution.Configuration with
        {
            ContributionId = contribution.ContributionId,
            ImplementationId = contribution.ImplementationId
        };
    }

    /// <summary>
    /// Both comparisons are ordinal, so an adapter or scope that differs only in case is not
    /// treated as native.
    /// </summary>
    private static bool IsNativeBuiltinProfile(
        BundledLocalDataStore.ProviderCredentialProfile profile,
        Dramenex.ServiceCatalog.LlmProviderContribution? builtin)
        => builtin is not null &&
           string.Equals(profile.Adapter, builtin.ImplementationId, StringComparison.Ordinal) &&
           string.Equals(profile.SecretScope, builtin.SecretScope, StringComparison.Ordinal);

    /// <summary>
    /// The secret scope must have the form packageId/provider, with the provider suffix equal to
    /// profile.Provider. Example: scope "pkg.alpha/demo" with provider "demo" gives separator 9 and
    /// package id "pkg.alpha". LastIndexOf allows slashes in the prefix, so "a/b/demo" yields
    /// "a/b".
    /// </summary>
    private static bool TryReadInstalledPackageId(
        BundledLocalDataStore.ProviderCredentialProfile profile,
        out string packageId)
    {
        // The out value is set to empty first, so it is defined whenever the method returns false.
        packageId = string.Empty;
        var separator = profile.SecretScope.LastIndexOf('/');
        // Rejected inputs are: no slash (-1), a leading slash (0), a trailing slash, a suffix that
        // does not equal the provider, and the prefix "builtin.llm" in any casing.
        if (separator <= 0 ||
            separator == profile.SecretScope.Length - 1 ||
            !string.Equals(profile.SecretScope[(separator + 1)..], profile.Provider, StringComparison.Ordinal) ||
            string.Equals(profile.SecretScope[..separator], "builtin.llm", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        packageId = profile.SecretScope[..separator];
        return true;
    }

    /// <summary>
    /// The method returns the implementation id of the first installed entry whose contribution id
    /// matches the provider case-insensitively. If there is no such entry, or the entry has a null
    /// implementation id, the given adapter is returned unchanged.
    /// </summary>
    public static string ResolveUnconfiguredAdapter(Dramenex.CodeAgent.Runtime.AdapterRegistry adapterRegistry,
        string provider, string adapter)
        => adapterRegistry.LlmProviders.Snapshot().FirstOrDefault(entry =>
               entry.Origin == Dramenex.Extensions.Abstractions.Registry.ContributionOrigin.Installed &&
               string.Equals(entry.ContributionId, provider, StringComparison.OrdinalIgnoreCase))?
           .ImplementationId ?? adapter;
}
