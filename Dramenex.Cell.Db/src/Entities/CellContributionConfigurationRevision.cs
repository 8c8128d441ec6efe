/*
 * Stores one numbered revision of a contribution configuration, linked by ConfigurationRowId. It
 * carries the same schema, JSON, origin and validation fields with the same defaults, plus an
 * optional acting principal.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellContributionConfigurationRevision
{
    public string Id { get; set; } = string.Empty;
    public string ConfigurationRowId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// Revision has no default, so a new instance holds 0, whereas a configuration starts at 1.
    /// </summary>
    public long Revision { get; set; }
    public int SchemaVersion { get; set; } = 1;
    public string SchemaJson { get; set; } = "{}";
    public string NormalizedJson { get; set; } = "{}";
    public string SecretSlotsJson { get; set; } = "{}";
    public string Origin { get; set; } = "user";
    public string ValidationState { get; set; } = "valid";
    public string? ActorPrincipalId { get; set; }
    public long CreatedAt { get; set; }
    public CellContributionConfiguration? Configuration { get; set; }
    public CellAccount? Account { get; set; }
}
