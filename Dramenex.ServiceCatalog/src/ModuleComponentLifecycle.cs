/*
 * Two immutable records describe a module component's install state and a module's quarantine
 * state in a JSON-serializable form. Each property carries an explicit JSON name, so renaming a C#
 * property leaves the wire format unchanged, while editing a name string stops earlier JSON from
 * binding to that property. Properties are init-only, so changed copies are made with `with`
 * expressions.
 */
using System.Collections.Generic;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// When System.Text.Json reads JSON that omits a property, the initializer value stays in place, so
/// a missing field becomes an empty string or list rather than null.
/// </summary>
public sealed record ModuleComponentInstallState
{
    [System.Text.Json.Serialization.JsonPropertyName("componentId")] public string ComponentId { get; init; } = "";
    /// <summary>
    /// An absent cell reads as "server" rather than an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("cell")] public string Cell { get; init; } = "server";
    [System.Text.Json.Serialization.JsonPropertyName("scope")] public string Scope { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("runtime")] public string Runtime { get; init; } = "";
    /// <summary>
    /// An absent launch mode reads as "local".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("launchMode")] public string LaunchMode { get; init; } = "local";
    [System.Text.Json.Serialization.JsonPropertyName("installSubdirectory")] public string InstallSubdirectory { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("command")] public string Command { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("args")] public IReadOnlyList<string> Args { get; init; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("workingDirectory")] public string WorkingDirectory { get; init; } = "";
    /// <summary>
    /// This and the other nullable strings stay null when absent, unlike the non-nullable strings,
    /// which default to an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("healthPath")] public string? HealthPath { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("requires")] public IReadOnlyList<string> Requires { get; init; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("capabilities")] public IReadOnlyList<string> Capabilities { get; init; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("placement")] public ModuleComponentPlacementDeclaration Placement { get; init; } = new();
    /// <summary>
    /// Both enabled flags default to true independently, so JSON that sets only one of them leaves
    /// the other true.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("defaultEnabled")] public bool DefaultEnabled { get; init; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Enabled { get; init; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("targetMachines")] public IReadOnlyList<ModuleComponentTargetMachineState> TargetMachines { get; init; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("runtimeState")] public ModuleRuntimeState RuntimeState { get; init; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("digest")] public string Digest { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("world")] public string? World { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("artifactRelativePath")] public string? ArtifactRelativePath { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("compiledCachePath")] public string? CompiledCachePath { get; init; }
}

/// <summary>
/// An empty object deserializes as not quarantined, with the reason, timestamp and failed digest
/// all null.
/// </summary>
public sealed record ModuleQuarantineState
{
    [System.Text.Json.Serialization.JsonPropertyName("quarantined")] public bool Quarantined { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("reason")] public string? Reason { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("quarantinedAt")] public DateTimeOffset? QuarantinedAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("failedDigest")] public string? FailedDigest { get; init; }
}
