/*
 * Describes a module manifest as a record that System.Text.Json reads and writes under camelCase
 * names set by attributes. Every non-nullable member has an initializer, so a property left out of
 * the JSON keeps an empty string, an empty array or a fresh nested object rather than null. Icon,
 * Channel and PublisherSignature stay null when absent. Properties the record does not declare are
 * kept in Extensions.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>Module manifest document.</summary>
public sealed record ModuleManifest
{
    public const int CurrentManifestVersion = 1;

    /// <summary>
    /// JsonRequired makes deserialization fail when manifestVersion is missing from the JSON, so
    /// the CurrentManifestVersion initializer only takes effect for instances built in code.
    /// </summary>
    [JsonPropertyName("manifestVersion")]
    [JsonRequired]
    public int ManifestVersion { get; init; } = CurrentManifestVersion;

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("description")]
    public string Description { get; init; } = "";

    [JsonPropertyName("icon")]
    public string? Icon { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    /// <summary>
    /// Kept as a string, unlike ManifestVersion; an absent value reads as "0".
    /// </summary>
    [JsonPropertyName("protocolVersion")]
    public string ProtocolVersion { get; init; } = "0";

    [JsonPropertyName("runtime")]
    public ModuleRuntime Runtime { get; init; } = new();

    [JsonPropertyName("entry")]
    public ModuleEntry Entry { get; init; } = new();

    /// <summary>
    /// Initializers run before the JSON is applied, so they only cover a missing property; with
    /// default serializer options an explicit JSON null still sets the list to null.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public IReadOnlyList<string> Capabilities { get; init; } = System.Array.Empty<string>();

    [JsonPropertyName("requires")]
    public IReadOnlyList<string> Requires { get; init; } = System.Array.Empty<string>();

    [JsonPropertyName("health")]
    public ModuleHealthDeclaration Health { get; init; } = new();

    [JsonPropertyName("ui")]
    public ModuleUiDeclaration Ui { get; init; } = new();

    [JsonPropertyName("config")]
    public ModuleConfigDeclaration Config { get; init; } = new();

    [JsonPropertyName("artifacts")]
    public IReadOnlyList<ModuleArtifact> Artifacts { get; init; } = System.Array.Empty<ModuleArtifact>();

    [JsonPropertyName("nativeDependencies")]
    public IReadOnlyList<NativeDependencyDeclaration> NativeDependencies { get; init; } = System.Array.Empty<NativeDependencyDeclaration>();

    [JsonPropertyName("permissions")]
    public IReadOnlyList<string> Permissions { get; init; } = System.Array.Empty<string>();

    [JsonPropertyName("images")]
    public IReadOnlyList<ModuleImageAsset> Images { get; init; } = System.Array.Empty<ModuleImageAsset>();

    [JsonPropertyName("changelog")]
    public ModuleChangelog Changelog { get; init; } = new();

    [JsonPropertyName("components")]
    public IReadOnlyList<ModuleComponentDeclaration> Components { get; init; } = System.Array.Empty<ModuleComponentDeclaration>();

    [JsonPropertyName("updateChannels")]
    public IReadOnlyList<UpdateChannel> UpdateChannels { get; init; } = System.Array.Empty<UpdateChannel>();

    [JsonPropertyName("channel")]
    public string? Channel { get; init; }

    /// <summary>
    /// Nullable, unlike the other nested objects, so a null check tells a manifest without a
    /// signature apart from one that has one.
    /// </summary>
    [JsonPropertyName("publisherSignature")]
    public ModulePublisherSignature? PublisherSignature { get; init; }

    /// <summary>
    /// Unknown extension fields, preserved losslessly.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? Extensions { get; init; }
}
