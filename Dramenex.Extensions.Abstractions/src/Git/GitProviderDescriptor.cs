/*
 * Describes a Git provider that an extension contributes, as an immutable record for JSON. Each
 * property has an explicit camelCase JSON name, so the serialized shape does not depend on the
 * serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Extensions.Abstractions.Git;

public sealed record GitProviderDescriptor
{
    /// <summary>
    /// The string identifiers default to empty and the lists default to empty collections, so a
    /// payload that omits them still deserializes to non-null values. The nullable properties stay
    /// null when absent.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("extensionId")] public string ExtensionId { get; init; } = "";
    [JsonPropertyName("implementationId")] public string ImplementationId { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("authMethods")] public IReadOnlyList<GitProviderAuthMethodDescriptor> AuthMethods { get; init; } = [];
    [JsonPropertyName("supportedCapabilities")] public IReadOnlyList<string> SupportedCapabilities { get; init; } = [];
    [JsonPropertyName("contractId")] public string ContractId { get; init; } = "";
    [JsonPropertyName("instance")] public GitProviderInstanceDescriptor? Instance { get; init; }
    [JsonPropertyName("mcp")] public GitProviderMcpDescriptor? Mcp { get; init; }
    [JsonPropertyName("component")] public string? Component { get; init; }
    [JsonPropertyName("configuration")] public string? Configuration { get; init; }
    [JsonPropertyName("world")] public string? World { get; init; }
    [JsonPropertyName("targetApplications")] public IReadOnlyList<string> TargetApplications { get; init; } = [];
    [JsonPropertyName("placements")] public IReadOnlyList<string> Placements { get; init; } = [];
    [JsonPropertyName("context")] public string? Context { get; init; }
}
