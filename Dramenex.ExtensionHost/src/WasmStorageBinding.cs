/*
 * Describes one WebAssembly storage component (its ids, package, digest and path, plus optional
 * capability, context-issuer and entitlement settings) and publishes it to a storage-provider
 * contribution registry. Register and Replace build the same contribution record with a factory
 * that creates a WasmStorageProvider from this binding and the registry-supplied context. They
 * differ only in whether the registry's RegisterWithHandle or Replace receives it.
 */
namespace Dramenex.ExtensionHost;

public sealed class WasmStorageBinding
{
    public required ExtensionHostSupervisor Supervisor { get; init; }
    public required string ContributionId { get; init; }
    public required string ImplementationId { get; init; }
    public required string PackageId { get; init; }
    public required string PackageVersion { get; init; }
    public required string Digest { get; init; }
    public required string ComponentPath { get; init; }
    public Dramenex.Extensions.Broker.CapabilityBundle? Bundle { get; init; }
    public IInvocationCapabilityResolver? Capabilities { get; init; }
    public IProviderInvocationContextIssuer? ProviderInvocationContextIssuer { get; init; }
    public string SecretHandle { get; init; } = "oauth";
    /// <summary>
    /// Unless the caller sets another entitlement, the shared deny-all instance is used.
    /// </summary>
    public IInvocationEntitlement Entitlement { get; init; } = DenyAllInvocationEntitlement.Instance;
    /// <summary>
    /// The default set is empty and uses ordinal case-insensitive comparison, so for example "Read"
    /// and "read" count as the same entry.
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<string> InstallAccepted { get; init; } = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public Dramenex.Extensions.Abstractions.Registry.RegistrationHandle Register(Dramenex.Extensions.Abstractions.Registry.IContributionRegistry<Dramenex.Extensions.Abstractions.Storage.IDramenexStorageProvider> registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        // The factory lambda captures this binding rather than copying its values, so no provider
        // exists until the registry invokes the factory with a context.
        return registry.RegisterWithHandle(new(
            ContributionId, ImplementationId, PackageId, PackageVersion, Digest, PackageVersion,
            Dramenex.Extensions.Abstractions.Registry.ContributionOrigin.DramenexStore, PackageId, "dramenex.adapter.storage.v1",
            Dramenex.Extensions.Abstractions.Registry.FactoryScope.PasswordlessScopedCallbacks,
            Dramenex.Extensions.Abstractions.HealthStatus.Available,
            context => new WasmStorageProvider(this, context)));
    }
    /// <summary>
    /// Builds the same record as Register; a change to either argument list must be repeated in the
    /// other to keep the two paths consistent.
    /// </summary>
    public Dramenex.Extensions.Abstractions.Registry.RegistrationHandle Replace(Dramenex.Extensions.Abstractions.Registry.IContributionRegistry<Dramenex.Extensions.Abstractions.Storage.IDramenexStorageProvider> registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return registry.Replace(new(
            ContributionId, ImplementationId, PackageId, PackageVersion, Digest, PackageVersion,
            Dramenex.Extensions.Abstractions.Registry.ContributionOrigin.DramenexStore, PackageId, "dramenex.adapter.storage.v1",
            Dramenex.Extensions.Abstractions.Registry.FactoryScope.PasswordlessScopedCallbacks,
            Dramenex.Extensions.Abstractions.HealthStatus.Available,
            context => new WasmStorageProvider(this, context)));
    }
}
