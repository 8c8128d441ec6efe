/*
 * Holds fixed lists of the contract ids, adapter names, credential field types and capability
 * names for storage provider contributions, plus the capability string used to register them. Two
 * records describe a contribution and its credential fields, and System.Text.Json maps them to the
 * camelCase property names given in their attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Supported values for storage provider contributions.
/// </summary>
public static class StorageProviderContributionContract
{
    public const string RegisterCapability = "capability.dramenex.storage.providers.register";

    /// <summary>
    /// Each list is created once at type initialization and exposed only as IReadOnlyList, so
    /// callers get no Add through the field.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedContracts =
        ["dramenex.adapter.storage.v1"];

    public static readonly IReadOnlyList<string> SupportedAdapters =
        ["onedrive", "dropbox"];

    public static readonly IReadOnlyList<string> SupportedCredentialFieldTypes =
        ["url", "secret", "text", "oauth"];

    public static readonly IReadOnlyList<string> SupportedCapabilities =
        ["replication", "publicUrl", "cloud", "highAvailability"];
}

/// <summary>
/// Storage provider contribution metadata.
/// </summary>
public sealed record StorageProviderContribution
{
    [JsonPropertyName("extensionId")]
    public string ExtensionId { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("icon")]
    public string? Icon { get; init; }

    [JsonPropertyName("contractId")]
    public string ContractId { get; init; } = "";

    [JsonPropertyName("implementationId")]
    public string ImplementationId { get; init; } = "";

    [JsonPropertyName("secretScope")]
    public string SecretScope { get; init; } = "";

    /// <summary>
    /// Origin falls back to "installed" when the JSON omits it, while the other required strings
    /// fall back to "" rather than null.
    /// </summary>
    [JsonPropertyName("origin")]
    public string Origin { get; init; } = "installed";

    /// <summary>
    /// Lists start empty, so an absent array reads as empty rather than null; an explicit JSON null
    /// still overwrites the default.
    /// </summary>
    [JsonPropertyName("credentialFields")]
    public IReadOnlyList<StorageProviderCredentialField> CredentialFields { get; init; } = [];

    [JsonPropertyName("capabilities")]
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    [JsonPropertyName("oauth")]
    public StorageProviderOAuth? OAuth { get; init; }

    /// <summary>
    /// The serializer skips Raw in both directions. When it is never set, it stays a default
    /// JsonElement whose ValueKind is Undefined.
    /// </summary>
    [JsonIgnore]
    public JsonElement Raw { get; init; }
}

public sealed record StorageProviderCredentialField
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    /// <summary>
    /// Required and Secret are false when the JSON omits them.
    /// </summary>
    [JsonPropertyName("required")]
    public bool Required { get; init; }

    [JsonPropertyName("secret")]
    public bool Secret { get; init; }

    [JsonPropertyName("helpText")]
    public string? HelpText { get; init; }

    [JsonPropertyName("defaultValue")]
    public string? DefaultValue { get; init; }
}
