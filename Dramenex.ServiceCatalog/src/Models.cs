/*
 * Defines the data shapes for module installs: a journal that records one install transaction's
 * directories, phase and timestamps, a recovery result, string constants for install statuses with
 * case-insensitive checks, and a wrapper that turns a ModuleInstallState into display summaries
 * and the config file path. The journal's explicit JSON property names keep its keys camelCase
 * whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Phase starts as "created" and keeps that value when the JSON being read has no "phase" key,
/// because the initializer runs before the serializer sets properties.
/// </summary>
public sealed record ModuleInstallTransactionJournal
{
    [JsonPropertyName("transactionId")]
    public string TransactionId { get; init; } = "";
    [JsonPropertyName("packageId")]
    public string PackageId { get; init; } = "";
    [JsonPropertyName("packageName")]
    public string PackageName { get; init; } = "";
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";
    [JsonPropertyName("installDirectory")]
    public string InstallDirectory { get; init; } = "";
    [JsonPropertyName("tempInstallDirectory")]
    public string TempInstallDirectory { get; init; } = "";
    [JsonPropertyName("stagingDirectory")]
    public string StagingDirectory { get; init; } = "";
    [JsonPropertyName("statePath")]
    public string StatePath { get; init; } = "";
    [JsonPropertyName("hadRetainedDataDirectory")]
    public bool HadRetainedDataDirectory { get; init; }
    [JsonPropertyName("retainedDataBackupDirectory")]
    public string? RetainedDataBackupDirectory { get; init; }
    [JsonPropertyName("phase")]
    public string Phase { get; init; } = "created";
    [JsonPropertyName("startedAt")]
    public DateTimeOffset StartedAt { get; init; }
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; init; }
    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

public sealed record ModuleInstallRecoveryResult(
    string TransactionId,
    string PackageId,
    string Version,
    string Phase,
    string Action,
    string Message,
    string? InstallDirectory,
    string? StagingDirectory,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Only the error list decides success, so a result with any Action or Message still succeeds
    /// when Errors is empty.
    /// </summary>
    public bool Succeeded => Errors.Count == 0;
}

public static class ModuleInstallStatuses
{
    public const string InstalledNotStarted = "installed-not-started";
    public const string InstalledNotActive = "installed-not-active";
    public const string Configured = "configured";
    public const string Disabled = "disabled";
    public const string StartBlocked = "start-blocked";
    public const string Quarantined = "quarantined";
    public const string Uninstalled = "uninstalled";

    /// <summary>
    /// Matches either of the two installed statuses in any letter case, so "Installed-Not-Started"
    /// also counts as inactive.
    /// </summary>
    public static bool IsInactive(string status) =>
        string.Equals(status, InstalledNotStarted, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, InstalledNotActive, StringComparison.OrdinalIgnoreCase);

    public static bool IsDisabledOrQuarantined(string status) =>
        string.Equals(status, Disabled, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, Quarantined, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "configured" can be activated; disabled, quarantined, blocked or any unknown status
    /// returns false.
    /// </summary>
    public static bool CanActivate(string status) =>
        string.Equals(status, Configured, StringComparison.OrdinalIgnoreCase);
}

public sealed record ModuleInstallDetails(ModuleInstallState State, string StatePath, string InstallDirectory)
{
    /// <summary>
    /// For an InstallDirectory of "mods/a" this yields "mods/a/module-config.json" with the
    /// platform's separator.
    /// </summary>
    public string ConfigPath => Path.Combine(InstallDirectory, "module-config.json");

    public string PermissionSummary => State.Permissions.Count == 0
        ? "No extra permissions declared"
        : string.Join(", ", State.Permissions);

    public string CapabilitySummary => State.Capabilities.Count == 0
        ? "No capabilities declared"
        : string.Join(", ", State.Capabilities);

    /// <summary>
    /// The acceptance time is shown in local time in the short "g" format; a null AcceptedAt leaves
    /// just "Accepted ".
    /// </summary>
    public string RuntimePolicySummary => State.RuntimePolicy.Accepted
        ? $"Accepted {State.RuntimePolicy.AcceptedAt?.LocalDateTime:g}"
        : "Runtime policy has not been accepted";

    /// <summary>
    /// This compares "running" case-sensitively, unlike the status helpers above; any other status
    /// is shown as stored.
    /// </summary>
    public string RuntimeSummary => State.RuntimeState.Status == "running"
        ? $"Running, PID {State.RuntimeState.ProcessId}"
        : State.RuntimeState.Status;

    public bool HasConfiguration => State.ConfigSchema.Fields.Count > 0;

    /// <summary>
    /// With 2 saved values and 5 schema fields this reads "2 of 5 value(s) saved".
    /// </summary>
    public string ConfigurationSummary => State.ConfigSchema.Fields.Count == 0
        ? "No configuration required"
        : $"{State.Config.Values.Count} of {State.ConfigSchema.Fields.Count} value(s) saved";

    public bool HasComponents => State.Components.Count > 0;

    /// <summary>
    /// Each component is shown as its id followed by its cell in parentheses, for example "api
    /// (east)", joined with commas.
    /// </summary>
    public string ComponentSummary => State.Components.Count == 0
        ? "Single server component"
        : string.Join(", ", State.Components.Select(component => component.ComponentId + " (" + component.Cell + ")"));
}
