/*
 * Defines the request, audit and result shapes for uninstalling a module, with scoped-data
 * disposition held as one of three lowercase strings. TryMap turns raw command fields into a
 * request: it checks the schema version and the disposition, and falls back to retaining scoped
 * data whenever nothing asks otherwise. Normalize folds unrecognised values to retain as well.
 * Mutation results turn a deletion count and an error list into a succeeded, partial or failed
 * outcome.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>Host-owned retention decision for declared module-scoped data during uninstall or purge.</summary>
public static class ModuleScopedDataDispositions
{
    public const string Retain = "retain";
    public const string Export = "export";
    public const string Delete = "delete";

    /// <summary>
    /// Matching ignores case but does not trim, so " delete " is unknown here; TryMap trims before
    /// calling this.
    /// </summary>
    public static bool IsKnown(string? value) =>
        string.Equals(value, Retain, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, Export, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, Delete, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims and lowercases before matching, so null, blank or unrecognised values become retain: "
    /// DELETE " gives delete, while "purge" gives retain.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        Delete => Delete,
        Export => Export,
        _ => Retain
    };
}

public sealed record ModuleUninstallRequest(
    int SchemaVersion,
    bool RemovePackageFiles,
    string ScopedDataDisposition,
    string? ExportDirectory = null) {
    /// <summary>
    /// TryMap rejects any explicit schema version other than this one.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Retain keeps package files by default, while Export and Delete remove them by default.
    /// </summary>
    public static ModuleUninstallRequest Retain(bool removePackageFiles = false) =>
        new(CurrentSchemaVersion, removePackageFiles, ModuleScopedDataDispositions.Retain, null);

    public static ModuleUninstallRequest Export(string exportDirectory, bool removePackageFiles = true) =>
        new(CurrentSchemaVersion, removePackageFiles, ModuleScopedDataDispositions.Export, exportDirectory);

    public static ModuleUninstallRequest Delete(bool removePackageFiles = true) =>
        new(CurrentSchemaVersion, removePackageFiles, ModuleScopedDataDispositions.Delete, null);

    public string NormalizedDisposition => ModuleScopedDataDispositions.Normalize(ScopedDataDisposition);

    /// <summary>Maps an uninstall command-body shape without defaulting missing fields to destructive behavior.</summary>
    public static bool TryMap(int? schemaVersion, bool? removePackageFiles, string? scopedDataDisposition,
        string? exportDirectory, bool? deleteFiles, out ModuleUninstallRequest request, out string? error) {
        // Assigned first so the out parameter holds a retain request even on the error returns.
        request = ModuleUninstallRequest.Retain();
        error = null;
        if (schemaVersion is { } version && version != CurrentSchemaVersion) {
            error = $"Unsupported uninstall schemaVersion {version}; only {CurrentSchemaVersion} is accepted.";
            return false;
        }
        // Any of the four newer fields marks the body as a policy; the legacy deleteFiles alone
        // does not.
        var hasPolicy = schemaVersion is not null || removePackageFiles is not null
            || !string.IsNullOrWhiteSpace(scopedDataDisposition) || !string.IsNullOrWhiteSpace(exportDirectory);
        // A blank disposition becomes retain before the IsKnown check, so a missing value never
        // fails validation.
        var disposition = string.IsNullOrWhiteSpace(scopedDataDisposition)
            ? ModuleScopedDataDispositions.Retain
            : scopedDataDisposition.Trim();
        if (!ModuleScopedDataDispositions.IsKnown(disposition)) {
            error = $"Unsupported scopedDataDisposition '{disposition}'. Use retain, export, or delete.";
            return false;
        }
        if (!hasPolicy) {
            // Preserve the legacy command fields for old clients, but never infer data deletion.
            request = ModuleUninstallRequest.Retain(deleteFiles ?? true);
            return true;
        }
        request = new ModuleUninstallRequest(
            CurrentSchemaVersion,
            removePackageFiles ?? deleteFiles ?? true,
            ModuleScopedDataDispositions.Normalize(disposition),
            string.IsNullOrWhiteSpace(exportDirectory) ? null : exportDirectory.Trim());
        return true;
    }
}

/// <summary>
/// JsonPropertyName fixes each camelCase JSON key, so renaming a property does not change the
/// serialized audit shape.
/// </summary>
public sealed record ModuleUninstallAuditRecord(
    [property: System.Text.Json.Serialization.JsonPropertyName("auditId")] string AuditId,
    [property: System.Text.Json.Serialization.JsonPropertyName("operationId")] string OperationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("actorAccountId")] string ActorAccountId,
    [property: System.Text.Json.Serialization.JsonPropertyName("packageId")] string PackageId,
    [property: System.Text.Json.Serialization.JsonPropertyName("packageDigest")] string? PackageDigest,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("disposition")] string Disposition,
    [property: System.Text.Json.Serialization.JsonPropertyName("removePackageFiles")] bool RemovePackageFiles,
    [property: System.Text.Json.Serialization.JsonPropertyName("result")] string Result,
    [property: System.Text.Json.Serialization.JsonPropertyName("exportId")] string? ExportId,
    [property: System.Text.Json.Serialization.JsonPropertyName("exportArchivePath")] string? ExportArchivePath,
    [property: System.Text.Json.Serialization.JsonPropertyName("exportChecksum")] string? ExportChecksum,
    [property: System.Text.Json.Serialization.JsonPropertyName("completedAt")] DateTimeOffset CompletedAt);

/// <summary>
/// When not supplied, ExportId stays null and Classification is "host-managed-redacted".
/// </summary>
public sealed record ModuleScopedDataExportResult(
    bool Succeeded,
    string? ArchivePath,
    string? Checksum,
    IReadOnlyList<string> Errors,
    string? ExportId = null,
    string Classification = "host-managed-redacted");

public sealed record ModuleScopedDataMutationResult(
    bool Succeeded,
    string Result,
    IReadOnlyList<string> Errors)
{
    public static ModuleScopedDataMutationResult Success() =>
        new(true, "succeeded", Array.Empty<string>());

    /// <summary>
    /// An empty error list means success whatever the count; with errors, deleted=3 gives "partial"
    /// and deleted=0 gives "failed".
    /// </summary>
    public static ModuleScopedDataMutationResult From(int deleted, IReadOnlyList<string> errors) =>
        errors.Count is 0 ? Success() : new(false, deleted > 0 ? "partial" : "failed", errors);
}
