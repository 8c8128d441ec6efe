using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// How an installed storage provider may share an id with a built-in one, and which entry a
/// lookup by id resolves to.
/// </summary>
internal static class ProviderCollisionPolicy
{
    /// <summary>
    /// An installed provider may stand beside a built-in of the same id only when it runs the same
    /// contract and implementation; it keeps its own secret scope.
    /// </summary>
    public static bool AllowsInstalledStorageOverlay(StorageProviderContribution builtIn, StorageProviderContribution installed)
        => string.Equals(builtIn.ContractId, installed.ContractId, StringComparison.Ordinal)
            && string.Equals(builtIn.ImplementationId, installed.ImplementationId, StringComparison.Ordinal)
            && !string.Equals(builtIn.SecretScope, installed.SecretScope, StringComparison.Ordinal);

    /// <summary>Ids match ignoring case; where a built-in and an overlay share an id, the built-in wins.</summary>
    public static StorageProviderContribution? ResolveStorage(string? providerId, IReadOnlyList<StorageProviderContribution> providers)
    {
        if (string.IsNullOrWhiteSpace(providerId))
            return null;
        var matches = providers.Where(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.FirstOrDefault(provider => string.Equals(provider.Origin, "built-in", StringComparison.OrdinalIgnoreCase))
            ?? matches.FirstOrDefault();
    }
}
