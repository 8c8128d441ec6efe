using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// The contribution registry of the built-in OAuth storage providers (OneDrive, Dropbox): one
/// entry per <see cref="BuiltInStorageDescriptors"/> contribution, each resolving to a
/// <see cref="NativeStorageProvider"/> whose backend is built from the bound OAuth lease.
/// </summary>
internal static class BuiltInStorageContributionRegistry
{
    public static IContributionRegistry<IDramenexStorageProvider> CreateDefault()
    {
        var registry = new ContributionRegistry<IDramenexStorageProvider>(ReservedImplementationIds.StorageBuiltIns);
        var transport = new CloudStorageTransportFactory();
        foreach (var contribution in BuiltInStorageDescriptors.Contributions)
        {
            var descriptor = new StorageDescriptor(contribution.Id, contribution.Label, "1.0.0", contribution.Capabilities);
            registry.Register(new RegistryEntry<IDramenexStorageProvider>(
                ContributionId: contribution.Id,
                ImplementationId: contribution.ImplementationId,
                PackageId: null,
                PackageVersion: "1.0.0",
                Digest: null,
                ProductVersion: "1.0.0",
                Origin: ContributionOrigin.NativeBuiltIn,
                TrustSubject: $"builtin:{contribution.ImplementationId}",
                ContractVersion: contribution.ContractId,
                Scope: FactoryScope.Singleton,
                Health: HealthStatus.Unknown,
                Factory: context => new NativeStorageProvider(descriptor, StoragePublicConfiguration.OAuthRequiredKeys, transport, context.RegistrationToken)));
        }
        return registry;
    }

    /// <summary>OneDrive and Dropbox backends over the lease's OAuth tokens; none without an access or refresh token.</summary>
    private sealed class CloudStorageTransportFactory : IStorageTransportFactory
    {
        public string ImplementationId => "cloud-oauth";
        public string DisplayName => "Cloud storage (OAuth)";
        public IReadOnlyList<string> RequiredConfigKeys => StoragePublicConfiguration.OAuthRequiredKeys;

        public bool TryCreate(StorageIdentity identity, StorageProviderContribution contribution, StorageSecretLease lease, HttpClient http,
            out IStorageProviderBackend backend, out StorageError error)
        {
            backend = null!;
            error = new StorageError.AuthExpired();
            var provider = contribution ?? BuiltInStorageDescriptors.Contributions.FirstOrDefault(item =>
                string.Equals(item.Id, identity.ProviderId, StringComparison.OrdinalIgnoreCase));
            if (provider is null || StorageOAuthTokenSource.Create(provider, lease.Secrets, http) is not { } tokens)
                return false;
            backend = provider.ImplementationId switch
            {
                ReservedImplementationIds.OneDrive => new OneDriveStorageProviderBackend(provider.Id, tokens, http),
                ReservedImplementationIds.Dropbox => new DropboxStorageProviderBackend(provider.Id, tokens, http),
                _ => null!,
            };
            if (backend is null)
            {
                error = new StorageError.Unknown("unsupported_storage_implementation");
                return false;
            }
            error = null!;
            return true;
        }
    }
}
