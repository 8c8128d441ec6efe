using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>One registered governed memory root: who owns it, what it is bound to, and where it lives.</summary>
public sealed record ExtensionStateMemoryRootEntry(
    [property: JsonPropertyName("rootId")] string RootId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("bindingKind")] ExtensionStateMemoryRootBindingKind BindingKind,
    [property: JsonPropertyName("bindingId")] string BindingId,
    [property: JsonPropertyName("canonicalRootPath")] string CanonicalRootPath);

/// <summary>The verified set of registered memory roots at one moment.</summary>
public sealed record ExtensionStateMemoryRootRegistrySnapshot(
    [property: JsonPropertyName("roots")] IReadOnlyList<ExtensionStateMemoryRootEntry> Roots);
