using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Signed manifest for canonical state roots' portable content.</summary>
public sealed record ExtensionStateMemoryRootArchiveManifest(
    [property: JsonPropertyName("formatVersion")] int FormatVersion,
    [property: JsonPropertyName("registryDigest")] string RegistryDigest,
    [property: JsonPropertyName("roots")] IReadOnlyList<ExtensionStateMemoryRootArchiveRoot> Roots);
