/*
 * Immutable records carry configuration data: the outcome of a configuration operation with
 * optional JSON payloads, the schema contract a package declares, and the values and secrets
 * handed to an invocation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Code.Server;

internal sealed record ContributionConfigurationResult(
    bool Ok,
    string Code,
    ContributionConfigurationSnapshot? Configuration = null,
    ConfigurationSchemaDiff? Diff = null,
    JsonObject? Event = null,
    IReadOnlyList<SemanticConfigurationDiagnostic>? Diagnostics = null,
    JsonObject? OAuth = null,
    JsonObject? Lease = null,
    JsonArray? Grants = null,
    JsonObject? Health = null,
    JsonObject? Migration = null,
    ContributionConfigurationContract? Contract = null)
{
    /// <summary>
    /// Builds a failed result holding only the code, so every optional payload stays null.
    /// </summary>
    public static ContributionConfigurationResult Fail(string code) => new(false, code);
}

internal sealed record ContributionConfigurationContract(
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ConfigurationId,
    string Scope,
    JsonElement Schema,
    JsonElement? Ui);

/// <summary>
/// Unless set, RowId and both ids stay null and Revision stays 0.
/// </summary>
internal sealed record ContributionInvocationConfiguration(
    string ConfigurationId,
    JsonObject Values,
    IReadOnlyList<string> SecretSlotNames,
    IReadOnlyDictionary<string, string> Secrets,
    string? RowId = null,
    long Revision = 0,
    string? ContributionId = null,
    string? ImplementationId = null);
