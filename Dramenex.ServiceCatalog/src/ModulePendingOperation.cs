/*
 * Describes one operation as a flat, immutable record that System.Text.Json reads and writes under
 * fixed camelCase keys. Each value is set at construction or through a with-expression, which
 * produces a new instance rather than changing the old one. Being a record, two instances compare
 * equal when every property value matches.
 */
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

public sealed record ModulePendingOperation
{
    /// <summary>
    /// The stored keys come from these JsonPropertyName strings, not the C# property names.
    /// Renaming a property is harmless, but changing a string means JSON written earlier no longer
    /// fills that property, which then keeps its default.
    /// </summary>
    [JsonPropertyName("operationId")]
    public string OperationId { get; init; } = "";

    [JsonPropertyName("operationKind")]
    public string OperationKind { get; init; } = "";

    [JsonPropertyName("moduleId")]
    public string ModuleId { get; init; } = "";

    [JsonPropertyName("packageName")]
    public string PackageName { get; init; } = "";

    [JsonPropertyName("previousVersion")]
    public string PreviousVersion { get; init; } = "";

    [JsonPropertyName("targetVersion")]
    public string TargetVersion { get; init; } = "";

    [JsonPropertyName("moduleRoot")]
    public string ModuleRoot { get; init; } = "";

    [JsonPropertyName("previousInstallDirectory")]
    public string PreviousInstallDirectory { get; init; } = "";

    [JsonPropertyName("targetInstallDirectory")]
    public string TargetInstallDirectory { get; init; } = "";

    [JsonPropertyName("tempInstallDirectory")]
    public string TempInstallDirectory { get; init; } = "";

    [JsonPropertyName("snapshotDirectory")]
    public string SnapshotDirectory { get; init; } = "";

    [JsonPropertyName("operationDirectory")]
    public string OperationDirectory { get; init; } = "";

    [JsonPropertyName("stagingDirectory")]
    public string StagingDirectory { get; init; } = "";

    [JsonPropertyName("statePath")]
    public string StatePath { get; init; } = "";

    /// <summary>
    /// Phase starts as "created" rather than empty. An instance built without setting it, or JSON
    /// without this key, therefore reads as that phase.
    /// </summary>
    [JsonPropertyName("phase")]
    public string Phase { get; init; } = "created";

    /// <summary>
    /// Neither timestamp has an initializer, so when unset or absent from JSON it stays at
    /// default(DateTimeOffset): the minimum value with a zero offset.
    /// </summary>
    [JsonPropertyName("startedAt")]
    public DateTimeOffset StartedAt { get; init; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; init; }

    [JsonPropertyName("error")]
    public string Error { get; init; } = "";

    [JsonPropertyName("packageDigest")]
    public string PackageDigest { get; init; } = "";

    [JsonPropertyName("previousPackageDigest")]
    public string PreviousPackageDigest { get; init; } = "";

    /// <summary>
    /// Defaults to false when omitted.
    /// </summary>
    [JsonPropertyName("removePackageFiles")]
    public bool RemovePackageFiles { get; init; }

    [JsonPropertyName("scopedDataDisposition")]
    public string ScopedDataDisposition { get; init; } = "";

    [JsonPropertyName("exportDirectory")]
    public string ExportDirectory { get; init; } = "";

    [JsonPropertyName("exportArchivePath")]
    public string ExportArchivePath { get; init; } = "";

    [JsonPropertyName("exportChecksum")]
    public string ExportChecksum { get; init; } = "";

    [JsonPropertyName("exportId")]
    public string ExportId { get; init; } = "";

    [JsonPropertyName("actorAccountId")]
    public string ActorAccountId { get; init; } = "";
};
