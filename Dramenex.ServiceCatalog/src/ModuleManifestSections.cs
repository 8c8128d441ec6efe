using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

// The sections of ModuleManifest and ModuleInstallState, with the members their readers use.

public sealed record ModuleRuntime
{
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("version")] public string? Version { get; init; }
}

public sealed record ModuleEntry
{
    [JsonPropertyName("command")] public string Command { get; init; } = "";
    /// <summary>
    /// Absent lists read as empty arrays, never null.
    /// </summary>
    [JsonPropertyName("args")] public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();
    [JsonPropertyName("workingDirectory")] public string? WorkingDirectory { get; init; }
}

public sealed record ModuleArtifact
{
    [JsonPropertyName("rid")] public string Rid { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    /// <summary>
    /// SizeBytes is null when the size was not declared.
    /// </summary>
    [JsonPropertyName("sizeBytes")] public long? SizeBytes { get; init; }
}

public sealed record ModuleImageAsset
{
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("alt")] public string? Alt { get; init; }
}

public sealed record ModuleChangelog
{
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("notes")] public string? Notes { get; init; }
}

public sealed record NativeDependencyDeclaration
{
    [JsonPropertyName("packageId")] public string PackageId { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("required")] public bool Required { get; init; }
    [JsonPropertyName("serviceAbi")] public string ServiceAbi { get; init; } = "";
    [JsonPropertyName("capabilities")] public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    [JsonPropertyName("artifacts")] public IReadOnlyList<ModuleArtifact> Artifacts { get; init; } = Array.Empty<ModuleArtifact>();
}

public sealed record ModuleConfigDeclaration
{
    [JsonPropertyName("fields")] public IReadOnlyList<ModuleConfigField> Fields { get; init; } = Array.Empty<ModuleConfigField>();
}

public sealed record ModuleConfigField
{
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    /// <summary>
    /// A field with no type is treated as "text".
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = "text";
    [JsonPropertyName("required")] public bool Required { get; init; }
    [JsonPropertyName("secret")] public bool Secret { get; init; }
    [JsonPropertyName("defaultValue")] public string? DefaultValue { get; init; }
    [JsonPropertyName("help")] public string? Help { get; init; }
    [JsonPropertyName("options")] public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
}

public sealed record ModuleConfigState
{
    /// <summary>
    /// The ordinal case-insensitive comparer belongs only to this default instance. A deserialized
    /// values map replaces it.
    /// </summary>
    [JsonPropertyName("values")] public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("updatedAt")] public DateTimeOffset? UpdatedAt { get; init; }
}

/// <summary>Ed25519 signature over the canonical payload, with the root-signed publisher certificate.</summary>
public sealed record ModulePublisherSignature
{
    [JsonPropertyName("alg")] public string Alg { get; init; } = "";
    [JsonPropertyName("keyId")] public string KeyId { get; init; } = "";
    [JsonPropertyName("publicKey")] public string PublicKey { get; init; } = "";
    [JsonPropertyName("value")] public string Value { get; init; } = "";
    /// <summary>
    /// A signature without this member reads as version 1.
    /// </summary>
    [JsonPropertyName("canonicalizationVersion")] public int CanonicalizationVersion { get; init; } = 1;
    /// <summary>
    /// The certificate and its signature are optional and may be absent together or separately.
    /// </summary>
    [JsonPropertyName("cert")] public ModulePublisherCert? Cert { get; init; }
    [JsonPropertyName("certSignature")] public string? CertSignature { get; init; }
}

public sealed record ModulePublisherCert
{
    [JsonPropertyName("publisherId")] public string PublisherId { get; init; } = "";
    [JsonPropertyName("publicKey")] public string PublicKey { get; init; } = "";
    [JsonPropertyName("gitUrl")] public string? GitUrl { get; init; }
    /// <summary>
    /// The issue and expiry times are kept as strings and not parsed here.
    /// </summary>
    [JsonPropertyName("issuedAt")] public string IssuedAt { get; init; } = "";
    [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; init; }
}

public sealed record ModuleInstallStateArtifact
{
    [JsonPropertyName("rid")] public string Rid { get; init; } = "";
    [JsonPropertyName("source")] public string Source { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("digest")] public string Digest { get; init; } = "";
    [JsonPropertyName("trustStatus")] public string TrustStatus { get; init; } = "";
}

public sealed record ModuleRuntimePolicy
{
    [JsonPropertyName("accepted")] public bool Accepted { get; init; }
    [JsonPropertyName("acceptedAt")] public DateTimeOffset? AcceptedAt { get; init; }
    [JsonPropertyName("allowedPermissions")] public IReadOnlyList<string> AllowedPermissions { get; init; } = Array.Empty<string>();
    [JsonPropertyName("deniedPermissions")] public IReadOnlyList<string> DeniedPermissions { get; init; } = Array.Empty<string>();
    [JsonPropertyName("capabilityGrants")] public IReadOnlyList<CapabilityGrant> CapabilityGrants { get; init; } = Array.Empty<CapabilityGrant>();
}

public sealed record ModuleRuntimeState
{
    /// <summary>
    /// A state without a status reads as NotStarted.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; init; } = ModuleRuntimeStatuses.NotStarted;
    [JsonPropertyName("processId")] public int? ProcessId { get; init; }
    [JsonPropertyName("processStartTimeUtcTicks")] public long? ProcessStartTimeUtcTicks { get; init; }
    [JsonPropertyName("logPath")] public string? LogPath { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("lastHealthCheckAt")] public DateTimeOffset? LastHealthCheckAt { get; init; }
    [JsonPropertyName("healthStatus")] public string? HealthStatus { get; init; }
}

public sealed record ModuleStartPlanStep(string Name, string Detail, ModuleStartPlanStepStatus Status);

public sealed record BoundComponent(string Id, string World, string RelativePath, string AbsolutePath, string Digest);

public sealed record HostedExtensionAuthorityRequest(
    string PackageId,
    string Version,
    string PublisherId,
    string SignerKeyId,
    string PackageDigest);

/// <summary>
/// Error is null exactly when Allowed is true, as the two factories build it.
/// </summary>
public sealed record HostedExtensionAuthorityDecision(bool Allowed, string? Error)
{
    public static HostedExtensionAuthorityDecision Granted() => new(true, null);
    public static HostedExtensionAuthorityDecision Denied(string error) => new(false, error);
}
