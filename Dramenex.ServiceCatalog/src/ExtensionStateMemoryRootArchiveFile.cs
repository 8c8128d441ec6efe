using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Signature-bound content digest for one regular portable root file.</summary>
public sealed record ExtensionStateMemoryRootArchiveFile(
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("length")] long Length,
    [property: JsonPropertyName("sha256")] string Sha256);
