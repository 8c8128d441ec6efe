using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Revokes one recorded native dependency consent of a calling application.</summary>
public sealed record NativeDependencyConsentRevokeRequest(
    [property: JsonPropertyName("applicationId")] string? ApplicationId,
    [property: JsonPropertyName("consentId")] string? ConsentId);
