/*
 * Describes one resource a provider binds: its type, whether it is required, and optional header,
 * scope, audience, credential and observation details.
 */
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

public sealed record McpProviderResourceBinding(
    string Id,
    string ProviderId,
    string ResourceType,
    bool Required,
    string? HeaderName = null,
    string HeaderValuePrefix = "",
    IReadOnlyList<string>? RequiredScopes = null,
    string? Audience = null,
    string? CredentialBinding = null,
    JsonElement? ObservationProfile = null);
