/*
 * Declares a positional record holding the values for one capability grant to an extension package
 * contribution, including a JSON scope object.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>
/// Omitted trailing arguments leave Temporary false and every nullable member null, so callers need
/// pass only the seven leading values.
/// </summary>
internal sealed record ExtensionCapabilityGrantWrite(
    string AccountId,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string Capability,
    JsonObject Scope,
    string GrantedBy,
    bool Temporary = false,
    long? ExpiresAt = null,
    bool? ServiceHasConfiguration = null,
    string? ServiceConfigurationApplicationId = null,
    string? InvocationApplicationId = null,
    string? ToolConsentApplicationId = null);
