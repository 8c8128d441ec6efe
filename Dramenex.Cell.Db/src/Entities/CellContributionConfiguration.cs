/*
 * Stores the current configuration of one package contribution for an account. Scope is "account"
 * by default and can be narrowed by optional project, workspace, session or principal ids. Schema,
 * normalized values and secret slots are kept as JSON text, and Revisions collects the linked
 * revision rows.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellContributionConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Scope { get; set; } = "account";
    public string? ProjectId { get; set; }
    public string? WorkspaceId { get; set; }
    public string? SessionId { get; set; }
    public string? PrincipalId { get; set; }
    public string ResourceId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string PackageDigest { get; set; } = string.Empty;
    public string ContributionId { get; set; } = string.Empty;
    public string ConfigurationId { get; set; } = string.Empty;
    public int SchemaVersion { get; set; } = 1;
    public string SchemaJson { get; set; } = "{}";
    public string NormalizedJson { get; set; } = "{}";
    public string SecretSlotsJson { get; set; } = "{}";
    public string Origin { get; set; } = "user";
    /// <summary>
    /// Revision 1 and ETag "rev:1" match only as defaults. They are separate properties, so
    /// changing Revision leaves ETag as it was.
    /// </summary>
    public long Revision { get; set; } = 1;
    public string ETag { get; set; } = "rev:1";
    public string ValidationState { get; set; } = "valid";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public CellAccount? Account { get; set; }
    public ICollection<CellContributionConfigurationRevision> Revisions { get; set; } = [];
}
