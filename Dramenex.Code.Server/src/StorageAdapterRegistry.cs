using System;
using System.Collections.Generic;
using System.Net.Http;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Backend factories for storage providers, keyed by adapter id (a storage profile's Adapter).
/// A factory yields null when the profile cannot back a storage backend.
/// </summary>
internal sealed class StorageAdapterRegistry(IContributionRegistry<IDramenexStorageProvider> contributions)
{
    readonly Dictionary<string, Func<StorageProviderContribution, BundledLocalDataStore.StorageCredentialProfile, HttpClient, IStorageProviderBackend?>> _adapters = new(StringComparer.Ordinal);

    readonly IContributionRegistry<IDramenexStorageProvider> _contributions = contributions;

    public void RegisterStorageAdapter(string adapterId,
        Func<StorageProviderContribution, BundledLocalDataStore.StorageCredentialProfile, HttpClient, IStorageProviderBackend?> factory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterId);
        ArgumentNullException.ThrowIfNull(factory);
        if (!_adapters.TryAdd(adapterId, factory)) throw new InvalidOperationException("duplicate_storage_adapter");
    }

    /// <summary>The backend the profile's adapter builds for the provider; null without such an adapter.</summary>
    public IStorageProviderBackend? CreateBackend(StorageProviderContribution provider,
        BundledLocalDataStore.StorageCredentialProfile profile, HttpClient http) =>
        _adapters.TryGetValue(profile.Adapter, out var factory) ? factory(provider, profile, http) : null;
}
