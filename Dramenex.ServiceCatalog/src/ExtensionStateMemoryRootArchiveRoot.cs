using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Signed inventory for one governed Memory State root.</summary>
public sealed record ExtensionStateMemoryRootArchiveRoot(
    [property: JsonPropertyName("rootId")] string RootId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("bindingKind")] ExtensionStateMemoryRootBindingKind BindingKind,
    [property: JsonPropertyName("bindingId")] string BindingId,
    [property: JsonPropertyName("files")] IReadOnlyList<ExtensionStateMemoryRootArchiveFile> Files);
