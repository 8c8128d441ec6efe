/*
 * Describes one claimed credential lease in JSON, with each positional parameter's property mapped
 * to a fixed camelCase field through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Record equality compares all seven values.
/// </summary>
public sealed record ClaimedProviderCredentialLeaseDto(
    [property: JsonPropertyName("leaseId")] string LeaseId,
    [property: JsonPropertyName("providerAccountId")] string ProviderAccountId,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("sealedCredential")] string SealedCredential,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("capability")] string Capability,
    [property: JsonPropertyName("expiresAtMs")] long ExpiresAtMs);
