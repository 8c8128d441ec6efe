/*
 * Builds once, when the type initializes, an ordinal set holding the extension id of each built-in
 * LLM and storage provider plus each "extensionId/providerId" pair, and answers membership queries
 * against that set.
 */
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>Identifiers of built-in LLM and storage providers and their extensions.</summary>
internal static class NativeBuiltinPackages
{
    /// <summary>Extension ids and "extension/provider" ids of every built-in provider.</summary>
    internal static IReadOnlyCollection<string> All => Ids;

    private static readonly IReadOnlySet<string> Ids = Build();

    /// <summary>
    /// A null id returns false, and matching is case-sensitive.
    /// </summary>
    public static bool Contains(string packageId) => packageId is not null && Ids.Contains(packageId);

    /// <summary>
    /// Example: extension "x" with provider "y" adds "x" and "x/y". Providers sharing an extension
    /// collapse into one entry for it.
    /// </summary>
    private static HashSet<string> Build()
    {
        var identifiers = new HashSet<string>(StringComparer.Ordinal);

        foreach (LlmProviderContribution provider in BuiltInLlmDescriptors.All)
        {
            identifiers.Add(provider.ExtensionId);
            identifiers.Add(provider.ExtensionId + "/" + provider.Id);
        }

        foreach (StorageProviderContribution provider in BuiltInStorageDescriptors.Contributions)
        {
            identifiers.Add(provider.ExtensionId);
            identifiers.Add(provider.ExtensionId + "/" + provider.Id);
        }

        return identifiers;
    }
}
