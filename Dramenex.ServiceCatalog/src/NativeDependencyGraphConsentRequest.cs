using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// An account's consent to activate a native dependency graph for one calling application: the
/// graph digest and capability set it was shown, which must equal the current plan's.
/// </summary>
public sealed record NativeDependencyGraphConsentRequest(
    [property: JsonPropertyName("applicationId")] string? ApplicationId,
    [property: JsonPropertyName("graphDigest")] string? GraphDigest,
    [property: JsonPropertyName("capabilitySet")] IReadOnlyList<string>? CapabilitySet);
