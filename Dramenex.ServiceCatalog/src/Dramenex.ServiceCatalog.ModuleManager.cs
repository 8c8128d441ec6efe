/*
 * Describes one installed module as a sealed, init-only record whose members map to camelCase JSON
 * keys through JsonPropertyName, so it can be written and read back with System.Text.Json. Every
 * object initializer must set the members marked required, and System.Text.Json rejects a payload
 * missing any of them. The other members fall back to the defaults shown when their keys are
 * absent.
 */
using Dramenex.Contracts;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// As a record, two states compare equal member by member, but the list members compare by
/// reference, so separately built lists with the same contents make two states unequal; change a
/// state through a with expression.
/// </summary>
public sealed record ModuleInstallState
{
    [JsonPropertyName("moduleId")]
    public required string ModuleId { get; init; } = "";
    [JsonPropertyName("name")]
    public required string Name { get; init; } = "";
    [JsonPropertyName("version")]
    public required string Version { get; init; } = "";
    [JsonPropertyName("description")]
    public required string Description { get; init; } = "";
    [JsonPropertyName("runtime")]
    public required string Runtime { get; init; } = "";
    /// <summary>
    /// When the key is missing from JSON, the status reads as installed-not-active rather than
    /// empty.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "installed-not-active";
    [JsonPropertyName("manifestPath")]
    public required string ManifestPath { get; init; } = "";
    [JsonPropertyName("sourceName")]
    public required string SourceName { get; init; } = "";
    [JsonPropertyName("sourceUrl")]
    public required string SourceUrl { get; init; } = "";
    [JsonPropertyName("sourceKind")]
    public required string SourceKind { get; init; } = "";
    [JsonPropertyName("packageDigest")]
    public required string PackageDigest { get; init; } = "";
    /// <summary>
    /// This is null when the state records no earlier package digest, and unlike PackageDigest it
    /// is optional.
    /// </summary>
    [JsonPropertyName("previousPackageDigest")]
    public string? PreviousPackageDigest { get; init; }
    /// <summary>
    /// This is kept apart from PackageDigest and defaults to empty, so a state can hold a package
    /// digest with no active digest yet.
    /// </summary>
    [JsonPropertyName("activeDigest")]
    public string ActiveDigest { get; init; } = "";
    [JsonPropertyName("manifestDigest")]
    public required string ManifestDigest { get; init; } = "";
    [JsonPropertyName("manifestOrigin")]
    public required string ManifestOrigin { get; init; } = "";
    [JsonPropertyName("compiledCacheDirectory")]
    public string CompiledCacheDirectory { get; init; } = "";
    /// <summary>
    /// Collection members default to empty arrays, so an absent key gives an empty list rather than
    /// null.
    /// </summary>
    [JsonPropertyName("compiledCache")]
    public IReadOnlyList<ExtensionCompiledCacheRef> CompiledCache { get; init; } = Array.Empty<ExtensionCompiledCacheRef>();
    [JsonPropertyName("contractWorld")]
    public string? ContractWorld { get; init; }
    [JsonPropertyName("contractProfile")]
    public string? ContractProfile { get; init; }
    [JsonPropertyName("quarantine")]
    public ModuleQuarantineState Quarantine { get; init; } = new();
    [JsonPropertyName("artifact")]
    public ModuleInstallStateArtifact Artifact { get; init; } = new();
    [JsonPropertyName("capabilities")]
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    [JsonPropertyName("permissions")]
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    [JsonPropertyName("runtimePolicy")]
    public ModuleRuntimePolicy RuntimePolicy { get; init; } = new();
    [JsonPropertyName("runtimeState")]
    public ModuleRuntimeState RuntimeState { get; init; } = new();
    [JsonPropertyName("updateLocalRuntimeDesiredRunning")]
    public bool UpdateLocalRuntimeDesiredRunning { get; init; }
    [JsonPropertyName("configSchema")]
    public ModuleConfigDeclaration ConfigSchema { get; init; } = new();
    [JsonPropertyName("config")]
    public ModuleConfigState Config { get; init; } = new();
    [JsonPropertyName("installedFiles")]
    public IReadOnlyList<string> InstalledFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// This is required and has no default, so every state carries its install time.
    /// </summary>
    [JsonPropertyName("installedAt")]
    public required DateTimeOffset InstalledAt { get; init; }
    [JsonPropertyName("components")]
    public IReadOnlyList<ModuleComponentInstallState> Components { get; init; } = Array.Empty<ModuleComponentInstallState>();
}
