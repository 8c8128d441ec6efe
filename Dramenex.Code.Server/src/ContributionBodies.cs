/*
 * Holds the request body shapes for contribution endpoints: OAuth start and callback, slot, secret
 * rotation, lease, grant and dialect migration. Each is a sealed class of settable properties
 * filled member by member. Strings defaulted with null! stay null when never set, while the others
 * fall back to their empty or named defaults. A migration body carries records that each carry
 * field descriptors, and ContributionDialectBodies.ToDialectRecord turns each record into a
 * DialectMigrationRecord.
 */
namespace Dramenex.Code.Server;

internal sealed class ContributionOAuthStartBody
{
    public string PackageId { get; set; } = "";
    public string PackageDigest { get; set; } = "";
    public string ContributionId { get; set; } = "";
    /// <summary>
    /// ConfigurationId, Scope and Slot keep these values when left unset, so a start request that
    /// omits them still targets the provider-account configuration with account scope and the oauth
    /// slot.
    /// </summary>
    public string ConfigurationId { get; set; } = "provider-account";
    public string Scope { get; set; } = "account";
    public string Slot { get; set; } = "oauth";
    public string AuthorizationUrl { get; set; } = null!;
    public string? TokenUrl { get; set; }
    public string ClientId { get; set; } = null!;
    public IReadOnlyList<string>? Scopes { get; set; }
    public string RedirectUri { get; set; } = null!;
    public string? ConfigurationRowId { get; set; }
    public string? ProjectId { get; set; }
    public string? WorkspaceId { get; set; }
    public string SessionId { get; set; } = null!;
}

internal sealed class ContributionOAuthCallbackBody
{
    /// <summary>
    /// Nothing here checks Configuration, State or Code; an unset Configuration is null and an
    /// unset State or Code is empty.
    /// </summary>
    public ContributionConfigurationRequest Configuration { get; set; } = null!;
    public string State { get; set; } = "";
    public string Code { get; set; } = "";
}

internal sealed class ContributionOAuthSlotBody { public string Slot { get; set; } = null!; }
internal sealed class ContributionSecretRotateBody { public string Value { get; set; } = null!; }
internal sealed class ContributionLeaseBody { public string SessionId { get; set; } = null!; }
internal sealed class ContributionGrantBody { public string ApplicationId { get; set; } = null!; }

internal sealed class ContributionDialectMigrateBody
{
    public string Strategy { get; set; } = null!;
    public IReadOnlyList<ContributionDialectRecordBody> Records { get; set; } = null!;
}

internal sealed class ContributionDialectRecordBody
{
    public string IntegrationAccountId { get; set; } = "";
    public string Kind { get; set; } = "llmProviders";
    public string ProviderId { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string PackageDigest { get; set; } = "";
    public string ContributionId { get; set; } = "";
    public string Label { get; set; } = null!;
    /// <summary>
    /// Fields and Values are null when never set; ToDialectRecord maps them to an empty array and
    /// an empty ordinal dictionary.
    /// </summary>
    public IReadOnlyList<ContributionDialectFieldBody> Fields { get; set; } = null!;
    public Dictionary<string, string> Values { get; set; } = null!;
}

internal sealed class ContributionDialectFieldBody
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public bool Secret { get; set; }
    public string? Label { get; set; }
    public string? DefaultValue { get; set; }
    public string? Help { get; set; }
}
