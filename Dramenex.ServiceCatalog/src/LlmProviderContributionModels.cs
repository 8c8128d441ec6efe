using System.Text.Json;

namespace Dramenex.ServiceCatalog;

// What LlmProviderContributionReader reads from an llmProviders contribution.

/// <summary>One concrete LLM provider a package contributes.</summary>
public sealed record LlmProviderContribution
{
    public string ExtensionId { get; init; } = "";
    public string Id { get; init; } = "";
    public string FamilyId { get; init; } = "";
    public IReadOnlyList<LlmProviderAuthMethod> AuthMethods { get; init; } = [];
    public LlmProviderExecutionDeclaration? Execution { get; init; }
    public string Label { get; init; } = "";
    public string? Description { get; init; }
    public string? Icon { get; init; }
    public string ContractId { get; init; } = "";
    public string ImplementationId { get; init; } = "";
    public string SecretScope { get; init; } = "";
    public string Origin { get; init; } = "installed";
    public IReadOnlyList<LlmProviderCredentialField> CredentialFields { get; init; } = [];
    public LlmProviderModelDiscovery? ModelDiscovery { get; init; }
    public LlmProviderModelRouting ModelRouting { get; init; } = new();
    public IReadOnlyList<string> Capabilities { get; init; } = [];
    public IReadOnlyList<string> Models { get; init; } = [];
    public IReadOnlyDictionary<string, ModelCatalogEntry> ModelCatalog { get; init; } = new Dictionary<string, ModelCatalogEntry>();
    public LlmProviderAccountStatusDeclaration? AccountStatus { get; init; }
    // Like StorageProviderContribution.Raw: never written, since built-in descriptors leave it
    // Undefined, which the serializer cannot write.
    [System.Text.Json.Serialization.JsonIgnore]
    public JsonElement Raw { get; init; }
}

public sealed record LlmProviderAuthMethod
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string? Description { get; init; }
    public string Kind { get; init; } = "";
    public string Flow { get; init; } = "";
    public string Protocol { get; init; } = "";
    public IReadOnlyList<string> Transports { get; init; } = [];
    public IReadOnlyList<string> SupportedEnvironments { get; init; } = [];
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    public IReadOnlyList<string> CredentialBindings { get; init; } = [];
}

public sealed record LlmProviderExecutionDeclaration
{
    public string Target { get; init; } = "";
    public IReadOnlyList<string> SupportedEnvironments { get; init; } = [];
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
}

public sealed record LlmProviderCredentialField
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Required { get; init; }
    public bool Secret { get; init; }
    public string? HelpText { get; init; }
    public string? DefaultValue { get; init; }
}

public sealed record LlmProviderModelDiscovery
{
    public string Kind { get; init; } = "";
    public string Path { get; init; } = "/models";
}

public sealed record LlmProviderModelRouting
{
    public IReadOnlyList<string> Families { get; init; } = [];
    public IReadOnlyList<string> Patterns { get; init; } = [];
    public bool ServesAllFamilies { get; init; }
}

public sealed record LlmProviderAccountStatusDeclaration
{
    public string InterfaceVersion { get; init; } = "";
    public IReadOnlyList<string> RequiredScopes { get; init; } = [];
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    public IReadOnlyList<string> CredentialBindings { get; init; } = [];
}

public sealed record ModelCatalogEntry
{
    public string? Modality { get; init; }
    public bool Listable { get; init; } = true;
    public ModelPricing? Pricing { get; init; }
    public int? Context { get; init; }
    public int? MaxOutput { get; init; }
    public IReadOnlyList<string> Capabilities { get; init; } = [];
}

/// <summary>Per-million-token prices; a null price means the provider has no such charge.</summary>
public sealed record ModelPricing
{
    public double? Input { get; init; }
    public double? Output { get; init; }
    public double? CacheRead { get; init; }
    public double? CacheWrite { get; init; }
}
