using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Light LLM credential DTO.
/// </summary>
public sealed record LlmCredentialDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("siteOrOrg")] string SiteOrOrg,
    [property: JsonPropertyName("adapter")] string Adapter,
    [property: JsonPropertyName("secretScope")] string SecretScope,
    [property: JsonPropertyName("secrets")] IReadOnlyDictionary<string, string> Secrets,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("capability")] string? Capability = null,
    [property: JsonPropertyName("publicConfiguration")] JsonElement? PublicConfiguration = null,
    [property: JsonPropertyName("secretSlotNames")] IReadOnlyList<string>? SecretSlotNames = null,
    [property: JsonPropertyName("nativeServiceCredentialBinding")] NativeServiceCredentialBinding? NativeServiceCredentialBinding = null);
