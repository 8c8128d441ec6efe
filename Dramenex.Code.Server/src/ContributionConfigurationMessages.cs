/*
 * Bodies bound from JSON for the configuration write and validate routes and for the per-id
 * migrate route. Scope falls back to "account" when absent, and the endpoints turn a null Strategy
 * into "apply".
 */
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed class ContributionConfigurationRequest
{
    public string PackageId { get; set; } = "";
    public string PackageDigest { get; set; } = "";
    public string ContributionId { get; set; } = "";
    public string ConfigurationId { get; set; } = "";
    /// <summary>
    /// Only an absent property gets "account"; an explicit blank value is still treated as
    /// "account" by Authorize.
    /// </summary>
    public string Scope { get; set; } = "account";
    /// <summary>
    /// When the property is absent this is a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    public JsonElement Values { get; set; }
    public string? ResourceId { get; set; }
    public string? ProjectId { get; set; }
    public string? WorkspaceId { get; set; }
    public string? SessionId { get; set; }
    public string? PrincipalId { get; set; }
    public string? Kind { get; set; }
    public string? Context { get; set; }
    public long? ExpectedRevision { get; set; }
    public string? Origin { get; set; }
}

internal sealed class ContributionConfigurationMigrateRequest
{
    public string? Strategy { get; set; }
}
