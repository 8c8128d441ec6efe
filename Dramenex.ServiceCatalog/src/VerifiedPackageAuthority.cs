/*
 * Holds one installed package's verified install state, manifest and declared contributions as an
 * immutable record, with lookups for its single provider component or a component by id.
 */
using Dramenex.ControlPlane;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Authority exposing the declared components, contributions and state of an installed package.
/// </summary>
public sealed record VerifiedPackageAuthority(
    ModuleInstallState State,
    string InstallRoot,
    ManifestOfRecord Record,
    string Origin,
    IReadOnlyList<BoundComponent> Components,
    IReadOnlyList<LlmProviderContribution> Llm,
    IReadOnlyList<StorageProviderContribution> Storage,
    IReadOnlyList<ExtensionSubscriptionGrant> Events,
    IReadOnlyList<InstalledToolContribution> Tools)
{
    /// <summary>
    /// Omitted lists default to empty arrays, so initializers that skip them still give non-null,
    /// enumerable lists.
    /// </summary>
    public IReadOnlyList<GitProviderDescriptor> GitProviders { get; init; } = Array.Empty<GitProviderDescriptor>();

    public IReadOnlyList<LlmProviderFamilyContribution> ProviderFamilies { get; init; } = Array.Empty<LlmProviderFamilyContribution>();

    public IReadOnlyList<LlmProviderBrandAsset> ProviderFamilyAssets { get; init; } = Array.Empty<LlmProviderBrandAsset>();

    /// <summary>
    /// Null when no component targets an LLM or storage world; SingleOrDefault throws if two or
    /// more do.
    /// </summary>
    public BoundComponent? Provider
        => Components.SingleOrDefault(component => InstalledPackageAuthority.IsLlmWorld(component.World) || InstalledPackageAuthority.IsStorageWorld(component.World));

    /// <summary>
    /// Ids match ignoring case; among duplicates the earliest wins, and an unknown id gives null.
    /// </summary>
    public BoundComponent? ComponentFor(string id)
        => Components.FirstOrDefault(component => string.Equals(component.Id, id, StringComparison.OrdinalIgnoreCase));
}
