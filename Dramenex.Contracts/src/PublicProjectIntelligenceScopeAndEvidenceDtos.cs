using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>Project scope that every public project-intelligence revision is bound to.</summary>
/// <example asset="scope.valid">
/// { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }
/// </example>
public sealed class PublicProjectIntelligenceScopeDto
{
    /// <summary>Identifies the project.</summary>
    [JsonPropertyName("projectId")]
    public required string ProjectId { get; set; }

    /// <summary>Identifies the organization that owns the project.</summary>
    [JsonPropertyName("organizationId")]
    public required string OrganizationId { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>A resolvable evidence descriptor.</summary>
/// <example asset="evidence-link.valid">
/// { "evidenceId": "identity-ci", "locator": "https://dramenex.example/evidence/features/identity-ci", "digest": "sha256:368d5eaa2017a93de064a7fcbc6ae30d" }
/// </example>
public sealed class PublicProjectIntelligenceEvidenceLinkDto
{
    /// <summary>Identifies the evidence.</summary>
    [JsonPropertyName("evidenceId")]
    public required string EvidenceId { get; set; }

    /// <summary>Where the evidence can be resolved.</summary>
    [JsonPropertyName("locator")]
    public required string Locator { get; set; }

    /// <summary>Digest of the evidence content.</summary>
    [JsonPropertyName("digest")]
    public required string Digest { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
