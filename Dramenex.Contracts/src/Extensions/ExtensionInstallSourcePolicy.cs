/*
 * Defines the result record for applying an install-source policy document, and a store whose
 * Apply passes each document, with the store itself, to the static
 * ExtensionInstallSourcePolicy.Apply so evaluation can use that store's state.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public readonly record struct ExtensionInstallSourcePolicyResult(
    bool Ok,
    string Status,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Error = null,
    string? SourceMode = null,
    string? CompositionKind = null,
    bool DevelopmentLabeled = false,
    bool DevelopmentDetected = false,
    bool CatalogEligible = false,
    JsonElement? Warnings = null,
    string? TrustRoot = null,
    string? UpdateChannel = null,
    string? Network = null,
    string? Policy = null,
    JsonElement? Audit = null,
    JsonElement? Installs = null,
    JsonElement? Store = null);

public sealed class ExtensionInstallSourcePolicyStore
{
    /// <summary>
    /// Get-only and set once when the store is built, so every Apply call on one store sees the
    /// same state object.
    /// </summary>
    internal InstallSourcePolicyStoreState State { get; } = new();

    public ExtensionInstallSourcePolicyResult Apply(JsonElement document)
        => ExtensionInstallSourcePolicy.Apply(this, document);
}
