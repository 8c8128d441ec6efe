using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>Platform availability summary associated with one feature revision.</summary>
/// <remarks>Canon source: `Platform-Specific Feature, Initiative, and Work Summary Record`, feature availability.</remarks>
/// <example asset="feature-revision.valid">
/// { "version": "v1", "platform": "web", "status": "available", "evidence": [{ "evidenceId": "web-v1-login", "locator": "https://dramenex.example/evidence/features/web-v1-login", "digest": "sha256:ccf9d37a1f175130736302b97d863ed7" }] }
/// </example>
public sealed class PublicProjectIntelligenceFeatureAvailabilityDto
{
    /// <summary>Names the application version for the availability entry.</summary>
    /// <remarks>Canon source: `availability[].version`.</remarks>
    [JsonPropertyName("version")]
    public required string Version { get; set; }

    /// <summary>Names the platform for the availability entry.</summary>
    /// <remarks>Canon source: `availability[].platform`.</remarks>
    [JsonPropertyName("platform")]
    public required string Platform { get; set; }

    /// <summary>Declares the availability status for the version/platform context.</summary>
    /// <remarks>Canon source: `availability[].status`.</remarks>
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    /// <summary>Carries one or more evidence descriptors for the availability entry.</summary>
    /// <remarks>Canon source: `availability[].evidence[]`.</remarks>
    [JsonPropertyName("evidence")]
    public required IReadOnlyList<PublicProjectIntelligenceEvidenceLinkDto> Evidence { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Exact implementation reference carried by a feature revision.</summary>
/// <remarks>Canon source: `implementations[]`.</remarks>
/// <example asset="feature-revision.valid">
/// { "referenceId": "implementation://web-identity", "version": "v1", "platform": "web", "locator": "src/features/identity.tsx", "commit": "0123456789abcefabcdefabcdefabcdeffedcba9", "evidence": { "evidenceId": "web-identity-code", "locator": "https://dramenex.example/evidence/features/web-identity-code", "digest": "sha256:7e7c4b5846c5e2b2475f43ed15a726ce" } }
/// </example>
public sealed class PublicProjectIntelligenceFeatureImplementationReferenceDto
{
    /// <summary>Names or identifies the implementation reference.</summary>
    /// <remarks>Canon source: `implementations[].referenceId`.</remarks>
    [JsonPropertyName("referenceId")]
    public required string ReferenceId { get; set; }

    /// <summary>Names the application version for the reference.</summary>
    /// <remarks>Canon source: `implementations[].version`.</remarks>
    [JsonPropertyName("version")]
    public required string Version { get; set; }

    /// <summary>Names the platform for the reference.</summary>
    /// <remarks>Canon source: `implementations[].platform`.</remarks>
    [JsonPropertyName("platform")]
    public required string Platform { get; set; }

    /// <summary>Locates the implementation source.</summary>
    /// <remarks>Canon source: `implementations[].locator`.</remarks>
    [JsonPropertyName("locator")]
    public required string Locator { get; set; }

    /// <summary>Optionally pins the implementation to a commit.</summary>
    /// <remarks>Canon source: `implementations[].commit`.</remarks>
    [JsonPropertyName("commit")]
    public string? Commit { get; set; }

    /// <summary>Carries the evidence descriptor for the reference.</summary>
    /// <remarks>Canon source: `implementations[].evidence`.</remarks>
    [JsonPropertyName("evidence")]
    public required PublicProjectIntelligenceEvidenceLinkDto Evidence { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Exact test or verification reference carried by a feature revision.</summary>
/// <remarks>Canon source: `tests[]`.</remarks>
/// <example asset="feature-revision.valid">
/// { "verificationId": "test://identity-e2e", "version": "v1", "platform": "web", "locator": "tests/identity.spec.ts", "outcome": "passed", "evidence": { "evidenceId": "identity-ci", "locator": "https://dramenex.example/evidence/features/identity-ci", "digest": "sha256:368d5eaa2017a93de064a7fcbc6ae30d" } }
/// </example>
public sealed class PublicProjectIntelligenceFeatureTestReferenceDto
{
    /// <summary>Names or identifies the verification reference.</summary>
    /// <remarks>Canon source: `tests[].verificationId`.</remarks>
    [JsonPropertyName("verificationId")]
    public required string VerificationId { get; set; }

    /// <summary>Names the application version for the verification reference.</summary>
    /// <remarks>Canon source: `tests[].version`.</remarks>
    [JsonPropertyName("version")]
    public required string Version { get; set; }

    /// <summary>Names the platform for the verification reference.</summary>
    /// <remarks>Canon source: `tests[].platform`.</remarks>
    [JsonPropertyName("platform")]
    public required string Platform { get; set; }

    /// <summary>Locates the verification source.</summary>
    /// <remarks>Canon source: `tests[].locator`.</remarks>
    [JsonPropertyName("locator")]
    public required string Locator { get; set; }

    /// <summary>Carries the observed verification outcome.</summary>
    /// <remarks>Canon source: `tests[].outcome`.</remarks>
    [JsonPropertyName("outcome")]
    public required string Outcome { get; set; }

    /// <summary>Carries the evidence descriptor for the verification reference.</summary>
    /// <remarks>Canon source: `tests[].evidence`.</remarks>
    [JsonPropertyName("evidence")]
    public required PublicProjectIntelligenceEvidenceLinkDto Evidence { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Exact initiative link carried by a feature revision.</summary>
/// <remarks>Canon source: `initiatives[]`.</remarks>
/// <example asset="feature-revision.valid">
/// { "initiativeId": "init://platform-parity", "initiativeRevision": 3, "relation": "delivers", "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" } }
/// </example>
public sealed class PublicProjectIntelligenceFeatureInitiativeReferenceDto
{
    /// <summary>Identifies the related initiative.</summary>
    /// <remarks>Canon source: `initiatives[].initiativeId`.</remarks>
    [JsonPropertyName("initiativeId")]
    public required string InitiativeId { get; set; }

    /// <summary>Records the exact related initiative revision.</summary>
    /// <remarks>Canon source: `initiatives[].initiativeRevision`.</remarks>
    [JsonPropertyName("initiativeRevision")]
    public required long InitiativeRevision { get; set; }

    /// <summary>Names why the feature relates to the initiative.</summary>
    /// <remarks>Canon source: `initiatives[].relation`.</remarks>
    [JsonPropertyName("relation")]
    public required string Relation { get; set; }

    /// <summary>Fixes the compatible scope for the initiative link.</summary>
    /// <remarks>Canon source: `initiatives[].scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Exact work-item link carried by a feature revision.</summary>
/// <remarks>Canon source: `workItems[]`.</remarks>
/// <example asset="feature-revision.valid">
/// { "workItemId": "work://identity-email", "workItemRevision": 4, "relation": "changes", "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" } }
/// </example>
public sealed class PublicProjectIntelligenceFeatureWorkReferenceDto
{
    /// <summary>Identifies the related work item.</summary>
    /// <remarks>Canon source: `workItems[].workItemId`.</remarks>
    [JsonPropertyName("workItemId")]
    public required string WorkItemId { get; set; }

    /// <summary>Records the exact related work-item revision.</summary>
    /// <remarks>Canon source: `workItems[].workItemRevision`.</remarks>
    [JsonPropertyName("workItemRevision")]
    public required long WorkItemRevision { get; set; }

    /// <summary>Names why the feature relates to the work item.</summary>
    /// <remarks>Canon source: `workItems[].relation`.</remarks>
    [JsonPropertyName("relation")]
    public required string Relation { get; set; }

    /// <summary>Fixes the compatible scope for the work-item link.</summary>
    /// <remarks>Canon source: `workItems[].scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable feature revision.</summary>
/// <remarks>Canon source: `Feature Revision` and `Platform-Specific Feature, Initiative, and Work Summary Record`.</remarks>
/// <example asset="feature-revision.valid">
/// 'See GoOfy_Json_Wire_Contracts_v1.md "Feature Revision", platform-summary entity sections, and the bundled feature-revision assets for the exact public wire shape.'
/// </example>
public sealed class PublicProjectIntelligenceFeatureRevisionDto
{
    /// <summary>Identifies the feature across revisions.</summary>
    /// <remarks>Canon source: `featureId`.</remarks>
    [JsonPropertyName("featureId")]
    public required string FeatureId { get; set; }

    /// <summary>Records this exact immutable feature revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the compatible feature scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Identifies the governing logical area.</summary>
    /// <remarks>Canon source: `areaId`.</remarks>
    [JsonPropertyName("areaId")]
    public required string AreaId { get; set; }

    /// <summary>Records the exact area revision used by the feature evidence.</summary>
    /// <remarks>Canon source: `areaRevision`.</remarks>
    [JsonPropertyName("areaRevision")]
    public required long AreaRevision { get; set; }

    /// <summary>Names the feature capability.</summary>
    /// <remarks>Canon source: `name`.</remarks>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>Describes the observed or accepted feature capability.</summary>
    /// <remarks>Canon source: `description`.</remarks>
    [JsonPropertyName("description")]
    public required string Description { get; set; }

    /// <summary>Declares whether the feature remains active or is retired.</summary>
    /// <remarks>Canon source: `lifecycle`.</remarks>
    [JsonPropertyName("lifecycle")]
    public required string Lifecycle { get; set; }

    /// <summary>Carries the availability summaries in canonical wire order.</summary>
    /// <remarks>Canon source: `availability[]`.</remarks>
    [JsonPropertyName("availability")]
    public required IReadOnlyList<PublicProjectIntelligenceFeatureAvailabilityDto> Availability { get; set; }

    /// <summary>Carries exact implementation references in canonical wire order.</summary>
    /// <remarks>Canon source: `implementations[]`.</remarks>
    [JsonPropertyName("implementations")]
    public required IReadOnlyList<PublicProjectIntelligenceFeatureImplementationReferenceDto> Implementations { get; set; }

    /// <summary>Carries exact test references in canonical wire order.</summary>
    /// <remarks>Canon source: `tests[]`.</remarks>
    [JsonPropertyName("tests")]
    public required IReadOnlyList<PublicProjectIntelligenceFeatureTestReferenceDto> Tests { get; set; }

    /// <summary>Carries exact initiative links in canonical wire order.</summary>
    /// <remarks>Canon source: `initiatives[]`.</remarks>
    [JsonPropertyName("initiatives")]
    public required IReadOnlyList<PublicProjectIntelligenceFeatureInitiativeReferenceDto> Initiatives { get; set; }

    /// <summary>Carries exact work-item links in canonical wire order.</summary>
    /// <remarks>Canon source: `workItems[]`.</remarks>
    [JsonPropertyName("workItems")]
    public required IReadOnlyList<PublicProjectIntelligenceFeatureWorkReferenceDto> WorkItems { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
