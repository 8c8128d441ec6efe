/*
 * Declares how storage providers are built. A resolver turns an identity, secret lease, HTTP
 * client, grant and host context into a provider. Transport factories, each identified by an
 * ImplementationId and listing its required config keys, try to create a backend, reporting
 * failure through an out error.
 */
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal interface IStorageProviderResolver
{
    IDramenexStorageProvider Resolve(StorageIdentity identity, StorageSecretLease lease, HttpClient http, StorageGrant grant, ExtensionExecutionContext hostContext, StorageProviderContribution? contribution = null);
}

internal interface IStorageTransportFactory
{
    string ImplementationId { get; }
    string DisplayName { get; }
    IReadOnlyList<string> RequiredConfigKeys { get; }
    bool TryCreate(StorageIdentity identity, StorageProviderContribution contribution, StorageSecretLease lease, HttpClient http, out IStorageProviderBackend backend, out StorageError error);
}
