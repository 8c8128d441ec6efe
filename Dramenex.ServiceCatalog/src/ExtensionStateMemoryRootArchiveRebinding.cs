using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Closed authority produced when a portable root lands locally.</summary>
public sealed record ExtensionStateMemoryRootArchiveRebinding(
    [property: JsonPropertyName("sourceRootId")] string SourceRootId,
    [property: JsonPropertyName("destinationRootId")] string DestinationRootId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("bindingKind")] ExtensionStateMemoryRootBindingKind BindingKind,
    [property: JsonPropertyName("bindingId")] string BindingId,
    [property: JsonPropertyName("canonicalRootPath")] string CanonicalRootPath);
